using System;
using System.Collections.Generic;
using System.Text;

// Tag+length framing: four ASCII bytes, a little-endian int32 size of the
// whole chunk including its 8-byte header, then contents.  A chunk ends
// exactly where the next one starts.
public static class I76Chunks
{
    // (tag, offset of contents, size)
    public static IEnumerable<(string Tag, int Offset, int Size)> Chunks(byte[] data)
    {
        int at = 0;
        while (data != null && at + 8 <= data.Length)
        {
            string tag = Encoding.ASCII.GetString(data, at, 4).TrimEnd('\0');
            int size = BitConverter.ToInt32(data, at + 4);
            // A size under 8 would not step past its own header, and a size of 0 would never
            // advance. A chunk running past the data ends the walk instead of being yielded cut
            // short.
            if (size < 8 || at + size > data.Length)
                yield break;
            // Size still counts the 8-byte header, so the contents are size - 8 bytes long.
            yield return (tag, at + 8, size);
            at += size;
        }
    }

    public static string Text(byte[] data, int at, int length)
    {
        int i = at;
        while (i < data.Length && i < at + length && data[i] != 0) i++;
        return Encoding.ASCII.GetString(data, at, i - at);
    }
}
