using System;
using System.Text;
using UnityEngine;

/// <summary>A RIFF WAVE file as a clip: its "fmt " chunk (PCM of 8, 16, 24 or 32 bits, or 32-bit
/// float) and its "data" chunk; chunks are padded to an even size.</summary>
public static class RiffWave
{
	/// <summary>The clip, or null when the bytes aren't a wave this reads.</summary>
	public static AudioClip ToClip(byte[] p_wav, string p_name)
	{
		if (p_wav == null || p_wav.Length < 12 || Encoding.ASCII.GetString(p_wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(p_wav, 8, 4) != "WAVE")
			return null;
		int format = 0, channels = 0, rate = 0, bits = 0, dataAt = -1, dataSize = 0;
		for (int at = 12; at + 8 <= p_wav.Length;)
		{
			string id = Encoding.ASCII.GetString(p_wav, at, 4);
			int size = BitConverter.ToInt32(p_wav, at + 4);
			if (size < 0)
				return null;
			if (id == "fmt " && size >= 16 && at + 24 <= p_wav.Length)
			{
				format = BitConverter.ToUInt16(p_wav, at + 8);
				channels = BitConverter.ToUInt16(p_wav, at + 10);
				rate = BitConverter.ToInt32(p_wav, at + 12);
				bits = BitConverter.ToUInt16(p_wav, at + 22);
				// WAVE_FORMAT_EXTENSIBLE keeps the real format at the head of its sub-format.
				if (format == 0xFFFE && size >= 26 && at + 34 <= p_wav.Length)
					format = BitConverter.ToUInt16(p_wav, at + 32);
			}
			else if (id == "data")
			{
				dataAt = at + 8;
				// A size past the end, as a stream that was cut short leaves, reads what is there.
				dataSize = (int)Math.Min(size, p_wav.Length - dataAt);
				break;
			}
			at += 8 + size + (size & 1);
		}
		bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
		bool floats = format == 3 && bits == 32;
		if (dataAt < 0 || channels < 1 || rate < 1 || !(pcm || floats))
			return null;
		int bytes = bits / 8;
		int frames = dataSize / (bytes * channels);
		if (frames < 1)
			return null;
		float[] samples = new float[frames * channels];
		for (int i = 0; i < samples.Length; i++)
		{
			int at = dataAt + i * bytes;
			samples[i] = floats ? BitConverter.ToSingle(p_wav, at)
				: bits == 8 ? (p_wav[at] - 128) / 128f
				: bits == 16 ? BitConverter.ToInt16(p_wav, at) / 32768f
				: bits == 24 ? (p_wav[at] << 8 | p_wav[at + 1] << 16 | p_wav[at + 2] << 24) / 2147483648f
				: BitConverter.ToInt32(p_wav, at) / 2147483648f;
		}
		AudioClip clip = AudioClip.Create(p_name, frames, channels, rate, false);
		clip.SetData(samples, 0);
		return clip;
	}
}
