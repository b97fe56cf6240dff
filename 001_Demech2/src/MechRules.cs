/*
 * Holds the default mech rules that Host.Mechs uses. Config reloads go through Host.World. The
 * other hooks return constants, pass their input through, or do nothing, so a subclass can change
 * single rules.
 */
using Demech2;
using static Demech2.Fixed;
using static Demech2.SimMain;
namespace Demech2
{
	public class MechRules
	{
		public virtual MechConfig ReloadConfig(Mech p_mech, MechConfig p_old)
		{
			// Asks the world host for a config built from the player, whether the mech is local,
			// the player's side from PlayerSide, and the world temperature.
			return Host.World.LoadMechConfig(p_mech.m_player, p_mech.IsLocal, PlayerSide(p_mech.m_player.m_index), Host.World.Temperature);
		}
		public virtual void Reloaded(Mech p_mech)
		{
		}
		public virtual bool DestroyCriticalSlot(Mech p_mech, int p_attacker, int p_section, int p_slot, bool p_recursing)
		{
			return false;
		}
		public virtual bool CriticalWeaponPart(int p_kind, out int p_part)
		{
			p_part = 0;
			return false;
		}
		public virtual int BinWeaponSlots
		{
			get
			{
				return 10;
			}
		}
		public virtual void SensorsHit(Mech p_mech)
		{
		}
		public virtual bool DestroyMech(Mech p_mech, int p_killer)
		{
			return false;
		}
		public virtual void Killing(Mech p_mech, int p_killer, int p_side, bool p_isMech)
		{
		}
		public virtual int OverheatKillTicks
		{
			get
			{
				return 4525;
			}
		}
		public virtual bool HeatWarningRearms(int p_heat)
		{
			return true;
		}
		public virtual bool FreeTorsoTwist(Mech p_mech)
		{
			return false;
		}
		public virtual bool ShutdownStopsJets
		{
			get
			{
				return false;
			}
		}
		public virtual int LiftDrag
		{
			get
			{
				return 3620;
			}
		}
		public virtual void Airborne(Mech p_mech)
		{
		}
		public virtual void Grounded(Mech p_mech, bool p_resim)
		{
		}
		public virtual int PinnedHeight(Mech p_mech, int p_y)
		{
			// Returns p_y unchanged, so no height pinning happens by default.
			return p_y;
		}
		public virtual int MascHeat(int p_heat)
		{
			// The arithmetic shift gives a quarter of the heat rounded down: 10 gives 2, and -10
			// gives -3.
			return p_heat >> 2;
		}
		public virtual void ShutDownTick(Mech p_mech)
		{
		}
		public virtual PlayerTargetInfo Route(Mech p_mech)
		{
			return p_mech.m_targetInfo;
		}
		public virtual void RouteNavTargeted(Mech p_mech, int p_index)
		{
		}
		public virtual void RouteNavPlaced(Mech p_mech)
		{
		}
		public virtual bool AutopilotDrops(Mech p_mech, int p_kind)
		{
			// Every autopilot kind drops except 256.
			return p_kind != 256;
		}
	}
}
