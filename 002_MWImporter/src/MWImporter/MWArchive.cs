using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MekEngine.Formats;
using UnityEngine;

namespace MWImporter
{
    /// <summary>
    /// The files of one catalog by folder and name ("BWD/TIMBRWLF.BWD", "SNDS" with an id). A
    /// file the catalog lacks is looked for in the catalog's loose folders, then in the packs.
    /// Loaded files are kept until ClearResourceCache.
    /// </summary>
    public class MWArchive
    {
        /// <summary>Stored in the catalog's header. A second name is how other files spell the
        /// same kind.</summary>
        public enum ArchiveVersion
        {
            // 8-bit XEL textures, drawn by the software renderer.
            Classic = 0,
            Eight_Bit = Classic,
            MWVersion1 = Classic,
            // 16-bit textures for 3D cards.
            Card = 1,
            Mercenaries = 2,
            Mercs = Mercenaries
        }

        public static MWArchive Instance { get; private set; } = new MWArchive();
        /// <summary>The archive whose Load is running, so a chunk can ask which catalog it came
        /// from.</summary>
        public static MWArchive Loading { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Instance = new MWArchive(); Loading = null; }

        public PrjFile Prj { get; private set; }
        public ArchiveVersion Version { get; private set; }

        private readonly Dictionary<string, MWFile> m_cache = new Dictionary<string, MWFile>(StringComparer.OrdinalIgnoreCase);

        public void Open(string p_prjPath)
        {
            Prj = PrjFile.Open(p_prjPath);
            Version = (ArchiveVersion)Prj.Version;
            ClearResourceCache();
        }

        public void ClearResourceCache()
        {
            m_cache.Clear();
        }

        /// <summary>The folder's names in id order, so id n is entry n-1; empty for an unknown
        /// folder.</summary>
        public string[] ListDirectory(string p_dir)
        {
            PrjFile.ResourceType type = Prj?.Type(p_dir);
            return type == null ? Array.Empty<string>() : type.Resources.Select(r => r.Name).ToArray();
        }

        /// <summary>Every file as "FOLDER/NAME".</summary>
        public IEnumerable<string> GetFileList()
        {
            if (Prj == null)
                yield break;
            foreach (PrjFile.ResourceType type in Prj.Types)
                foreach (PrjFile.Resource resource in type.Resources)
                    yield return type.Tag + "/" + resource.Name;
        }

        public T Load<T>(string p_dir, int p_id) where T : MWFile, new()
        {
            string name = Prj?.GetResourceName(p_dir, p_id);
            if (name == null)
                throw new MWArchiveLoadException(p_dir + " " + p_id + " isn't in " + Prj?.Path);
            return Load<T>(p_dir + "/" + name);
        }

        /// <summary>"FOLDER/NAME", or a bare name looked for in every folder.</summary>
        public T Load<T>(string p_path) where T : MWFile, new()
        {
            string key = typeof(T).Name + ":" + p_path;
            if (m_cache.TryGetValue(key, out MWFile cached))
                return (T)cached;

            int slash = p_path.LastIndexOf('/');
            string dir = slash < 0 ? null : p_path.Substring(0, slash);
            string name = p_path.Substring(slash + 1);
            byte[] data = Read(dir, ref name);
            if (data == null)
                throw new MWArchiveLoadException(p_path + " isn't in " + Prj?.Path + ", its loose folders or packs");

            var file = new T { FullName = name, Name = Path.GetFileNameWithoutExtension(name) };
            MWArchive previous = Loading;
            Loading = this;
            try
            {
                using (var br = new BinaryReader(new MemoryStream(data)))
                    file.Load(br);
            }
            finally
            {
                Loading = previous;
            }
            m_cache[key] = file;
            return file;
        }

        /// <summary>A file found in the catalog takes the catalog's spelling of its name.</summary>
        private byte[] Read(string p_dir, ref string p_name)
        {
            if (Prj == null)
                throw new MWArchiveLoadException("No catalog is open");
            foreach (PrjFile.ResourceType type in Prj.Types)
            {
                if (p_dir != null && !string.Equals(type.Tag, p_dir, StringComparison.OrdinalIgnoreCase))
                    continue;
                string name = p_name;
                int index = Array.FindIndex(type.Resources, r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    p_name = type.Resources[index].Name;
                    return Prj.ReadPrjResource(type.Tag, index + 1);
                }
            }

            IFormatHost host = FormatHost.Current;
            if (host == null)
                return null;
            foreach (string folder in host.LooseFolders(Prj.Path))
            {
                string path = Path.Combine(folder, p_name);
                if (GameFs.FileExists(path))
                    return GameFs.ReadAllBytes(path);
            }
            return host.ReadPackedFile(p_name);
        }
    }
}
