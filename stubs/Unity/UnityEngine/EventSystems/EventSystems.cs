// Stand-in for Unity: UnityEngine.EventSystems, the base of the UI components.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void OnDestroy()
        {
        }
    }
}
