/*
 * Checks the audio readers against known samples. FlacDecoder is checked against the samples Tone
 * rebuilds and against a copy of the file with one bit flipped, and RiffWave against a wave
 * written in memory. Data finds the Data folder beside this source file through the caller path
 * the compiler fills in, so the file is found from any working directory.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

public class FormatsSoundTests
{
	private static string Data(string p_name, [CallerFilePath] string p_here = "") => Path.Combine(Path.GetDirectoryName(p_here), "Data", p_name);

	// The samples Data/tone.flac was encoded from (16-bit stereo, 8000 Hz): silence, a saw, noise,
	// then a resonance with noise on the left, both and the right channel, 64 samples a block.
	private static (int[] Left, int[] Right) Tone()
	{
		// 448 samples are seven blocks of 64.
		int[] left = new int[448], right = new int[448];
		long seed = 12345;
		int y1 = 0, y2 = 9000;
		// A linear congruential generator kept to 31 bits, returning its top 23, so Next() % 65536
		// - 32768 spans -32768 to 32767.
		int Next() { seed = (seed * 1103515245 + 12345) & 0x7fffffff; return (int)(seed >> 8); }
		for (int i = 0; i < 448; i++)
		{
			int l = 0, r = 0;
			// The saw at i = 64 gives l = (2368 % 2000 - 1000) * 8 = -5056 and r = -2528 + 1 * 3 =
			// -2525.
			if (i >= 64 && i < 192) { l = ((i * 37) % 2000 - 1000) * 8; r = (int)Math.Floor(l / 2.0) + i % 7 * 3; }
			else if (i >= 192 && i < 256) { l = Next() % 65536 - 32768; r = Next() % 65536 - 32768; }
			else if (i >= 256)
			{
				// A two-pole oscillator with factor 31000 / 16384; from y1 = 0 and y2 = 9000 it
				// gives -9000, then -17029, since >> floors negative values.
				int y = ((31000 * y1) >> 14) - y2;
				y2 = y1; y1 = y;
				int d = Next() % 64 - 32;
				(l, r) = i < 320 ? (y, y + d) : i < 384 ? (y + d, y - d) : (y + d, y);
			}
			left[i] = l; right[i] = r;
		}
		return (left, right);
	}

	[Fact]
	public void DecodesAFlacFile()
	{
		Assert.True(FlacDecoder.Decode(File.ReadAllBytes(Data("tone.flac")), out float[] samples, out int channels, out int rate));
		(int[] left, int[] right) = Tone();
		// 896 interleaved values are 448 frames of two channels.
		Assert.Equal((2, 8000, 896), (channels, rate, samples.Length));
		for (int i = 0; i < 448; i++)
		{
			Assert.Equal(left[i], (int)Math.Round(samples[i * 2] * 32768f));
			Assert.Equal(right[i], (int)Math.Round(samples[i * 2 + 1] * 32768f));
		}
	}

	[Fact]
	public void RefusesADamagedFlacFile()
	{
		byte[] data = File.ReadAllBytes(Data("tone.flac"));
		data[data.Length - 100] ^= 0x04;
		Assert.False(FlacDecoder.Decode(data, out _, out _, out _));
	}

	[Fact]
	public void ReadsARiffWave()
	{
		using MemoryStream file = new MemoryStream();
		using BinaryWriter w = new BinaryWriter(file);
		short[] pcm = { 0, 16384, -32768, 8192, 32767, -16384 };
		// 58 bytes follow the size field: "WAVE" 4, LIST 10, fmt 24, and the data header 8 plus 12
		// bytes of PCM.
		w.Write("RIFF".ToCharArray()); w.Write(4 + 26 + 8 + 8 + pcm.Length * 2);
		w.Write("WAVE".ToCharArray());
		// A chunk the reader skips, odd-sized with its pad byte.
		w.Write("LIST".ToCharArray()); w.Write(1); w.Write((byte)0); w.Write((byte)0);
		// PCM format 1, two channels, 11025 Hz, 44100 bytes a second, 4-byte frames of 16-bit
		// samples.
		w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(11025); w.Write(11025 * 4); w.Write((short)4); w.Write((short)16);
		w.Write("data".ToCharArray()); w.Write(pcm.Length * 2);
		foreach (short s in pcm) w.Write(s);

		AudioClip clip = RiffWave.ToClip(file.ToArray(), "beep");
		float[] samples = new float[6];
		clip.GetData(samples, 0);
		Assert.Equal((3, 2, 11025), (clip.samples, clip.channels, clip.frequency));
		// Each sample is divided by 32768, so 16384 gives 0.5 and -32768 gives -1, and the six
		// values make three frames of two channels.
		Assert.Equal(new[] { 0f, 0.5f, -1f, 0.25f, 32767 / 32768f, -0.5f }, samples);
	}
}
