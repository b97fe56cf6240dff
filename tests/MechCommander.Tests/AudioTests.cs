using System;
using System.IO;
using UnityEngine;
using Xunit;

public class AudioTests : IDisposable
{
	private readonly string persistent = Path.Combine(Path.GetTempPath(), "audio-" + Guid.NewGuid().ToString("N"));

	public AudioTests()
	{
		PlayerHost.SetPaths(Path.Combine(persistent, "Data"), persistent, Path.Combine(persistent, "Data", "StreamingAssets"));
	}

	public void Dispose()
	{
		try { Directory.Delete(persistent, true); } catch (IOException) { }
	}

	/// <summary>A tone's peak once the radio's filters have settled.</summary>
	private static float RadioPeak(float p_hz)
	{
		const int Rate = 16000;
		float[] samples = new float[Rate];
		for (int i = 0; i < samples.Length; i++)
			samples[i] = 0.2f * Mathf.Sin(2f * Mathf.PI * p_hz * i / Rate);
		new RadioProcessor(new RadioProcessor.Settings { Noise = 0f }).Process(samples, samples.Length, Rate, false);
		float peak = 0f;
		for (int i = Rate / 2; i < samples.Length; i++)
			peak = Mathf.Max(peak, Mathf.Abs(samples[i]));
		return peak;
	}

	[Fact]
	public void RadioKeepsTheVoiceBandAndClipsIt()
	{
		// A hum under the band and a hiss over it all but go...
		Assert.True(RadioPeak(50f) < 0.2f * 0.15f);
		Assert.True(RadioPeak(7000f) < 0.2f * 0.15f);
		// ...while a tone in it is driven up into the clip.
		Assert.Equal(new RadioProcessor.Settings().Clip, RadioPeak(1000f), 3);
	}

	[Fact]
	public void AudioSettingsSavedAreReadBack()
	{
		AudioConfig.Live.effects = 0.25f;
		AudioConfig.Live.speakerMode = (int)AudioSpeakerMode.Mono;
		AudioConfig.Save();
		AudioConfig.Live.effects = 0.75f;
		AudioConfig.Live.speakerMode = (int)AudioSpeakerMode.Stereo;
		AudioConfig.Restore();
		Assert.Equal(0.25f, AudioConfig.Live.effects);
		Assert.Equal(AudioSpeakerMode.Mono, AudioConfig.Wanted(AudioConfig.Live));
	}
}
