// Stand-in for Unity: how a scene is loaded (only Single loads are made here).
namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single = 0,
        Additive = 1,
    }
}
