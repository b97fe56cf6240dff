/*
 * Indexes the tar-format .MWM packs in a Titanium edition's MISSIONS folder and serves their
 * members by upper-cased file name. Index lazily builds a map from name to pack, data offset and
 * size, and rebuilds it whenever the located folder changes; Read then reopens that pack and reads
 * the member's bytes. ReadPack instead streams one pack and returns all the wanted members at
 * once. Both scanners step through 512-byte headers, taking the name field, the octal size at 124
 * and the type byte at 156, and move to the next header by rounding the size up to a multiple of
 * 512.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>Titanium editions ship their mission maps as tar packs in the MISSIONS folder.
/// Member names are upper-cased on index and on read.</summary>
public static class MwmArchive {
  private static string indexedFolder;
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
  private static void ResetStatics() { indexedFolder = null; members = null; }

  /// <summary>
  /// offset is where the member's data begins, right after its header.
  /// </summary>
  private struct Member { public string archive; public long offset; public int size; }
  private static Dictionary<string, Member> members;

  public static IEnumerable<string> Names => Index().Keys;

  public static byte[] Read(string p_name) {
    // The name is upper-cased to match the index keys; an empty or unknown name gives null.
    if (string.IsNullOrEmpty(p_name) || !Index().TryGetValue(p_name.ToUpperInvariant(), out var m)) return null;
    try {
      using var f = GameFs.OpenRead(m.archive);
      f.Seek(m.offset, SeekOrigin.Begin);
      var data = new byte[m.size];
      // Stream.Read may return fewer bytes than asked for, so this loops; an early end of stream
      // gives null rather than part of the member.
      for (int done = 0; done < data.Length; ) {
        int n = f.Read(data, done, data.Length - done);
        if (n <= 0) return null;
        done += n;
      }
      return data;
    } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
  }

  private static Dictionary<string, Member> Index() {
    string folder = GameFiles.Root.Length > 0 && GameEditions.IsTitanium(GameFiles.Edition)
      ? GameFiles.Locate("MISSIONS")
      : string.Empty;
    // The cached map is reused only while the located folder is the same as the one it was built
    // from.
    if (members != null && folder == indexedFolder) return members;
    indexedFolder = folder;
    members = new Dictionary<string, Member>();
    if (!GameFs.DirectoryExists(folder)) return members;
    string[] tars = GameFs.GetFiles(folder, "*.MWM");
    // Packs are indexed in case-insensitive name order and the first entry for a name is kept, so
    // a name found in several packs resolves to the earliest pack.
    Array.Sort(tars, StringComparer.OrdinalIgnoreCase);
    foreach (string tar in tars) {
      // A pack that fails partway keeps the members already indexed from it, and indexing goes on
      // with the next pack.
      try { IndexPack(tar); }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
        Debug.LogWarning($"{nameof(MwmArchive)}: could not read {tar}: {e.Message}");
      }
    }
    return members;
  }

  /// <summary>A pack read once, for many lookups.</summary>
  public static Dictionary<string, byte[]> ReadPack(string p_pack, Func<string, bool> p_want) {
    var members = new Dictionary<string, byte[]>();
    try {
      using var s = GameFs.OpenRead(p_pack);
      byte[] header = new byte[512];
      while (s.Position + 512 <= s.Length) {
        if (s.Read(header, 0, 512) < 512 || header[0] == 0) break;
        long size = Octal(header, 124, 12);
        long data = s.Position;
        if (size < 0 || data + size > s.Length) break;
        // Backslashes become slashes before the directory is dropped, so members with the same
        // file name in different folders collide and the first one wins.
        string name = Path.GetFileName(Field(header, 0, 100).Replace('\\', '/')).ToUpperInvariant();
        byte type = header[156];
        // Only regular files (type '0' or NUL) that pass p_want are read; later duplicates are
        // skipped.
        if ((type == '0' || type == 0) && name.Length > 0 && !members.ContainsKey(name) && p_want(name)) {
          var member = new byte[size];
          for (int done = 0; done < member.Length; ) {
            int n = s.Read(member, done, member.Length - done);
            if (n <= 0) break;
            done += n;
          }
          members[name] = member;
        }
        // The data is padded to whole 512-byte blocks; for example, size 1000 puts the next header
        // at data + 1024.
        s.Seek(data + (size + 511) / 512 * 512, SeekOrigin.Begin);
      }
    } catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
      Debug.LogWarning($"{nameof(MwmArchive)}: could not read {p_pack}: {e.Message}");
    }
    return members;
  }

  private static void IndexPack(string p_pack) {
    using var s = GameFs.OpenRead(p_pack);
    byte[] header = new byte[512];
    while (s.Position + 512 <= s.Length) {
      if (s.Read(header, 0, 512) < 512) break;
      if (header[0] == 0) return;   // end-of-archive marker
      string name = Field(header, 0, 100);
      long size = Octal(header, 124, 12);
      long data = s.Position;
      byte type = header[156];
      if ((type == '0' || type == 0) && size >= 0 && data + size <= s.Length) {
        string upper = Path.GetFileName(name.Replace('\\', '/')).ToUpperInvariant();
        if (upper.Length > 0 && !members.ContainsKey(upper))
          members[upper] = new Member { archive = p_pack, offset = data, size = (int)size };
      }
      s.Seek(data + (size + 511) / 512 * 512, SeekOrigin.Begin);
    }
  }

  private static string Field(byte[] p_data, int p_start, int p_length) {
    int end = p_start;
    while (end < p_start + p_length && p_data[end] != 0) ++end;
    return Encoding.ASCII.GetString(p_data, p_start, end - p_start);
  }

  /// <summary>
  /// Skips leading spaces and NULs, stops at the first space or NUL after a nonzero value, and
  /// returns -1 for any non-octal digit. "00001750 " gives 1 * 512 + 7 * 64 + 5 * 8 = 1000.
  /// </summary>
  private static long Octal(byte[] p_data, int p_start, int p_length) {
    long value = 0;
    for (int i = p_start; i < p_start + p_length; ++i) {
      byte b = p_data[i];
      if (b == 0 || b == ' ') { if (value > 0) break; continue; }  // trailing NUL and SPACE, leading SPACE
      if (b < '0' || b > '7') return -1;
      value = value * 8 + (b - '0');
    }
    return value;
  }
}
