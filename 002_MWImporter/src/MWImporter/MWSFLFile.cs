/*
 * Turns sound bytes into a Unity AudioClip. Load hands the rest of the stream to
 * ClipFromSampleData. That method either walks a RIFF WAVE's chunks for the format and data, or
 * treats the whole buffer as 8-bit mono at SampleRate. It then scales each sample to about -1..1.
 */
using System;
using System.IO;
using System.Text;
using MekEngine.Formats;
using UnityEngine;

namespace MWImporter
{
    /// <summary>
    /// A sound. Either a RIFF wave of 8- or 16-bit PCM, or bare sample data: unsigned 8-bit mono
    /// at 11025 Hz.
    /// </summary>
    public class MWSFLFile : MWFile
    {
        public const int SampleRate = 11025;

        public AudioClip audioClip;

        public override void Load(BinaryReader r)
        {
            audioClip = ClipFromSampleData(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)), Name);
        }

        /// <summary>Null when the data holds no samples.</summary>
        public static AudioClip ClipFromSampleData(byte[] p_data, string p_name)
        {
            int channels = 1, rate = SampleRate, bits = 8, at = 0, length = p_data?.Length ?? 0;
            if (length >= 12 && Encoding.ASCII.GetString(p_data, 0, 4) == "RIFF" && Encoding.ASCII.GetString(p_data, 8, 4) == "WAVE")
            {
                // A RIFF file with no data chunk keeps length 0, so it gives null rather than
                // playing its headers.
                length = 0;
                // Chunks are padded to even sizes; "fmt " comes before "data".
                for (int chunk = 12; chunk + 8 <= p_data.Length;)
                {
                    string tag = Encoding.ASCII.GetString(p_data, chunk, 4);
                    int size = BitConverter.ToInt32(p_data, chunk + 4);
                    if (size < 0)
                        break;
                    if (tag == "fmt " && size >= 16 && chunk + 24 <= p_data.Length)
                    {
                        channels = BitConverter.ToInt16(p_data, chunk + 10);
                        rate = BitConverter.ToInt32(p_data, chunk + 12);
                        bits = BitConverter.ToInt16(p_data, chunk + 22);
                    }
                    else if (tag == "data")
                    {
                        at = chunk + 8;
                        // A data size larger than the bytes present is cut to what is left.
                        length = Math.Min(size, p_data.Length - at);
                        break;
                    }
                    // For example, a 16-byte fmt chunk at 12 puts the next chunk at 36, and a
                    // 5-byte chunk adds one pad byte.
                    chunk += 8 + size + (size & 1);
                }
                if ((bits != 8 && bits != 16) || channels < 1)
                    throw new MWArchiveLoadException(p_name + ": only 8- and 16-bit PCM sounds are read");
            }

            int bytes = bits / 8;
            // For example, 1000 bytes of 16-bit stereo give 1000 / 4 = 250 frames; a partial frame
            // at the end is dropped.
            int frames = length / (bytes * channels);
            if (frames == 0)
                return null;
            float[] samples = new float[frames * channels];
            // 8-bit samples are unsigned around 128 and 16-bit ones are signed: byte 0 gives -1
            // and byte 255 gives 127/128.
            for (int i = 0; i < samples.Length; i++)
                samples[i] = bits == 8
                    ? (p_data[at + i] - 128) / 128f
                    : BitConverter.ToInt16(p_data, at + i * 2) / 32768f;
            AudioClip clip = AudioClip.Create(p_name, frames, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
