using System;
using System.Collections.Generic;
using System.Text;

// Named assets over a ZFS archive.  Besides its own entries, the archive
// may hold .pix indexes that name entries packed inside the matching .pak
// entry.  I76Zfs already reads and unpacks the archive; this is the
// naming convention over it.
public sealed class I76Resources : IDisposable
{
    private readonly I76Zfs zfs;
    private readonly Dictionary<string, (string Pak, int Offset, int Length)> packed =
        new Dictionary<string, (string, int, int)>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, byte[]> paks = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    public I76Resources(string zfsPath)
    {
        zfs = new I76Zfs(zfsPath);

        // <count> [<name> <offset> <length>]... into the .pak of the same name
        foreach (string pix in zfs.Names)
        {
            if (!pix.EndsWith(".pix", StringComparison.OrdinalIgnoreCase)) continue;
            byte[] data = zfs.Read(pix);
            if (data == null) continue;
            // Words are split on any whitespace, so line breaks and spaces count alike.
            string[] words = Encoding.ASCII.GetString(data).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || !int.TryParse(words[0], out int count)) continue;
            // For example, "foo.pix" indexes into "foo.pak".
            string pak = pix.Substring(0, pix.Length - 4) + ".pak";
            // The loop stops when the words run out, even before count is reached. A name listed
            // twice keeps the later entry.
            for (int i = 0; i < count && 3 + i * 3 < words.Length; i++)
                if (int.TryParse(words[2 + i * 3], out int offset) && int.TryParse(words[3 + i * 3], out int length))
                    packed[words[1 + i * 3]] = (pak, offset, length);
        }
    }

    // An entry of the archive itself wins over one packed in a .pak.
    public byte[] Read(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        byte[] loose = zfs.Read(name);
        if (loose != null) return loose;

        // Otherwise it lives inside a .pak, by the .pix index.
        if (!packed.TryGetValue(name, out var e)) return null;
        // Each .pak is read once and cached. A missing one is cached as null, so it is never read
        // again.
        if (!paks.TryGetValue(e.Pak, out byte[] pak))
        {
            pak = zfs.Read(e.Pak);
            paks[e.Pak] = pak;
        }
        // An entry that reaches past its .pak gives null.
        if (pak == null || e.Offset + e.Length > pak.Length) return null;
        byte[] data = new byte[e.Length];
        Array.Copy(pak, e.Offset, data, 0, e.Length);
        return data;
    }

    public bool Exists(string name) => !string.IsNullOrEmpty(name) && (zfs.Contains(name) || packed.ContainsKey(name));

    public void Dispose() => zfs.Dispose();

    // A name of at most length bytes at at, NUL-terminated, with the high
    // bit of each byte stripped, and ext appended.
    public static string AssetName(byte[] data, int at, int length, string ext)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < length && at + i < data.Length; i++)
        {
            int c = data[at + i] & 0x7f;
            if (c == 0) break;
            sb.Append((char)c);
        }
        // An empty name gives null rather than ext on its own.
        return sb.Length > 0 ? sb + ext : null;
    }
}
