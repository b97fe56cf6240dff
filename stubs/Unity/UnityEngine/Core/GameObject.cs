// Stand-in for Unity: UnityEngine.GameObject, a named holder of components in the transform hierarchy.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        [ThreadStatic] internal static GameObject s_adding;

        internal readonly List<Component> m_components = new List<Component>();
        internal int m_sceneHandle = SceneManager.ActiveHandle;
        Transform m_transform;
        bool m_activeSelf = true;
        string m_tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            AttachTransform(typeof(Transform));
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        GameObject(string p_name, bool p_bare)
        {
            name = p_name;
        }

        public Transform transform => m_transform;

        /// <summary>
        /// Any int is kept in this stub; Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted as a tag in this stub; Unity throws for a tag that is not defined
        /// in the project's tag list.
        /// </summary>
        public string tag
        {
            get { return m_tag; }
            set { m_tag = value; }
        }

        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.parent)
                {
                    if (!t.gameObject.m_activeSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (activeInHierarchy != was) Activate(!was);
        }

        // Sends the activation messages down the hierarchy after activeInHierarchy changed.
        internal void Activate(bool p_active)
        {
            if (p_active && !activeInHierarchy) return;
            foreach (Component component in m_components.ToArray())
            {
                if (component is MonoBehaviour behaviour) behaviour.ActiveChanged(p_active);
            }
            foreach (Transform child in m_transform.m_children.ToArray())
            {
                if (child.gameObject.m_activeSelf) child.gameObject.Activate(p_active);
            }
        }

        void AttachTransform(Type p_type)
        {
            var transform = (Transform)CreateComponent(p_type);
            m_components.Insert(0, transform);
            m_transform = transform;
            Transform.s_roots.Add(transform);
        }

        Component CreateComponent(Type p_type)
        {
            GameObject outer = s_adding;
            s_adding = this;
            try
            {
                var component = (Component)Activator.CreateInstance(p_type, true);
                component.m_gameObject = this;
                return component;
            }
            finally
            {
                s_adding = outer;
            }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            foreach (RequireComponent require in componentType.GetCustomAttributes<RequireComponent>(true))
            {
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            }
            Component component = CreateComponent(componentType);
            m_components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.Register(behaviour);
                if (activeInHierarchy) behaviour.ActiveChanged(true);
            }
            return component;
        }

        // A RectTransform (or other Transform kind) takes the plain Transform's place and pose.
        Transform ReplaceTransform(Type p_type)
        {
            Transform old = m_transform;
            if (p_type.IsInstanceOfType(old)) return old;
            var transform = (Transform)CreateComponent(p_type);
            transform.TakeOver(old);
            m_components[0] = transform;
            m_transform = transform;
            old.m_destroyed = true;
            return transform;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component component in m_components)
            {
                if (type.IsInstanceOfType(component)) return component;
            }
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in m_components)
            {
                if (component is T match) return match;
            }
            return default(T);
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component component in m_components)
            {
                if (component is T match) found.Add(match);
            }
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return GetComponentsInChildren<T>(false);
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }

        static void Collect<T>(GameObject p_object, bool p_includeInactive, List<T> p_result)
        {
            if (!p_includeInactive && !p_object.activeInHierarchy) return;
            foreach (Component component in p_object.m_components)
            {
                if (component is T match) p_result.Add(match);
            }
            foreach (Transform child in p_object.m_transform.m_children)
            {
                Collect(child.gameObject, p_includeInactive, p_result);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = m_transform; t != null; t = t.parent)
            {
                if (!t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        /// <summary>
        /// Only whole names are compared in this stub, so a name containing '/' matches only an
        /// object named exactly so. Unity also takes a hierarchy path of names joined by '/'.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject go in AllInHierarchyOrder())
            {
                if (go.activeInHierarchy && go.name == name) return go;
            }
            return null;
        }

        /// <summary>
        /// A tag that is not defined gives null in this stub, unlike Unity, which throws for an
        /// undefined tag.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag)
        {
            foreach (GameObject go in AllInHierarchyOrder())
            {
                if (go.activeInHierarchy && go.m_tag == tag) return go;
            }
            return null;
        }

        // Every live GameObject, roots in creation order, each followed by its children.
        internal static List<GameObject> AllInHierarchyOrder()
        {
            var all = new List<GameObject>();
            foreach (Transform root in Transform.s_roots.ToArray()) AddTree(root, all);
            return all;
        }

        static void AddTree(Transform p_transform, List<GameObject> p_all)
        {
            p_all.Add(p_transform.gameObject);
            foreach (Transform child in p_transform.m_children) AddTree(child, p_all);
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (activeInHierarchy)
            {
                foreach (Component component in m_components.ToArray())
                {
                    if (component is MonoBehaviour behaviour) behaviour.ActiveChanged(false);
                }
            }
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in m_components.ToArray()) component.Teardown();
            m_components.Clear();
            m_transform.Detach();
            m_destroyed = true;
        }

        // Copies p_source's hierarchy as a new root object, inactive messages not yet sent.
        internal static GameObject CloneHierarchy(GameObject p_source, Dictionary<Object, Object> p_map)
        {
            var copy = new GameObject(p_source.name, true)
            {
                layer = p_source.layer,
                m_tag = p_source.m_tag,
                m_activeSelf = p_source.m_activeSelf,
                hideFlags = p_source.hideFlags,
            };
            p_map[p_source] = copy;
            foreach (Component component in p_source.m_components)
            {
                Component clone = component.CloneTo(copy);
                copy.m_components.Add(clone);
                p_map[component] = clone;
                if (clone is Transform transform)
                {
                    copy.m_transform = transform;
                    Transform.s_roots.Add(transform);
                }
                else if (clone is MonoBehaviour behaviour)
                {
                    MonoBehaviour.Register(behaviour);
                }
            }
            foreach (Transform child in p_source.m_transform.m_children)
            {
                GameObject childCopy = CloneHierarchy(child.gameObject, p_map);
                childCopy.m_transform.SetParent(copy.m_transform, false);
            }
            return copy;
        }
    }
}
