// Stand-in for Unity: UnityEngine.UI. Graphics keep their settings and draw nothing; a VertexHelper
// keeps the vertices and indices it is given and fills a mesh with them.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class VertexHelper : IDisposable
    {
        private readonly List<UIVertex> m_vertices = new List<UIVertex>();
        private readonly List<int> m_indices = new List<int>();

        public void Clear()
        {
            m_vertices.Clear();
            m_indices.Clear();
        }

        public void AddUIVertexStream(List<UIVertex> verts, List<int> indices)
        {
            int first = m_vertices.Count;
            m_vertices.AddRange(verts);
            // Indices are shifted past the vertices already held; Unity adds them as given.
            foreach (int index in indices)
                m_indices.Add(first + index);
        }

        /// <summary>
        /// There is no vertex limit here, whereas Unity's FillMesh throws an ArgumentException at
        /// 65000 vertices or more.
        /// </summary>
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            List<Vector3> positions = new List<Vector3>(m_vertices.Count);
            List<Vector3> normals = new List<Vector3>(m_vertices.Count);
            List<Vector4> tangents = new List<Vector4>(m_vertices.Count);
            List<Color32> colors = new List<Color32>(m_vertices.Count);
            List<Vector4>[] uvs = { new List<Vector4>(), new List<Vector4>(), new List<Vector4>(), new List<Vector4>() };
            foreach (UIVertex v in m_vertices)
            {
                positions.Add(v.position);
                normals.Add(v.normal);
                tangents.Add(v.tangent);
                colors.Add(v.color);
                uvs[0].Add(v.uv0);
                uvs[1].Add(v.uv1);
                uvs[2].Add(v.uv2);
                uvs[3].Add(v.uv3);
            }
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetTangents(tangents);
            mesh.SetColors(colors);
            for (int i = 0; i < uvs.Length; i++)
                mesh.SetUVs(i, uvs[i]);
            mesh.SetTriangles(m_indices, 0);
        }

        public void Dispose() => Clear();
    }

    public abstract class Graphic : UIBehaviour
    {
        private Material m_material;

        public static Material defaultGraphicMaterial { get; } = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };

        public bool raycastTarget { get; set; } = true;
        public virtual Texture mainTexture => Texture2D.whiteTexture;

        public virtual Material material
        {
            get => m_material != null ? m_material : defaultGraphicMaterial;
            set
            {
                if (m_material == value)
                    return;
                m_material = value;
                SetMaterialDirty();
            }
        }

        // Nothing is rebuilt: no canvas is drawn.
        public virtual void SetMaterialDirty()
        {
        }

        public virtual void SetVerticesDirty()
        {
        }

        /// <summary>
        /// Only clears, whereas Unity's base Graphic also adds a quad covering its rect in its
        /// colour.
        /// </summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float scaleFactor { get; set; } = 1f;

        // The canvas scale for a screen size, as Unity's scaler works it out (matching on width).
        internal float ScaleFor(Vector2 p_screen)
        {
            // ConstantPhysicalSize also gives scaleFactor here, whereas Unity works that scale out
            // from the screen's DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize)
                return scaleFactor;
            float wide = p_screen.x / referenceResolution.x;
            float high = p_screen.y / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(wide, high);
                case ScreenMatchMode.Shrink: return Mathf.Max(wide, high);
                default: return wide;
            }
        }
    }
}
