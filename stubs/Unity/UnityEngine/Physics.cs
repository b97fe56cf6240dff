// Stand-in for Unity: physics with no colliders in the world, so a ray hits nothing; and layers by
// name (the project's layer table).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        public const int AllLayers = ~0;

        public static void SyncTransforms()
        {
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return 0;
        }
    }

    public struct LayerMask
    {
        // The project's layers: Unity's built-in ones and those its code names. The numbers of the
        // project's own layers aren't known from the code; these are the first free user layers.
        private static readonly Dictionary<string, int> s_layers = new Dictionary<string, int>
        {
            { "Default", 0 },
            { "TransparentFX", 1 },
            { "Ignore Raycast", 2 },
            { "Water", 4 },
            { "UI", 5 },
            { "MechCockpits", 8 },
            { "OwnMechHidden", 9 }
        };

        private int m_Mask;

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        /// <summary>The layer's number, or -1 for a name that is no layer.</summary>
        public static int NameToLayer(string layerName)
        {
            return layerName != null && s_layers.TryGetValue(layerName, out int layer) ? layer : -1;
        }
    }
}
