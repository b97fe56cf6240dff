// Stand-in for Unity: renderers and mesh filters. They keep their materials and settings and draw
// nothing; a renderer's bounds come from its mesh and transform.
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        private Dictionary<int, MaterialPropertyBlock> m_blocks = new Dictionary<int, MaterialPropertyBlock>();
        private bool m_instanced;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public RayTracingMode rayTracingMode { get; set; } = RayTracingMode.DynamicTransform;
        public uint renderingLayerMask { get; set; } = 1;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        public Material[] sharedMaterials
        {
            get => (Material[])m_materials.Clone();
            set
            {
                m_materials = value != null ? (Material[])value.Clone() : new Material[0];
                m_instanced = false;
            }
        }

        public Material sharedMaterial
        {
            get => m_materials.Length > 0 ? m_materials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        /// <summary>This renderer's own copy of its material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!m_instanced && m_materials.Length > 0 && m_materials[0] != null)
                {
                    m_materials[0] = new Material(m_materials[0]) { name = m_materials[0].name + " (Instance)" };
                    m_instanced = true;
                }
                return m_materials.Length > 0 ? m_materials[0] : null;
            }
            set => sharedMaterial = value;
        }

        /// <summary>
        /// Only MeshRenderer overrides this, so any other renderer, such as a LineRenderer, gets a
        /// zero-size box at its transform's position from bounds; Unity spans a line renderer's
        /// bounds over its positions.
        /// </summary>
        internal virtual Bounds localBounds => default;

        /// <summary>The world-space box round the local bounds.</summary>
        public Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 matrix = localToWorldMatrix;
                Vector3 center = matrix.MultiplyPoint3x4(local.center);
                Vector3 extents = local.extents;
                Vector3 size = Vector3.zero;
                for (int axis = 0; axis < 3; axis++)
                {
                    Vector4 column = matrix.GetColumn(axis);
                    Vector3 reach = new Vector3(Mathf.Abs(column.x), Mathf.Abs(column.y), Mathf.Abs(column.z)) * extents[axis];
                    size += reach;
                }
                return new Bounds(center, size * 2f);
            }
        }

        internal override void ResetCopy()
        {
            base.ResetCopy();
            m_materials = (Material[])m_materials.Clone();
            m_blocks = new Dictionary<int, MaterialPropertyBlock>(m_blocks);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null)
            {
                m_blocks.Remove(materialIndex);
                return;
            }
            MaterialPropertyBlock copy = new MaterialPropertyBlock();
            copy.CopyFrom(properties);
            m_blocks[materialIndex] = copy;
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            m_blocks.TryGetValue(materialIndex, out MaterialPropertyBlock block);
            properties.CopyFrom(block);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds localBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
            }
        }
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;

        public int positionCount
        {
            get => m_positions.Length;
            set => System.Array.Resize(ref m_positions, value);
        }

        public void SetPosition(int index, Vector3 position) => m_positions[index] = position;

        internal override void ResetCopy()
        {
            base.ResetCopy();
            m_positions = (Vector3[])m_positions.Clone();
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
    }
}
