// Stand-in for Unity: whether Object.FindObjectsByType includes objects on inactive GameObjects.
namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }
}
