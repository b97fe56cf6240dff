// Stand-in for Unity: UnityEngine.PlayerPrefs, kept in memory and saved as JSON to
// persistentDataPath/PlayerPrefs.json (read at the first use).
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace UnityEngine
{
    public partial class PlayerPrefs
    {
        sealed class Store
        {
            public Dictionary<string, int> Ints { get; set; } = new Dictionary<string, int>();
            public Dictionary<string, string> Strings { get; set; } = new Dictionary<string, string>();
        }

        /// <summary>
        /// Null until first use after Reload, which SetPaths calls, so moving to another
        /// persistentDataPath drops unsaved values; Unity's PlayerPrefs has no such reset.
        /// </summary>
        static Store s_store;

        // Read anew from the next persistentDataPath.
        internal static void Reload() => s_store = null;

        static string FilePath => Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");

        static Store Current
        {
            get
            {
                if (s_store == null)
                {
                    s_store = File.Exists(FilePath) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FilePath)) : null;
                    s_store ??= new Store();
                }
                return s_store;
            }
        }

        public static int GetInt(string key, int defaultValue)
        {
            return Current.Ints.TryGetValue(key, out int value) ? value : defaultValue;
        }

        public static int GetInt(string key)
        {
            return GetInt(key, 0);
        }

        public static void SetInt(string key, int value)
        {
            Current.Strings.Remove(key);
            Current.Ints[key] = value;
        }

        public static string GetString(string key, string defaultValue)
        {
            return Current.Strings.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            Current.Ints.Remove(key);
            Current.Strings[key] = value ?? "";
        }

        public static void Save()
        {
            if (s_store == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, JsonSerializer.Serialize(s_store, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
