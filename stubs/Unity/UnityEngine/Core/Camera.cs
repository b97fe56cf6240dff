// Stand-in for Unity: UnityEngine.Camera. Nothing is drawn; its settings are added beside it.
namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
    }
}
