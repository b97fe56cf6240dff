using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MWImporter
{
    /// <summary>
    /// The resource catalog (MW2.PRJ). Little-endian throughout:
    ///   header, 16 bytes: "PRJ\0", int32 archive version, int32 type count, int32 zero;
    ///   a type, 16 bytes: char[4] tag (NUL-padded), int32 table number, int32 resource count,
    ///     int32 offset of its directory;
    ///   a directory entry, 24 bytes: char[16] name with its extension (NUL-padded), int32 offset,
    ///     int32 size.
    /// Resource ids count from 1 in directory order. A type's table number is the one name
    /// lookups ask for (1 POLY, 11 SNDS, 14 BWD, ...).
    /// </summary>
    public class PrjFile
    {
        private const int HeaderSize = 16;
        private const int TypeSize = 16;
        private const int EntrySize = 24;
        private const int NameLength = 16;

        public class ResourceType
        {
            public string Tag;
            public int Table;
            internal Resource[] Resources;
        }

        internal struct Resource
        {
            public string Name;
            public int Offset;
            public int Size;
        }

        public string Path { get; private set; }
        public IEnumerable<ResourceType> Types => m_types;
        internal int Version { get; private set; }

        private readonly List<ResourceType> m_types = new List<ResourceType>();

        /// <summary>
        /// Throws MWArchiveLoadException when the file isn't a catalog or its tables run past its
        /// end, and IOException when it can't be read.
        /// </summary>
        public static PrjFile Open(string p_path)
        {
            using (Stream s = GameFs.OpenRead(p_path))
            using (var r = new BinaryReader(s))
            {
                long length = s.Length;
                if (length < HeaderSize)
                    throw new MWArchiveLoadException(p_path + " is too short for a catalog");
                byte[] magic = r.ReadBytes(4);
                if (magic[0] != 'P' || magic[1] != 'R' || magic[2] != 'J' || magic[3] != 0)
                    throw new MWArchiveLoadException(p_path + " isn't a catalog");

                var prj = new PrjFile { Path = p_path, Version = r.ReadInt32() };
                int count = r.ReadInt32();
                if (count < 0 || HeaderSize + (long)count * TypeSize > length)
                    throw new MWArchiveLoadException(p_path + ": the type table runs past the end");
                for (int t = 0; t < count; t++)
                {
                    s.Seek(HeaderSize + t * TypeSize, SeekOrigin.Begin);
                    var type = new ResourceType { Tag = Text(r.ReadBytes(4)), Table = r.ReadInt32() };
                    int resources = r.ReadInt32();
                    int directory = r.ReadInt32();
                    if (resources < 0 || directory < 0 || directory + (long)resources * EntrySize > length)
                        throw new MWArchiveLoadException(p_path + ": the " + type.Tag + " directory runs past the end");
                    s.Seek(directory, SeekOrigin.Begin);
                    type.Resources = new Resource[resources];
                    for (int e = 0; e < resources; e++)
                        type.Resources[e] = new Resource { Name = Text(r.ReadBytes(NameLength)), Offset = r.ReadInt32(), Size = r.ReadInt32() };
                    prj.m_types.Add(type);
                }
                return prj;
            }
        }

        internal ResourceType Type(string p_tag)
        {
            return m_types.Find(t => string.Equals(t.Tag, p_tag, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<int> GetResourceIds(string p_type)
        {
            ResourceType type = Type(p_type);
            for (int id = 1; type != null && id <= type.Resources.Length; id++)
                yield return id;
        }

        /// <summary>The name with its extension, or null when there is no such resource.</summary>
        public string GetResourceName(string p_type, int p_id)
        {
            ResourceType type = Type(p_type);
            return type != null && p_id >= 1 && p_id <= type.Resources.Length ? type.Resources[p_id - 1].Name : null;
        }

        /// <summary>
        /// A name with or without its extension: the id, -1 when the table doesn't hold it, -2
        /// when there is no such table.
        /// </summary>
        public int FindResourceIdByName(int p_table, string p_name)
        {
            ResourceType type = m_types.Find(t => t.Table == p_table);
            if (type == null)
                return -2;
            if (p_name == null)
                return -1;
            for (int r = 0; r < type.Resources.Length; r++)
            {
                string name = type.Resources[r].Name;
                if (string.Equals(name, p_name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Stem(name), p_name, StringComparison.OrdinalIgnoreCase))
                    return r + 1;
            }
            return -1;
        }

        /// <summary>The table's names without extensions, with their ids; null when there is no
        /// such table.</summary>
        public List<KeyValuePair<string, int>> ReadTable(int p_table)
        {
            ResourceType type = m_types.Find(t => t.Table == p_table);
            if (type == null)
                return null;
            var list = new List<KeyValuePair<string, int>>();
            for (int r = 0; r < type.Resources.Length; r++)
                list.Add(new KeyValuePair<string, int>(Stem(type.Resources[r].Name), r + 1));
            return list;
        }

        /// <summary>The resource's bytes, or null when there is no such resource.</summary>
        public byte[] ReadPrjResource(string p_type, int p_id)
        {
            ResourceType type = Type(p_type);
            if (type == null || p_id < 1 || p_id > type.Resources.Length)
                return null;
            Resource resource = type.Resources[p_id - 1];
            using (Stream s = GameFs.OpenRead(Path))
            {
                if (resource.Offset < 0 || resource.Size < 0 || resource.Offset + (long)resource.Size > s.Length)
                    throw new MWArchiveLoadException(Path + ": " + resource.Name + " runs past the end");
                s.Seek(resource.Offset, SeekOrigin.Begin);
                byte[] data = new byte[resource.Size];
                for (int done = 0; done < data.Length;)
                {
                    int n = s.Read(data, done, data.Length - done);
                    if (n <= 0)
                        throw new EndOfStreamException(Path);
                    done += n;
                }
                return data;
            }
        }

        private static string Stem(string p_name)
        {
            int dot = p_name.IndexOf('.');
            return dot < 0 ? p_name : p_name.Substring(0, dot);
        }

        private static string Text(byte[] p_field)
        {
            int end = Array.IndexOf(p_field, (byte)0);
            return Encoding.ASCII.GetString(p_field, 0, end < 0 ? p_field.Length : end);
        }
    }
}
