/*
 * Reads a ZFS archive's directory once, at construction, into a case-insensitive table of offset,
 * length and compression word per name, and keeps the stream open. Read seeks that shared stream
 * to an entry, fills a buffer, and returns it as stored or hands it with its unpacked size to Lzo.
 * Lzo is a small state machine: state 0 expects a literal run or a match, state 1 follows a
 * literal run, and the inner loop decodes matches until a command asks for no trailing literals.
 * Calls to Read must not overlap, since each repositions the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// ZFS archives: a "ZFSF" header, then chained directory tables of
// 36-byte entries.  The headers are little-endian throughout.
// An entry that fails to unpack is logged and skipped.
public sealed class I76Zfs : IDisposable
{
    private const int NameLength = 16;
    private const int EntrySize = 36;

    private readonly Stream file;
    private readonly Dictionary<string, (int Offset, int Length, int Compression)> entries =
        new Dictionary<string, (int, int, int)>(StringComparer.OrdinalIgnoreCase);

    public I76Zfs(string path)
    {
        file = GameFs.OpenRead(path);
        using (BinaryReader r = new BinaryReader(file, System.Text.Encoding.ASCII, true))
        {
            string magic = System.Text.Encoding.ASCII.GetString(r.ReadBytes(4));
            if (magic != "ZFSF") throw new InvalidDataException(path + " isn't a ZFS archive");

            r.ReadInt32();
            r.ReadInt32();
            // Used as the number of entries in each directory table.
            int fileNameLength = r.ReadInt32();
            int numFiles = r.ReadInt32();
            r.ReadInt32();
            long nextDir = r.ReadInt32();

            while (nextDir != 0 && entries.Count < numFiles)
            {
                file.Seek(nextDir, SeekOrigin.Begin);
                // Each table begins with the offset of the next one; zero ends the chain, as does
                // reaching numFiles entries.
                nextDir = r.ReadUInt32();
                for (int e = 0; e < fileNameLength && entries.Count < numFiles; e++)
                {
                    byte[] name = r.ReadBytes(NameLength);
                    int offset = r.ReadInt32();
                    r.ReadInt32();
                    int length = r.ReadInt32();
                    r.ReadInt32();
                    int compression = r.ReadInt32();
                    int end = Array.IndexOf(name, (byte)0);
                    string key = System.Text.Encoding.ASCII.GetString(name, 0, end < 0 ? NameLength : end);
                    // An entry with an empty name is dropped, and a repeated name keeps its last
                    // entry, so neither raises Count.
                    if (key.Length > 0) entries[key] = (offset, length, compression);
                }
            }
        }
    }

    public int Count => entries.Count;
    public IEnumerable<string> Names => entries.Keys;

    public bool Contains(string name) => entries.ContainsKey(name);

    public byte[] Read(string name)
    {
        (int offset, int length, int compression) entry;
        if (!entries.TryGetValue(name, out entry)) return null;
        byte[] data = new byte[entry.length];
        file.Seek(entry.offset, SeekOrigin.Begin);
        // A short read stops the loop and leaves the rest of the buffer zero-filled.
        for (int read = 0; read < data.Length;)
        {
            int n = file.Read(data, read, data.Length - read);
            if (n <= 0) break;
            read += n;
        }

        // The compression word's low byte holds the method flags and the
        // rest the unpacked length.  With neither bit 1 nor bit 2 set, or
        // no unpacked length, the entry is stored as is; bit 1 selects
        // which of the two LZO variants unpacks it.
        int method = entry.compression & 0xff;
        // The shift is unsigned, so the result is never negative; this value becomes Lzo's output
        // size.
        int packed = (int)((uint)entry.compression >> 8);
        if ((method & 6) == 0 || packed == 0) return data;   // stored uncompressed
        try
        {
            // The last argument is true when bit 2 is set without bit 1.
            return Lzo(data, packed, (method & 2) == 0);
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is InvalidDataException)
        {
            // One bad entry must not abort the catalogue around it.
            Debug.LogWarning($"I76Zfs: {name} (flags 0x{entry.compression:x}) could not be unpacked: {e.Message}");
            return null;
        }
    }

    // An LZO1X-style decompressor: it stops at the end marker, knows its
    // own output size from the header, and refuses matches that reach
    // before the start of the output.
    private static byte[] Lzo(byte[] src, int length, bool y)
    {
        byte[] dst = new byte[length];
        int ip = 0, op = 0;
        void Literals(int i) { Buffer.BlockCopy(src, ip, dst, op, i); ip += i; op += i; }
        void Copy(int offset, int n)
        {
            int from = op - offset;
            if (from < 0) throw new InvalidDataException("match before the start");
            // Byte by byte, so a match may overlap its own output: distance 1 and length 4 repeat
            // the last byte four times.
            for (int i = 0; i < n; i++) dst[op++] = dst[from++];
        }

        int t = 0;
        // Extra distance added to a three-byte match that directly follows a literal run.
        int m = y ? 0x0400 : 0x0800;
        int state = 0;

        // A first byte above 17 is an initial literal run: 20 gives 3 literals and the next byte
        // is then a match command; 22 gives 5 literals, then state 1.
        if (src[0] > 17)
        {
            t = src[ip++] - 17;
            Literals(t);
            if (t < 4) { t = src[ip++]; state = 2; }
            else state = 1;
        }
        while (true)
        {
            if (state == 0)
            {
                t = src[ip++];
                if (t >= 16) { state = 2; }
                else
                {
                    if (t == 0)
                    {
                        // Each zero byte adds 255: t 0 followed by bytes 0 and 10 gives 255 + 15 +
                        // 10 = 280, so 283 literals.
                        while (src[ip] == 0) { t += 255; ip++; }
                        t += 15 + src[ip++];
                    }
                    Literals(t + 3);
                    state = 1;
                }
            }
            if (state == 1)
            {
                t = src[ip++];
                if (t < 16)
                {
                    // Straight after literals, a command below 16 is a 3-byte match; with y false,
                    // t 4 and next byte 1 give distance 1 + 2048 + 1 + 4 = 2054.
                    Copy(1 + m + (t >> 2) + (src[ip++] << 2), 3);
                    t = src[ip - 2] & 3;
                    if (t == 0) { state = 0; continue; }
                    Literals(t);
                    t = src[ip++];
                }
            }
            while (true)
            {
                if (t >= 64)
                {
                    // In the second form, t 100 and next byte 2 give distance 1 + 1 + 16 = 18 and
                    // length 3 + 1 = 4.
                    if (y) Copy(1 + ((t >> 2) & 3) + (src[ip++] << 2), (t >> 4) - 1);
                    else Copy(1 + ((t >> 2) & 7) + (src[ip++] << 3), (t >> 5) + 1);
                }
                else if (t >= 32)
                {
                    t &= 31;
                    if (t == 0)
                    {
                        while (src[ip] == 0) { t += 255; ip++; }
                        t += 31 + src[ip++];
                    }
                    Copy(1 + (src[ip] >> 2) + (src[ip + 1] << 6), t + 2);
                    ip += 2;
                }
                else if (t >= 16)
                {
                    // Bit 3 of the command adds 16384 to the distance.
                    int bit = (t & 8) << 11;
                    t &= 7;
                    if (t == 0)
                    {
                        while (src[ip] == 0) { t += 255; ip++; }
                        t += 7 + src[ip++];
                    }
                    int dist = bit + (src[ip] >> 2) + (src[ip + 1] << 6);
                    ip += 2;
                    // A zero distance is the end marker; the output must then be exactly full.
                    if (dist == 0)
                    {
                        if (op != length) throw new InvalidDataException($"unpacked {op} of {length} bytes");
                        return dst;
                    }
                    // Other distances gain a further 16384, so these matches reach at least 16385
                    // bytes back.
                    Copy(dist + 16384, t + 2);
                }
                else
                {
                    Copy(1 + (t >> 2) + (src[ip++] << 2), 2);
                }
                // ip - 2 is the command byte after one-operand matches and the first distance byte
                // otherwise; its low two bits give 0 to 3 trailing literals, and 0 returns to
                // state 0.
                t = src[ip - 2] & 3;
                if (t == 0) break;
                Literals(t);
                t = src[ip++];
            }
            state = 0;
        }
    }

    /// <summary>
    /// Closes the archive stream, after which Read can no longer seek it.
    /// </summary>
    public void Dispose() => file.Dispose();
}
