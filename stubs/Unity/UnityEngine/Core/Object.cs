// Stand-in for Unity: UnityEngine.Object. A destroyed object compares equal to null; Destroy takes
// effect at the end of the frame (PlayerHost.RunFrame), DestroyImmediate at once.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        static int s_nextId;
        static readonly List<Object> s_pendingDestroy = new List<Object>();

        int m_instanceId = ++s_nextId;
        string m_name = "";
        bool m_destroyPending;
        internal bool m_destroyed;

        public string name
        {
            get { return GetName(); }
            set { SetName(value); }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return m_instanceId;
        }

        internal virtual string GetName()
        {
            return m_name;
        }

        internal virtual void SetName(string p_name)
        {
            m_name = p_name;
        }

        static bool IsAlive(Object p_obj)
        {
            return !p_obj.m_destroyed;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null, yNull = (object)y == null;
            if (xNull && yNull) return true;
            if (yNull) return !IsAlive(x);
            if (xNull) return !IsAlive(y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !(x == y);
        }

        public static implicit operator bool(Object exists)
        {
            return (object)exists != null && IsAlive(exists);
        }

        public override bool Equals(object other)
        {
            if (other == null) return !IsAlive(this);
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return m_instanceId;
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }

        public static void Destroy(Object obj)
        {
            if (!obj || obj.m_destroyPending) return;
            obj.m_destroyPending = true;
            s_pendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            m_destroyed = true;
        }

        // Runs the destroys asked for during the frame, and those their OnDestroy asks for.
        internal static void FlushDestroyed()
        {
            while (s_pendingDestroy.Count > 0)
            {
                Object[] pending = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (Object obj in pending)
                {
                    if (!obj.m_destroyed) obj.DestroyNow();
                }
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!go) return;
            if (go.transform.parent != null)
            {
                Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
                return;
            }
            go.m_sceneHandle = SceneManagement.SceneManager.DontDestroyOnLoadHandle;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            Transform from = (original as GameObject)?.transform ?? (original as Component)?.transform;
            if (from == null) return (T)CloneAsset(original);
            return Clone(original, from.position, from.rotation, null, true);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Clone(original, position, rotation, null, true);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return Instantiate(original, parent, false);
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            Transform from = (original as GameObject)?.transform ?? (original as Component)?.transform;
            if (from == null) return (T)CloneAsset(original);
            return worldPositionStays
                ? Clone(original, from.position, from.rotation, parent, true)
                : Clone(original, from.localPosition, from.localRotation, parent, false);
        }

        static Object CloneAsset(Object p_original)
        {
            if (!p_original) throw new ArgumentException("The Object you want to instantiate is null.");
            // MemberwiseClone is shallow, so arrays, lists and nested class instances in the copy
            // are the same objects as in the original, whereas Unity's Instantiate gives the clone
            // its own copies of serialized data.
            Object clone = (Object)p_original.MemberwiseClone();
            clone.m_instanceId = ++s_nextId;
            clone.m_destroyPending = false;
            clone.m_name = p_original.m_name + "(Clone)";
            return clone;
        }

        // Copies the original's GameObject with its components (field by field) and children; fields
        // that point into the copied hierarchy are pointed at the copies, as Unity does.
        static T Clone<T>(T p_original, Vector3 p_position, Quaternion p_rotation, Transform p_parent, bool p_world) where T : Object
        {
            if (!p_original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = p_original as GameObject ?? ((Component)(Object)p_original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject root = GameObject.CloneHierarchy(source, map);
            root.name = source.name + "(Clone)";
            foreach (Object copy in map.Values)
            {
                if (copy is Component component) Remap(component, map);
            }
            Transform t = root.transform;
            if (p_world)
            {
                t.SetPositionAndRotation(p_position, p_rotation);
                t.localScale = source.transform.lossyScale;
            }
            else
            {
                t.SetLocalPositionAndRotation(p_position, p_rotation);
            }
            if (p_parent != null) t.SetParent(p_parent, p_world);
            root.Activate(true);
            return (T)map[p_original];
        }

        static void Remap(Component p_copy, Dictionary<Object, Object> p_map)
        {
            for (Type type = p_copy.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Only fields whose declared type is a UnityEngine.Object are redirected;
                    // references held in arrays, lists or nested serializable classes keep
                    // pointing into the original hierarchy, whereas Unity remaps those as well.
                    if (!typeof(Object).IsAssignableFrom(field.FieldType)) continue;
                    if (field.GetValue(p_copy) is Object value && p_map.TryGetValue(value, out Object mapped)) field.SetValue(p_copy, mapped);
                }
            }
        }

        internal void ResetClone()
        {
            m_instanceId = ++s_nextId;
            m_destroyPending = false;
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            T[] found = FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            return found.Length > 0 ? found[0] : null;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.AllInHierarchyOrder())
            {
                if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T self) found.Add(self);
                foreach (Component component in go.m_components)
                {
                    if (component is T match) found.Add(match);
                }
            }
            // sortMode is ignored: results come in hierarchy order even for
            // FindObjectsSortMode.InstanceID, where Unity sorts them by instance ID.
            return found.ToArray();
        }
    }
}
