using System;
using System.IO;

// A file of contiguous items preceded by a table of contents: the first
// int32 is the quantity, then that many offsets.  Items are numbered
// from 1, and each runs to the start of the next or the end of the file.
public sealed class MW2Database : IDisposable
{
    private const int LzWindowSize = 4096;

    private readonly Stream file;
    private readonly int[] offsets, sizes;

    public MW2Database(string path)
    {
        file = GameFs.OpenRead(path);
        using (BinaryReader r = new BinaryReader(file, System.Text.Encoding.ASCII, true))
        {
            int count = r.ReadInt32();
            offsets = new int[count];
            sizes = new int[count];
            // The offsets are absolute positions in the file.
            for (int i = 0; i < count; i++) offsets[i] = r.ReadInt32();
        }
        for (int i = 0; i < offsets.Length; i++)
        {
            int next = i + 1 < offsets.Length ? offsets[i + 1] : (int)file.Length;
            // For example, offsets 8 and 100 in a 250-byte file give sizes of 92 and 150.
            sizes[i] = next - offsets[i];
        }
    }

    public int Count => offsets.Length;

    public byte[] GetItem(int id)
    {
        // Ids start at 1.
        if (id < 1 || id > offsets.Length) return null;
        byte[] data = new byte[sizes[id - 1]];
        file.Seek(offsets[id - 1], SeekOrigin.Begin);
        for (int read = 0; read < data.Length;)
        {
            int n = file.Read(data, read, data.Length - read);
            if (n <= 0) break;
            read += n;
        }
        return data;
    }

    // Items stored with an LZ layer: a 32-bit decompressed length, then
    // flag bytes, literals and 16-bit references (12 bits of position in
    // a 4096-byte window, 4 bits of length less 3).
    public byte[] GetItemLZ(int id)
    {
        byte[] packed = GetItem(id);
        if (packed == null || packed.Length < 4) return null;
        int length = BitConverter.ToInt32(packed, 0);
        byte[] data = new byte[length];
        byte[] window = new byte[LzWindowSize];

        int at = 4, output = 0, write = 0;
        // Starting at 2 makes the first shift reach 1, which loads a flag byte. The 0x100 bit
        // marks when its 8 flags are used up.
        uint flags = 2;
        // Decoding stops once the declared length is produced or the input ends. Short input
        // leaves the tail of data zero.
        while (length > 0 && at < packed.Length)
        {
            flags >>= 1;
            if (flags == 1) { flags = (uint)packed[at++] | 0x100; if (at >= packed.Length) break; }
            // A set flag bit means a literal byte.
            if ((flags & 1) != 0)
            {
                length--;
                window[output] = packed[at++];
                if (write < data.Length) data[write++] = window[output];
                // The window position wraps at 4096. Every output byte also goes into the window,
                // so later references can reach it.
                output = (output + 1) & (LzWindowSize - 1);
            }
            else
            {
                if (at + 1 >= packed.Length) break;
                int reference = packed[at] | (packed[at + 1] << 8);
                at += 2;
                // This is an absolute window position, not a distance back. The window starts
                // zeroed. Reference 0x2010 copies 5 bytes from position 16.
                int from = reference & (LzWindowSize - 1);
                int count = ((reference >> 12) & 0xf) + 3;
                // length may go below zero here. The write bound keeps data at its stated size.
                length -= count;
                while (count-- > 0)
                {
                    window[output] = window[from];
                    if (write < data.Length) data[write++] = window[output];
                    output = (output + 1) & (LzWindowSize - 1);
                    from = (from + 1) & (LzWindowSize - 1);
                }
            }
        }
        return data;
    }

    public byte[] ReadItemData(int id, int offset, int count)
    {
        byte[] data = GetItem(id);
        if (data == null) return null;
        byte[] read = new byte[count];
        // Bytes past the end of the item stay zero, so the result is always count bytes long.
        if (offset < data.Length) Array.Copy(data, offset, read, 0,
            Math.Min(count, data.Length - offset));
        return read;
    }

    public string ReadItemString(int id, int offset)
    {
        byte[] data = GetItem(id);
        if (data == null) return null;
        int end = offset;
        while (end < data.Length && data[end] != 0) end++;
        return System.Text.Encoding.ASCII.GetString(data, offset, Math.Max(0, end - offset));
    }

    // One newline-terminated line of an item, ended reporting why it
    // ended: 0 for the newline, 2 for a NUL or the end of the item.
    public string ReadItemLine(int id, int offset, out int ended)
    {
        ended = 2;
        byte[] data = GetItem(id);
        if (data == null) return null;
        int end = offset;
        while (end < data.Length && data[end] != '\n' && data[end] != 0) end++;
        ended = end < data.Length && data[end] == '\n' ? 0 : 2;
        return System.Text.Encoding.ASCII.GetString(data, offset, Math.Max(0, end - offset));
    }

    public void Dispose() => file.Dispose();
}
