/*
 * Holds the default AI hooks that Host.Ai uses. Each virtual method returns a fixed fallback,
 * returns its input, or does nothing, so a subclass can override single behaviours and keep the
 * rest.
 */
namespace Demech2
{
	public class AiRules
	{
		public virtual void InitPersonality(Mech p_mech, int p_stage)
		{
		}
		public virtual void ManeuversInitialized(Mech p_mech)
		{
		}
		public virtual Mech.ManeuverTable ManeuverTableOf(Mech p_mech, Mech.ManeuverTable p_table)
		{
			return p_table;
		}
		/// <summary>
		/// The default approach distance is the constant 15000 for every mech.
		/// </summary>
		public virtual int StupidApproach(Mech p_mech)
		{
			return 15000;
		}
		public virtual bool StupidAvoids(Mech p_mech)
		{
			// The mech avoids only while its target's m_distance is below 4500.
			return p_mech.m_targetInfo.m_distance < 4500;
		}
		public virtual bool ClearsGroupTrigger(Mech p_mech)
		{
			return false;
		}
		public virtual bool RunWeapons(Mech p_mech, int p_heading, out bool p_fired)
		{
			// An out parameter must be assigned, so the default reports that nothing fired.
			p_fired = false;
			return false;
		}
		public virtual bool AimPitchOk(Mech p_mech)
		{
			return true;
		}
		public virtual bool Fire(Mech p_mech, int p_roll, ref bool p_fired)
		{
			return false;
		}
		public virtual string FireKey(Mech p_mech)
		{
			return "arms.fire";
		}
		public virtual bool DecideFire(Mech p_mech, WeaponSlot p_slot, WeaponDef p_def, ref bool p_fire)
		{
			return false;
		}
	}
}
