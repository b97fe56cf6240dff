// Stand-in for Unity: Unity.Rendering (Entities Graphics). Entities keep their rendering components;
// the graphics system hands out ids for materials and meshes and draws nothing.
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Unity.Rendering
{
    public struct DisableRendering : IComponentData
    {
    }

    public struct HDRPMaterialPropertyBaseColor : IComponentData
    {
        public float4 Value;
    }

    public struct HDRPMaterialPropertyEmissiveColor : IComponentData
    {
        public float3 Value;
    }

    public struct MaterialMeshInfo : IComponentData
    {
        public BatchMaterialID MaterialID;
        public BatchMeshID MeshID;
        public ushort SubMesh;

        public MaterialMeshInfo(BatchMaterialID materialID, BatchMeshID meshID, ushort submeshIndex = 0)
        {
            MaterialID = materialID;
            MeshID = meshID;
            SubMesh = submeshIndex;
        }
    }

    public struct RenderMeshDescription
    {
        public ShadowCastingMode ShadowCastingMode;
        public bool ReceiveShadows;
        public int Layer;
        public uint RenderingLayerMask;

        public RenderMeshDescription(Renderer renderer)
        {
            ShadowCastingMode = renderer.shadowCastingMode;
            ReceiveShadows = renderer.receiveShadows;
            Layer = renderer.gameObject.layer;
            RenderingLayerMask = renderer.renderingLayerMask;
        }
    }

    public static class RenderMeshUtility
    {
        public static void AddComponents(Entity entity, EntityManager entityManager, in RenderMeshDescription renderMeshDescription,
            MaterialMeshInfo materialMeshInfo = default)
        {
            // The description is ignored and only MaterialMeshInfo is added. Unity's AddComponents
            // also adds bounds, filter settings and other rendering components.
            entityManager.AddComponentData(entity, materialMeshInfo);
        }
    }

    public class EntitiesGraphicsSystem : SystemBase
    {
        private readonly Dictionary<uint, Material> m_materials = new Dictionary<uint, Material>();
        private readonly Dictionary<uint, Mesh> m_meshes = new Dictionary<uint, Mesh>();
        private uint m_next;

        public BatchMaterialID RegisterMaterial(Material material)
        {
            m_materials[++m_next] = material;
            return new BatchMaterialID { value = m_next };
        }

        public BatchMeshID RegisterMesh(Mesh mesh)
        {
            m_meshes[++m_next] = mesh;
            return new BatchMeshID { value = m_next };
        }

        public void UnregisterMaterial(BatchMaterialID material) => m_materials.Remove(material.value);

        public void UnregisterMesh(BatchMeshID mesh) => m_meshes.Remove(mesh.value);

        protected override void OnUpdate()
        {
        }
    }
}
