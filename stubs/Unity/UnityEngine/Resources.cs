// Stand-in for Unity: Resources. The project's Resources folder isn't here: a prefab is what the
// player's prefab builder makes for its path, else, like any other asset, a blank placeholder of the
// asked type carrying the asset's name (a prefab: an empty GameObject of that name), the same one
// while it lives; a folder holds nothing. Prefabs sit, active, under an inactive holder kept across
// scene loads, so they run no messages and their copies start active.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Resources
    {
        private static readonly Dictionary<(Type, string), Object> s_loaded = new Dictionary<(Type, string), Object>();
        internal static Func<string, GameObject> s_prefabs;
        private static GameObject s_holder;

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static Object Load(string path, Type systemTypeInstance)
        {
            if (s_loaded.TryGetValue((systemTypeInstance, path), out Object loaded) && loaded != null)
                return loaded;
            int slash = path.LastIndexOf('/');
            loaded = (systemTypeInstance == typeof(GameObject) ? s_prefabs?.Invoke(path) : null)
                ?? Placeholder(systemTypeInstance, slash >= 0 ? path.Substring(slash + 1) : path);
            if (loaded is GameObject prefab)
            {
                if (s_holder == null)
                {
                    s_holder = new GameObject("Resources");
                    s_holder.SetActive(false);
                    Object.DontDestroyOnLoad(s_holder);
                }
                prefab.transform.SetParent(s_holder.transform, false);
            }
            if ((object)loaded != null)
                s_loaded[(systemTypeInstance, path)] = loaded;
            return loaded;
        }

        public static T[] LoadAll<T>(string path) where T : Object => new T[0];

        /// <summary>Unity's built-in assets: "Quad.fbx" is a unit quad facing -z; any other a placeholder.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) == typeof(Mesh) && path == "Quad.fbx")
            {
                Mesh quad = new Mesh { name = "Quad" };
                quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f) };
                quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
                quad.triangles = new[] { 0, 3, 1, 3, 0, 2 };
                quad.RecalculateNormals();
                return (T)(Object)quad;
            }
            return (T)Placeholder(typeof(T), path);
        }

        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation { isDone = true };

        private static Object Placeholder(Type p_type, string p_name)
        {
            Object made;
            if (p_type == typeof(GameObject) || p_type == typeof(Object))
                made = new GameObject(p_name);
            else if (p_type == typeof(Texture2D) || p_type == typeof(Texture))
                made = new Texture2D(1, 1);
            else if (p_type == typeof(Material))
                made = new Material(new Shader(p_name));
            else if (p_type == typeof(Shader))
                made = new Shader(p_name);
            else if (typeof(ScriptableObject).IsAssignableFrom(p_type))
                made = ScriptableObject.CreateInstance(p_type);
            else if (typeof(Component).IsAssignableFrom(p_type) || p_type.IsAbstract)
                return null;
            else
                made = (Object)Activator.CreateInstance(p_type, true);
            made.name = p_name;
            return made;
        }
    }
}
