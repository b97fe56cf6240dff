// Stand-in for Unity: UnityEngine.Experimental.Rendering.
namespace UnityEngine.Experimental.Rendering
{
    public enum RayTracingMode { Off, Static, DynamicTransform, DynamicGeometry }
}
