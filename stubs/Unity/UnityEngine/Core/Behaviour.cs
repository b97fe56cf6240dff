// Stand-in for Unity: UnityEngine.Behaviour, a component that can be switched on and off.
namespace UnityEngine
{
    public partial class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour behaviour) behaviour.EnabledChanged();
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_gameObject.activeInHierarchy;
    }
}
