// Stand-in for Unity: Mesh, keeping its vertex data and sub-mesh index lists as given.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] m_vertices = new Vector3[0];
        private Vector3[] m_normals = new Vector3[0];
        private Vector4[] m_tangents = new Vector4[0];
        private Color[] m_colors = new Color[0];
        // Arrays are replaced, never changed in place, so a copy made member by member stays apart.
        private Vector4[][] m_uvs = new Vector4[8][];
        private int[][] m_subMeshes = { new int[0] };
        private Bounds m_bounds;

        public Mesh()
        {
        }

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;
        /// <summary>
        /// Fixed at true here, whereas in Unity it is false for a mesh imported without read/write
        /// enabled or after UploadMeshData(true) frees its data.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_vertices.Length;

        public Bounds bounds
        {
            get => m_bounds;
            set => m_bounds = value;
        }

        public Vector3[] vertices
        {
            get => (Vector3[])m_vertices.Clone();
            set => m_vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_normals.Clone();
            set => m_normals = value != null ? (Vector3[])value.Clone() : new Vector3[0];
        }

        public Vector4[] tangents
        {
            get => (Vector4[])m_tangents.Clone();
            set => m_tangents = value != null ? (Vector4[])value.Clone() : new Vector4[0];
        }

        public Color[] colors
        {
            get => (Color[])m_colors.Clone();
            set => m_colors = value != null ? (Color[])value.Clone() : new Color[0];
        }

        public Vector2[] uv { get => GetUV2(0); set => SetUV2(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUV2(1, value); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUV2(2, value); }
        public Vector2[] uv4 { get => GetUV2(3); set => SetUV2(3, value); }
        public Vector2[] uv5 { get => GetUV2(4); set => SetUV2(4, value); }
        public Vector2[] uv6 { get => GetUV2(5); set => SetUV2(5, value); }
        public Vector2[] uv7 { get => GetUV2(6); set => SetUV2(6, value); }
        public Vector2[] uv8 { get => GetUV2(7); set => SetUV2(7, value); }

        /// <summary>Every sub-mesh's triangles, one after another; setting it leaves one sub-mesh.</summary>
        public int[] triangles
        {
            get
            {
                List<int> all = new List<int>();
                foreach (int[] indices in m_subMeshes)
                    all.AddRange(indices);
                return all.ToArray();
            }
            set
            {
                m_subMeshes = new[] { value != null ? (int[])value.Clone() : new int[0] };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_subMeshes.Length;
            set
            {
                if (value < 0)
                    throw new ArgumentOutOfRangeException(nameof(value));
                int[][] subMeshes = new int[value][];
                for (int i = 0; i < value; i++)
                    subMeshes[i] = i < m_subMeshes.Length ? m_subMeshes[i] : new int[0];
                m_subMeshes = subMeshes;
            }
        }

        public void Clear()
        {
            m_vertices = new Vector3[0];
            m_normals = new Vector3[0];
            m_tangents = new Vector4[0];
            m_colors = new Color[0];
            m_uvs = new Vector4[8][];
            m_subMeshes = new[] { new int[0] };
            m_bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => m_vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => m_normals = inNormals.ToArray();
        public void SetTangents(List<Vector4> inTangents) => m_tangents = inTangents.ToArray();
        public void SetColors(List<Color32> inColors) => m_colors = inColors.ConvertAll(c => (Color)c).ToArray();

        public void SetUVs(int channel, List<Vector2> uvs) => SetUV(channel, uvs.ConvertAll(u => new Vector4(u.x, u.y, 0f, 0f)).ToArray());
        public void SetUVs(int channel, List<Vector4> uvs) => SetUV(channel, uvs.ToArray());

        public void SetTriangles(int[] triangles, int submesh) => SetTriangles(triangles, submesh, true);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= m_subMeshes.Length)
            {
                Debug.LogError($"Failed setting triangles. Submesh index is out of bounds ({submesh} of {m_subMeshes.Length}).");
                return;
            }
            int[][] subMeshes = (int[][])m_subMeshes.Clone();
            // The indices are stored as given. Unity first checks that their count is a multiple
            // of three and that each one is below the vertex count, and logs an error when not;
            // this stub checks neither.
            subMeshes[submesh] = (int[])triangles.Clone();
            m_subMeshes = subMeshes;
            if (calculateBounds)
                RecalculateBounds();
        }

        public void SetTriangles(List<int> triangles, int submesh) => SetTriangles(triangles.ToArray(), submesh, true);

        /// <summary>
        /// An out-of-range submesh throws IndexOutOfRangeException here, and GetIndexCount below
        /// does the same. Unity instead logs an error and returns an empty array.
        /// </summary>
        public int[] GetIndices(int submesh) => (int[])m_subMeshes[submesh].Clone();

        public uint GetIndexCount(int submesh) => (uint)m_subMeshes[submesh].Length;

        public void RecalculateBounds()
        {
            if (m_vertices.Length == 0)
            {
                m_bounds = default;
                return;
            }
            Vector3 min = m_vertices[0];
            Vector3 max = m_vertices[0];
            foreach (Vector3 vertex in m_vertices)
            {
                min = Vector3.Min(min, vertex);
                max = Vector3.Max(max, vertex);
            }
            m_bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>Each vertex's normal: the area-weighted sum of the normals of the triangles that use it.</summary>
        public void RecalculateNormals()
        {
            Vector3[] sums = new Vector3[m_vertices.Length];
            foreach (int[] indices in m_subMeshes)
            {
                for (int i = 0; i + 2 < indices.Length; i += 3)
                {
                    int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                    Vector3 face = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
                    sums[a] += face;
                    sums[b] += face;
                    sums[c] += face;
                }
            }
            for (int i = 0; i < sums.Length; i++)
                sums[i] = sums[i].normalized;
            m_normals = sums;
        }

        /// <summary>Each vertex's tangent along its first UV channel's u, with w the handedness.</summary>
        public void RecalculateTangents()
        {
            Vector4[] uv0 = m_uvs[0];
            Vector3[] us = new Vector3[m_vertices.Length];
            Vector3[] vs = new Vector3[m_vertices.Length];
            if (uv0 != null && uv0.Length == m_vertices.Length)
            {
                foreach (int[] indices in m_subMeshes)
                {
                    for (int i = 0; i + 2 < indices.Length; i += 3)
                    {
                        int a = indices[i], b = indices[i + 1], c = indices[i + 2];
                        Vector3 e1 = m_vertices[b] - m_vertices[a], e2 = m_vertices[c] - m_vertices[a];
                        float s1 = uv0[b].x - uv0[a].x, s2 = uv0[c].x - uv0[a].x;
                        float t1 = uv0[b].y - uv0[a].y, t2 = uv0[c].y - uv0[a].y;
                        float det = s1 * t2 - s2 * t1;
                        if (Mathf.Abs(det) < 1e-12f)
                            continue;
                        Vector3 u = (e1 * t2 - e2 * t1) / det;
                        Vector3 v = (e2 * s1 - e1 * s2) / det;
                        us[a] += u; us[b] += u; us[c] += u;
                        vs[a] += v; vs[b] += v; vs[c] += v;
                    }
                }
            }
            Vector4[] tangents = new Vector4[m_vertices.Length];
            for (int i = 0; i < tangents.Length; i++)
            {
                Vector3 normal = i < m_normals.Length ? m_normals[i] : Vector3.up;
                Vector3 tangent = (us[i] - normal * Vector3.Dot(normal, us[i])).normalized;
                float w = Vector3.Dot(Vector3.Cross(normal, tangent), vs[i]) < 0f ? -1f : 1f;
                tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, w);
            }
            m_tangents = tangents;
        }

        private Vector2[] GetUV2(int p_channel)
        {
            Vector4[] uvs = m_uvs[p_channel];
            return uvs == null ? new Vector2[0] : Array.ConvertAll(uvs, u => new Vector2(u.x, u.y));
        }

        private void SetUV2(int p_channel, Vector2[] p_uvs)
        {
            SetUV(p_channel, p_uvs == null ? null : Array.ConvertAll(p_uvs, u => new Vector4(u.x, u.y, 0f, 0f)));
        }

        private void SetUV(int p_channel, Vector4[] p_uvs)
        {
            Vector4[][] uvs = (Vector4[][])m_uvs.Clone();
            uvs[p_channel] = p_uvs;
            m_uvs = uvs;
        }
    }
}
