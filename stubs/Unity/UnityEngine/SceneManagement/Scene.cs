// Stand-in for Unity: UnityEngine.SceneManagement.Scene, a handle on a loaded scene.
using System;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene : IEquatable<Scene>
    {
        readonly int m_Handle;

        internal Scene(int p_handle, string p_name, int p_buildIndex)
        {
            m_Handle = p_handle;
            name = p_name;
            buildIndex = p_buildIndex;
        }

        public int handle => m_Handle;
        public string name { get; }
        public int buildIndex { get; }

        /// <summary>
        /// Any nonzero handle counts as valid here, even after the scene is unloaded, unlike Unity.
        /// </summary>
        public bool IsValid()
        {
            return m_Handle != 0;
        }

        public static bool operator ==(Scene lhs, Scene rhs) { return lhs.m_Handle == rhs.m_Handle; }
        public static bool operator !=(Scene lhs, Scene rhs) { return lhs.m_Handle != rhs.m_Handle; }

        public bool Equals(Scene other) { return m_Handle == other.m_Handle; }
        public override bool Equals(object other) { return other is Scene s && m_Handle == s.m_Handle; }
        public override int GetHashCode() { return m_Handle; }
    }
}
