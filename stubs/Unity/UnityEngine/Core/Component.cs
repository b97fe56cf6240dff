// Stand-in for Unity: UnityEngine.Component, a part of a GameObject.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_gameObject;

        public Component()
        {
            m_gameObject = GameObject.s_adding;
        }

        public GameObject gameObject => m_gameObject;

        public Transform transform => m_gameObject.transform;

        internal override string GetName()
        {
            return m_gameObject.name;
        }

        internal override void SetName(string p_name)
        {
            m_gameObject.name = p_name;
        }

        public T GetComponent<T>()
        {
            return m_gameObject.GetComponent<T>();
        }

        public bool TryGetComponent<T>(out T component)
        {
            return m_gameObject.TryGetComponent(out component);
        }

        public T[] GetComponents<T>()
        {
            return m_gameObject.GetComponents<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return m_gameObject.GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return m_gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            m_gameObject.GetComponentsInChildren(includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            return m_gameObject.GetComponentInParent<T>();
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                return;
            }
            if (this is MonoBehaviour behaviour && m_gameObject.activeInHierarchy) behaviour.ActiveChanged(false);
            Teardown();
            m_gameObject.m_components.Remove(this);
        }

        // Marks the component destroyed, after OnDestroy for a behaviour that woke.
        internal virtual void Teardown()
        {
            m_destroyed = true;
        }

        // A field-by-field copy belonging to p_owner.
        internal Component CloneTo(GameObject p_owner)
        {
            // This is a shallow copy: lists and other reference fields stay shared, and
            // unserialized fields are kept. Unity's Instantiate copies only serialized fields, by
            // value.
            var copy = (Component)MemberwiseClone();
            copy.ResetClone();
            copy.m_gameObject = p_owner;
            copy.ResetCopy();
            return copy;
        }

        internal virtual void ResetCopy()
        {
        }
    }
}
