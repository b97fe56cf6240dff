// Stand-in for Unity: UnityEngine.Transform, the hierarchy and the local pose; world values are
// computed through the parents (world = parent.localToWorldMatrix * TRS(local)).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        // Root transforms of every scene, in order.
        internal static readonly List<Transform> s_roots = new List<Transform>();

        internal List<Transform> m_children = new List<Transform>();
        Transform m_parent;
        Vector3 m_localPosition;
        Quaternion m_localRotation = Quaternion.identity;
        Vector3 m_localScale = Vector3.one;

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value, true); }
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.m_parent != null) t = t.m_parent;
                return t;
            }
        }

        public int childCount => m_children.Count;

        public Transform GetChild(int index)
        {
            return m_children[index];
        }

        public IEnumerator GetEnumerator()
        {
            // Enumerates a copy of the child list, so a foreach that reparents or destroys
            // children still visits every original child; Unity's enumerator reads children by
            // live index and can skip some.
            return m_children.ToArray().GetEnumerator();
        }

        // A child by name, or a path of names separated by '/'.
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform child in t.m_children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent)
            {
                if (t == parent) return true;
            }
            return false;
        }

        /// <summary>
        /// For a root, s_roots holds the roots of every scene, so GetSiblingIndex and
        /// SetSiblingIndex count and place it among other scenes' roots too, where Unity counts
        /// only its own scene's roots.
        /// </summary>
        List<Transform> Siblings => m_parent != null ? m_parent.m_children : s_roots;

        public int GetSiblingIndex()
        {
            return Siblings.IndexOf(this);
        }

        public void SetSiblingIndex(int index)
        {
            List<Transform> siblings = Siblings;
            siblings.Remove(this);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), this);
        }

        public void SetAsLastSibling()
        {
            SetSiblingIndex(Siblings.Count);
        }

        public void SetParent(Transform p)
        {
            SetParent(p, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, m_parent)) return;
            if (parent != null && parent.IsChildOf(this))
            {
                Debug.LogError("Cannot make a transform a child of itself or of its own children.");
                return;
            }
            Vector3 position = this.position;
            Quaternion rotation = this.rotation;
            Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            int scene = parent != null ? parent.root.gameObject.m_sceneHandle : root.gameObject.m_sceneHandle;
            Detach();
            m_parent = parent;
            if (parent != null) parent.m_children.Add(this);
            else s_roots.Add(this);
            gameObject.m_sceneHandle = scene;
            if (worldPositionStays)
            {
                SetPositionAndRotation(position, rotation);
                Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
                m_localScale = new Vector3(Divide(scale.x, parentScale.x), Divide(scale.y, parentScale.y), Divide(scale.z, parentScale.z));
            }
            if (gameObject.activeInHierarchy != wasActive) gameObject.Activate(!wasActive);
        }

        static float Divide(float p_value, float p_by)
        {
            return p_by != 0f ? p_value / p_by : p_value;
        }

        internal void Detach()
        {
            if (m_parent != null) m_parent.m_children.Remove(this);
            else s_roots.Remove(this);
        }

        // Takes the place, pose and children of p_old (a Transform replaced by another kind).
        internal void TakeOver(Transform p_old)
        {
            m_localPosition = p_old.m_localPosition;
            m_localRotation = p_old.m_localRotation;
            m_localScale = p_old.m_localScale;
            m_parent = p_old.m_parent;
            List<Transform> siblings = p_old.Siblings;
            siblings[siblings.IndexOf(p_old)] = this;
            m_children = p_old.m_children;
            foreach (Transform child in m_children) child.m_parent = this;
            p_old.m_children = new List<Transform>();
        }

        internal override void ResetCopy()
        {
            m_parent = null;
            m_children = new List<Transform>();
        }

        public Vector3 localPosition
        {
            get { return m_localPosition; }
            set { m_localPosition = value; }
        }

        public Quaternion localRotation
        {
            get { return m_localRotation; }
            set { m_localRotation = value.normalized; }
        }

        public Vector3 localScale
        {
            get { return m_localScale; }
            set { m_localScale = value; }
        }

        public Vector3 localEulerAngles
        {
            get { return m_localRotation.eulerAngles; }
            set { m_localRotation = Quaternion.Euler(value); }
        }

        public Vector3 position
        {
            get { return m_parent != null ? m_parent.localToWorldMatrix.MultiplyPoint3x4(m_localPosition) : m_localPosition; }
            set { m_localPosition = m_parent != null ? m_parent.InverseTransformPoint(value) : value; }
        }

        public Quaternion rotation
        {
            get { return m_parent != null ? m_parent.rotation * m_localRotation : m_localRotation; }
            set { m_localRotation = (m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value).normalized; }
        }

        public Vector3 eulerAngles
        {
            get { return rotation.eulerAngles; }
            set { rotation = Quaternion.Euler(value); }
        }

        public Vector3 lossyScale
        {
            get
            {
                if (m_parent == null) return m_localScale;
                Matrix4x4 m = Matrix4x4.Rotate(Quaternion.Inverse(rotation)) * localToWorldMatrix;
                return new Vector3(m.m00, m.m11, m.m22);
            }
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_localPosition, m_localRotation, m_localScale);
                return m_parent != null ? m_parent.localToWorldMatrix * local : local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            m_localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public void GetLocalPositionAndRotation(out Vector3 localPosition, out Quaternion localRotation)
        {
            localPosition = m_localPosition;
            localRotation = m_localRotation;
        }

        public Vector3 TransformPoint(Vector3 position)
        {
            return localToWorldMatrix.MultiplyPoint3x4(position);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            return worldToLocalMatrix.MultiplyPoint3x4(position);
        }

        public Vector3 InverseTransformDirection(Vector3 direction)
        {
            return Quaternion.Inverse(rotation) * direction;
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            return localToWorldMatrix.MultiplyVector(vector);
        }
    }
}
