/*
 * Decodes an in-memory OpenEXR image into a flat array of Unity colors. Decode first checks the
 * magic number and version flags. It then walks the header attributes, keeping the channel list,
 * compression and data window, and checks the declared sizes against the bytes actually present.
 * Finally it follows the chunk offset table, copies or inflates each chunk, and scatters each
 * channel's samples into a bottom-up Color array. Text reads the header's zero-terminated strings,
 * and Unzip reverses EXR's zip predictor and byte split. Failures come back as a null result with
 * p_error set, never as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

/// <summary>
/// Decoder for single-part OpenEXR scanline files: no compression (0), ZIPS (2, one scanline
/// per chunk) and ZIP (3, sixteen scanlines per chunk). Values in, linear light out.
/// </summary>
public static class ExrReader
{
    private const int Magic = 20000630;

    // Deflate never expands a stream by more than about this factor.
    private const long MaxInflateRatio = 1032;

    public static Color[] Decode(byte[] p_data, out int p_width, out int p_height, out string p_error)
    {
        // The out values are set before anything can fail, so every error return leaves width and
        // height at zero.
        p_width = p_height = 0;
        p_error = null;
        try
        {
            if (p_data.Length < 8 || BitConverter.ToInt32(p_data, 0) != Magic)
            {
                p_error = "not an EXR";
                return null;
            }
            // Tiled, long-name, deep and multipart files (version bits 9 to 12) are refused.
            if ((BitConverter.ToInt32(p_data, 4) & 0x1E00) != 0)
            {
                p_error = "tiled, deep or multipart EXR";
                return null;
            }

            int at = 8;
            List<Channel> channels = new List<Channel>();
            int compression = -1, dx = 0, dy = 0, dx2 = -1, dy2 = -1;
            // The header is a run of attributes, each made of a name, a type string, an int32 byte
            // size and a value. The loop ends at an empty name, and attributes it doesn't know are
            // skipped by their size.
            while (p_data[at] != 0)
            {
                string name = Text(p_data, ref at);
                Text(p_data, ref at);   // type
                int size = BitConverter.ToInt32(p_data, at); at += 4;
                if (name == "channels")
                {
                    // The channel list gets its own cursor, because `at` moves past the whole
                    // attribute by `size` at the end of the loop. Each entry is a zero-terminated
                    // name followed by 16 bytes, of which only the first int32 is read.
                    int p = at;
                    while (p_data[p] != 0)
                    {
                        Channel ch = new Channel { Name = Text(p_data, ref p) };
                        ch.Type = BitConverter.ToInt32(p_data, p);        // pixel type
                        p += 16;                                          // type, pLinear, reserved, x and y sampling
                        channels.Add(ch);
                    }
                }
                else if (name == "compression")
                {
                    compression = p_data[at];
                }
                else if (name == "dataWindow")
                {
                    // The window bounds are inclusive xMin, yMin, xMax, yMax.
                    dx = BitConverter.ToInt32(p_data, at);
                    dy = BitConverter.ToInt32(p_data, at + 4);
                    dx2 = BitConverter.ToInt32(p_data, at + 8);
                    dy2 = BitConverter.ToInt32(p_data, at + 12);
                }
                at += size;
            }
            at++;   // the header closes with an empty attribute name

            // This is the number of scanlines per chunk, with 0 meaning the compression isn't
            // handled. For example, compression 3 gives chunks of 16 rows.
            int height = compression == 3 ? 16 : compression == 2 ? 1 : compression == 0 ? 1 : 0;
            if (height == 0)
            {
                p_error = "EXR compression " + compression + " unsupported (use none or ZIP)";
                return null;
            }
            // The bounds are inclusive, so dx=0 and dx2=639 give a width of 640. Long arithmetic
            // keeps hostile bounds from overflowing before they are checked.
            long wideWidth = (long)dx2 - dx + 1, wideHeight = (long)dy2 - dy + 1;
            if (wideWidth <= 0 || wideHeight <= 0 || channels.Count == 0)
            {
                p_error = "empty EXR";
                return null;
            }

            long wideRowBytes = 0;
            foreach (Channel ch in channels)
            {
                wideRowBytes += ch.Size * wideWidth;
            }
            // Ceiling division: 100 rows in 16-row chunks gives 7 chunks.
            long wideChunks = (wideHeight + height - 1) / height;
            long available = p_data.Length - (long)at;
            // These limits make the later int casts and allocations fit. The offset table needs 8
            // bytes per chunk. Uncompressed pixels can't exceed the bytes left, and compressed
            // pixels can't exceed those bytes times the inflate ratio.
            if (wideWidth > int.MaxValue || wideHeight > int.MaxValue
                || wideWidth * wideHeight > int.MaxValue
                || wideRowBytes * height > int.MaxValue
                || wideChunks * 8 > available
                || wideRowBytes * wideHeight > available * (compression == 0 ? 1 : MaxInflateRatio))
            {
                p_error = "malformed EXR: data window larger than the file";
                return null;
            }
            int width = (int)wideWidth, h = (int)wideHeight;
            int rowBytes = (int)wideRowBytes;
            int chunks = (int)wideChunks;
            Color[] result = new Color[width * h];
            // Each pixel starts as opaque black, so a file without A stays fully opaque and any
            // missing color channel reads as 0.
            for (int i = 0; i < result.Length; i++)
            {
                result[i] = new Color(0f, 0f, 0f, 1f);
            }
            // A file with Y and no R is grayscale: Y goes into all three color channels.
            bool grayscale = channels.Exists(c => c.Name == "Y") && !channels.Exists(c => c.Name == "R");

            for (int c = 0; c < chunks; c++)
            {
                // The offset table follows the header with one absolute int64 file offset per
                // chunk. Each chunk opens with an int32 first-row y and an int32 stored byte
                // count.
                int offset = (int)BitConverter.ToInt64(p_data, at + c * 8);
                int y0 = BitConverter.ToInt32(p_data, offset) - dy;
                int sized = BitConverter.ToInt32(p_data, offset + 4);
                if (y0 < 0 || y0 >= h)
                {
                    throw new InvalidDataException("chunk outside the data window");
                }
                // The last chunk may be short: with h=100, y0=96 and 16-row chunks, only 4 rows
                // remain.
                int rows = Math.Min(height, h - y0);
                byte[] raw = new byte[rowBytes * rows];
                // A chunk stored at exactly its raw size holds plain bytes even in a ZIP file, so
                // it is copied instead of inflated.
                if (compression == 0 || sized == raw.Length)
                {
                    Buffer.BlockCopy(p_data, offset + 8, raw, 0, raw.Length);
                }
                else
                {
                    Unzip(p_data, offset + 8, sized, raw);
                }

                // Within a chunk the data runs row by row, and within a row each channel's samples
                // for the full width sit together, in header order.
                int p = 0;
                for (int row = 0; row < rows; row++)
                {
                    int dst = (h - 1 - (y0 + row)) * width;     // flipped: the result runs bottom-up
                    foreach (Channel ch in channels)
                    {
                        for (int x = 0; x < width; x++)
                        {
                            float v;
                            if (ch.Type == 1)
                            {
                                v = Mathf.HalfToFloat(BitConverter.ToUInt16(raw, p));
                            }
                            else if (ch.Type == 2)
                            {
                                v = BitConverter.ToSingle(raw, p);
                            }
                            else
                            {
                                // Unsigned integer samples are converted to float as they are,
                                // without normalising.
                                v = BitConverter.ToUInt32(raw, p);
                            }
                            Color color = result[dst + x];
                            // Samples of channels with other names are still stepped over by p, so
                            // the layout stays aligned.
                            switch (ch.Name)
                            {
                                case "R": color.r = v; break;
                                case "G": color.g = v; break;
                                case "B": color.b = v; break;
                                case "A": color.a = v; break;
                                case "Y" when grayscale: color.r = color.g = color.b = v; break;
                            }
                            result[dst + x] = color;
                            p += ch.Size;
                        }
                    }
                }
            }

            p_width = width;
            p_height = h;
            return result;
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is ArgumentException || e is InvalidDataException || e is IOException)
        {
            p_error = "malformed EXR: " + e.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads ASCII up to the next zero byte and moves the cursor past it. If no zero byte remains,
    /// IndexOf gives -1 and GetString throws an ArgumentException, which Decode reports as
    /// malformed.
    /// </summary>
    private static string Text(byte[] p_data, ref int p_at)
    {
        int end = Array.IndexOf(p_data, (byte)0, p_at);
        string text = System.Text.Encoding.ASCII.GetString(p_data, p_at, end - p_at);
        p_at = end + 1;
        return text;
    }

    /// <summary>Undo EXR's zip: skip the 2-byte zlib header, inflate, undo the delta filter, then unsplit the bytes.</summary>
    private static void Unzip(byte[] p_data, int p_at, int p_size, byte[] p_out)
    {
        byte[] filtered = new byte[p_out.Length];
        using (DeflateStream z = new DeflateStream(new MemoryStream(p_data, p_at + 2, p_size - 2), CompressionMode.Decompress))
        {
            // A single Read may return fewer bytes than asked, so the loop repeats until the
            // buffer is full. A stream that ends early throws instead.
            int n = 0;
            while (n < filtered.Length)
            {
                int read = z.Read(filtered, n, filtered.Length - n);
                if (read <= 0)
                {
                    throw new InvalidDataException("short ZIP chunk");
                }
                n += read;
            }
        }
        // Each byte was stored as its difference from the previous byte plus 128, and the running
        // sum restores it. For example, 100 followed by a stored 130 gives 100+130-128=102.
        for (int i = 1; i < filtered.Length; i++)
        {
            filtered[i] = (byte)(filtered[i - 1] + filtered[i] - 128);
        }
        // Even output bytes come from the first half, odd ones from the second.
        int half = (filtered.Length + 1) / 2;
        // With a length of 5, half is 3, so the output is f0, f3, f1, f4, f2.
        for (int i = 0, a = 0, b = half; i < p_out.Length; i++)
        {
            p_out[i] = (i & 1) == 0 ? filtered[a++] : filtered[b++];
        }
    }

    private sealed class Channel
    {
        public string Name;
        public int Type;            // 0 uint, 1 float16, 2 float32
        /// <summary>
        /// Size is 2 bytes for half floats and 4 for both other types, and the row and chunk sizes
        /// above depend on it.
        /// </summary>
        public int Size { get { return Type == 1 ? 2 : 4; } }
    }
}
