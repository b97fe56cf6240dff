/*
 * Holds the default effect rules that Host.Effects uses. They pass through the shared tables of
 * the Effects type, and most hooks do nothing or return false, so a subclass overrides only what
 * changes.
 */
using Demech2;

namespace Demech2
{
	public class EffectRules
	{
		public virtual Effects.EffectInfo[] Info
		{
			get
			{
				return Effects.BaseInfo;
			}
		}
		public virtual int TypeCount
		{
			get
			{
				return 32;
			}
		}
		/// <summary>
		/// Reads Effects.Info, while the Info property returns Effects.BaseInfo.
		/// </summary>
		public virtual Effects.EffectInfo LocalInfo(int p_type)
		{
			return Effects.Info[p_type];
		}
		public virtual bool Crowds(Effects.Effect p_other, Effects.EffectInfo p_info, FixVec p_at)
		{
			// Only effect types below 23 can crowd. A neighbour counts when its ApproxLength
			// distance to p_at is under 32768000, which is 500 whole units in 16.16.
			if (p_other.m_type < 23)
			{
				return (p_other.m_position - p_at).ApproxLength < 32768000L;
			}
			return false;
		}
		public virtual void ResetSlot(Effects.Effect p_effect)
		{
		}
		public virtual void Spawned(Effects.Effect p_effect, Effects.EffectInfo p_info, Shape p_hit, ref FixVec p_at)
		{
		}
		public virtual bool FixedRadius(int p_type, out float p_radius)
		{
			p_radius = 0f;
			return false;
		}
		public virtual bool UpdateDamage(Effects.Effect p_effect, Effects.EffectInfo p_info)
		{
			return false;
		}
		public virtual bool UpdateNuke(FixVec p_at, long p_radius)
		{
			return false;
		}
	}
}
