// Stand-in for Unity: Shader (a name, and the properties its materials were given), global shader
// values, and compute shaders, which aren't supported here (SystemInfo.supportsComputeShaders is false).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly List<string> s_names = new List<string>();
        private static readonly Dictionary<string, Shader> s_found = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, object> s_globals = new Dictionary<int, object>();
        private readonly List<int> m_properties = new List<int>();

        private Shader()
        {
        }

        internal Shader(string p_name)
        {
            name = p_name;
        }

        public int renderQueue => 2000;

        /// <summary>A stable id for a property name, the same for every call with that name.</summary>
        public static int PropertyToID(string name)
        {
            lock (s_ids)
            {
                if (!s_ids.TryGetValue(name, out int id))
                {
                    id = s_names.Count + 1;
                    s_ids[name] = id;
                    s_names.Add(name);
                }
                return id;
            }
        }

        internal static string NameOfID(int p_id)
        {
            lock (s_ids)
                return p_id >= 1 && p_id <= s_names.Count ? s_names[p_id - 1] : null;
        }

        /// <summary>The shader of that name; the same one each time it is asked for.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            if (!s_found.TryGetValue(name, out Shader shader) || shader == null)
                s_found[name] = shader = new Shader(name);
            return shader;
        }

        // A material's property becomes one of its shader's.
        internal void Declare(int p_id)
        {
            if (!m_properties.Contains(p_id))
                m_properties.Add(p_id);
        }

        public int FindPropertyIndex(string propertyName) => m_properties.IndexOf(PropertyToID(propertyName));

        public static void SetGlobalFloat(string name, float value) => s_globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(int nameID, Vector4 value) => s_globals[nameID] = value;
        public static float GetGlobalFloat(string name) => s_globals.TryGetValue(PropertyToID(name), out object value) && value is float f ? f : 0f;
    }

    /// <summary>A compute shader: it has no kernels here, and nothing is dispatched.</summary>
    public sealed class ComputeShader : Object
    {
        private ComputeShader()
        {
        }

        public bool HasKernel(string name) => false;

        public int FindKernel(string name)
        {
            throw new ArgumentException($"Kernel '{name}' not found.");
        }

        public bool IsSupported(int kernelIndex) => false;

        public void SetFloat(string name, float val) { }
        public void SetInt(string name, int val) { }
        public void SetVector(string name, Vector4 val) { }
        public void SetTexture(int kernelIndex, string name, Texture texture) { }
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) { }
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }

    public sealed class ComputeBuffer : IDisposable
    {
        public ComputeBuffer(int count, int stride)
        {
        }

        public void SetData(Array data)
        {
        }

        public void SetData<T>(List<T> data) where T : struct
        {
        }

        public void Release()
        {
        }

        public void Dispose() => Release();
    }
}
