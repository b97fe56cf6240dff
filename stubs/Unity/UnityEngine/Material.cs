// Stand-in for Unity: Material and MaterialPropertyBlock as property bags keyed by property id
// (Shader.PropertyToID), with a material's keywords, render queue and pass switches.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();
        private readonly List<string> m_keywords = new List<string>();
        private readonly HashSet<string> m_disabledPasses = new HashSet<string>();
        private Shader m_shader;
        private int m_renderQueue = -1;

        private Material()
        {
        }

        public Material(Shader shader)
        {
            m_shader = shader;
        }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            foreach (KeyValuePair<int, object> pair in source.m_values)
                m_values[pair.Key] = pair.Value;
            m_keywords.AddRange(source.m_keywords);
            m_disabledPasses.UnionWith(source.m_disabledPasses);
            m_renderQueue = source.m_renderQueue;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader
        {
            get => m_shader;
            set
            {
                m_shader = value;
                if (value != null)
                {
                    foreach (int id in m_values.Keys)
                        value.Declare(id);
                }
            }
        }

        public int renderQueue
        {
            get => m_renderQueue >= 0 ? m_renderQueue : m_shader != null ? m_shader.renderQueue : 2000;
            set => m_renderQueue = value;
        }

        public bool enableInstancing { get; set; }

        public string[] shaderKeywords
        {
            get => m_keywords.ToArray();
            set
            {
                m_keywords.Clear();
                if (value != null)
                    m_keywords.AddRange(value);
            }
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        /// <summary>
        /// Here a name counts as present once this material holds a value for it, even when there
        /// is no shader at all. Unity's HasProperty asks only the material's shader.
        /// </summary>
        public bool HasProperty(string name) => m_values.ContainsKey(Shader.PropertyToID(name)) || (m_shader != null && m_shader.FindPropertyIndex(name) >= 0);
        public bool HasProperty(int nameID) => HasProperty(Shader.NameOfID(nameID) ?? "");

        public void SetFloat(string name, float value) => Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Set(nameID, value);
        public void SetColor(string name, Color value) => Set(Shader.PropertyToID(name), (Vector4)value);
        public void SetVector(string name, Vector4 value) => Set(Shader.PropertyToID(name), value);
        public void SetTexture(string name, Texture value) => Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Set(nameID, value);
        /// <summary>
        /// Offset and scale are kept under two separate ids built from the name, so a vector set
        /// under the name plus _ST does not change what GetTextureScale returns here. Unity keeps
        /// both in that one vector.
        /// </summary>
        public void SetTextureOffset(string name, Vector2 value) => Set(Shader.PropertyToID(name + "_ST.offset"), value);
        public void SetTextureScale(string name, Vector2 value) => Set(Shader.PropertyToID(name + "_ST.scale"), value);

        public float GetFloat(string name) => m_values.TryGetValue(Shader.PropertyToID(name), out object value) && value is float f ? f : 0f;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => m_values.TryGetValue(nameID, out object value) && value is Vector4 v ? new Color(v.x, v.y, v.z, v.w) : default;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => m_values.TryGetValue(nameID, out object value) ? value as Texture : null;
        public Vector2 GetTextureScale(string name) => m_values.TryGetValue(Shader.PropertyToID(name + "_ST.scale"), out object value) && value is Vector2 v ? v : Vector2.one;

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled)
                m_disabledPasses.Remove(passName);
            else
                m_disabledPasses.Add(passName);
        }

        private void Set(int p_id, object p_value)
        {
            m_values[p_id] = p_value;
            m_shader?.Declare(p_id);
        }
    }

    /// <summary>Per-renderer property values laid over its materials'.</summary>
    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

        public void SetColor(int nameID, Color value) => m_values[nameID] = (Vector4)value;
        public void SetTexture(int nameID, Texture value) => m_values[nameID] = value;

        internal void CopyFrom(MaterialPropertyBlock p_source)
        {
            m_values.Clear();
            if (p_source == null)
                return;
            foreach (KeyValuePair<int, object> pair in p_source.m_values)
                m_values[pair.Key] = pair.Value;
        }
    }
}
