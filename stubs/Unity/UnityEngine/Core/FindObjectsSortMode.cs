// Stand-in for Unity: the order of Object.FindObjectsByType's result (hierarchy order here either way).
namespace UnityEngine
{
    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }
}
