// Stand-in for Unity: Unity.Transforms components.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    public struct LocalTransform : IComponentData
    {
        public float3 Position;
        public float Scale;
        public quaternion Rotation;

        public static readonly LocalTransform Identity = new LocalTransform { Scale = 1f, Rotation = quaternion.identity };

        public static LocalTransform FromPositionRotation(float3 position, quaternion rotation)
        {
            return new LocalTransform { Position = position, Scale = 1f, Rotation = rotation };
        }
    }

    public struct LocalToWorld : IComponentData
    {
        /// <summary>
        /// No transform system runs here, so unlike Unity nothing computes this value from
        /// LocalTransform and Parent.
        /// </summary>
        public float4x4 Value;
    }

    public struct Parent : IComponentData
    {
        public Entity Value;
    }

    public struct PostTransformMatrix : IComponentData
    {
        public float4x4 Value;
    }

    public struct Static : IComponentData
    {
    }
}
