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
        public int sortingOrder { get; set; }
        public bool isVisible => false;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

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

        /// <summary>This renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    for (int i = 0; i < m_materials.Length; i++)
                    {
                        if (m_materials[i] != null)
                            m_materials[i] = new Material(m_materials[i]) { name = m_materials[i].name + " (Instance)" };
                    }
                    m_instanced = true;
                }
                return (Material[])m_materials.Clone();
            }
            set => sharedMaterials = value;
        }

        public Material material
        {
            get
            {
                Material[] own = materials;
                return own.Length > 0 ? own[0] : null;
            }
            set => sharedMaterial = value;
        }

        public virtual Bounds localBounds => default;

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

        public bool HasPropertyBlock() => m_blocks.Count > 0;

        internal override void ResetCopy()
        {
            m_materials = (Material[])m_materials.Clone();
            m_blocks = new Dictionary<int, MaterialPropertyBlock>(m_blocks);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);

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

        public void GetPropertyBlock(MaterialPropertyBlock properties) => GetPropertyBlock(properties, -1);

        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            m_blocks.TryGetValue(materialIndex, out MaterialPropertyBlock block);
            properties.CopyFrom(block);
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds localBounds
        {
            get
            {
                MeshFilter filter = GetComponent<MeshFilter>();
                return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : default;
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }

        public override Bounds localBounds => sharedMesh != null ? sharedMesh.bounds : default;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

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
        public Vector3 GetPosition(int index) => m_positions[index];

        public void SetPositions(Vector3[] positions)
        {
            for (int i = 0; i < positions.Length && i < m_positions.Length; i++)
                m_positions[i] = positions[i];
        }
    }

    public sealed class MeshFilter : Component
    {
        private Mesh m_mesh;
        private bool m_own;

        public Mesh sharedMesh
        {
            get => m_mesh;
            set
            {
                m_mesh = value;
                m_own = false;
            }
        }

        /// <summary>This filter's own copy of its mesh, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (!m_own && m_mesh != null)
                {
                    m_mesh = Instantiate(m_mesh);
                    m_own = true;
                }
                return m_mesh;
            }
            set => sharedMesh = value;
        }
    }

    public class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
    }

    public enum TextAlignment { Left, Center, Right }
}
