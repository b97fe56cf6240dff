/*
 * Writes PRJ catalogs into a folder that is unique per instance and deleted with its contents on
 * Dispose. A catalog is a 16-byte header, then a 16-byte entry for each type, a 24-byte entry for
 * each file, and the file data in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MekEngine.Tests
{
    /// <summary>Builds small catalogs in the catalog's layout, in a folder removed afterwards.</summary>
    public sealed class MWImporterPrj : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mwimporter-" + Guid.NewGuid().ToString("N"));

        public MWImporterPrj() { Directory.CreateDirectory(Folder); }

        public void Dispose() { Directory.Delete(Folder, true); }

        /// <summary>Writes a catalog of the given types (tag, table, files) and returns its path.</summary>
        public string Write(int version, params (string Tag, int Table, (string Name, byte[] Data)[] Files)[] types)
        {
            var data = new List<byte>();
            void S32(int v) => data.AddRange(BitConverter.GetBytes(v));
            // Text zero-pads to n bytes; a string longer than n does not fit the buffer.
            void Text(string s, int n) { var b = new byte[n]; Encoding.ASCII.GetBytes(s).CopyTo(b, 0); data.AddRange(b); }

            // The header is the PRJ tag, the version, the type count and a zero word.
            Text("PRJ", 4); S32(version); S32(types.Length); S32(0);
            // Each type entry points at its own run of file entries, which start after all type
            // entries: with two types the first run starts at 48, and if that type holds two files
            // the next starts at 96.
            int directory = 16 + types.Length * 16;
            foreach (var t in types)
            {
                Text(t.Tag, 4); S32(t.Table); S32(t.Files.Length); S32(directory);
                directory += t.Files.Length * 24;
            }
            // Data follows the last file entry, and each file's offset is the previous one plus
            // its length. With three files in two types, the entries end at 120, so data of length
            // 2, 1 and 3 lands at 120, 122 and 123.
            int offset = directory;
            foreach (var t in types)
                foreach (var f in t.Files)
                {
                    Text(f.Name, 16); S32(offset); S32(f.Data.Length);
                    offset += f.Data.Length;
                }
            foreach (var t in types)
                foreach (var f in t.Files)
                    data.AddRange(f.Data);

            // The name is fixed, so a second Write on the same instance replaces the first
            // catalog.
            string path = Path.Combine(Folder, "MW2.PRJ");
            File.WriteAllBytes(path, data.ToArray());
            return path;
        }
    }
}
