/*
 * Holds one projectile's state: fixed-point position, velocity and steering, its type, age against
 * lifetime, target, shooter, damage and heat, and the scene object it drives.
 */
using UnityEngine;
namespace Demech2
{
	public sealed class Shot
	{
		public FixVec m_position;
		public FixVec m_velocity;
		public FixVec m_steering;
		public int m_type = -1;
		public int m_impact = -1;
		public bool m_runaway;
		public int m_age;
		public int m_lifetime;
		public int m_swayPhase;
		public ISceneObject m_object;
		public object m_look;
		public int m_weapon = -1;
		public int m_target;
		public int m_targetKind;
		public int m_flags;
		public int m_unk0x3c;
		public int m_shooter;
		public int m_damage;
		public int m_heat;
		public bool m_tracked;
		public object m_ext;
	}
}
