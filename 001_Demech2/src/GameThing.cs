using UnityEngine;

namespace Demech2
{
    /// <summary>
    /// A game object in the world: affiliation, flags, names, hit points and radius.
    /// </summary>
    public sealed class GameThing
    {
        /// <summary>
        /// -1 means no static object.
        /// </summary>
        public int m_staticObject = -1;
        public int m_affiliation = -1;   // team affiliation index, -1 = none.
        public int m_flags;
        public string m_name = "";
        public string m_shortName = "";
        public int m_teamsReached;
        public int m_hitPoints;
        /// <summary>
        /// Stored as a long, unlike the int radius of nav points.
        /// </summary>
        public long m_radius;
    }
}
