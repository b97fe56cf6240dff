namespace Demech2 {
/// <summary>
/// An endgame's weapon policy: which launcher types exist and how a type behaves
/// at fire, cycling, locking, and flight.
/// <para>
/// The base instance reads each launcher's behaviour from the value-typed
/// <see cref="WeaponDef"/>. The behaviours a weapon family wants that are not a data
/// value are overrides here.
/// </para>
/// </summary>
public class WeaponRules {
	/// <summary>Every launcher type.</summary>
	public virtual WeaponDef[] Defs { get { return WeaponDef.Table; } }

	/// <summary>The policy's copy of one launcher type's definition.</summary>
	public virtual WeaponDef Local(int p_type) { return WeaponDef.Of(p_type); }

	/// <summary>Whether the players may place this launcher type in a loadout.</summary>
	public virtual bool Selectable(in WeaponDef p_def) { return true; }

	/// <summary>The number of weapon slots in a loadout.</summary>
	public virtual int SlotCount { get { return 10; } }

	/// <summary>The number of weapon groups.</summary>
	public virtual int GroupCount { get { return 3; } }

	/// <summary>How much ammunition this slot starts the round with.</summary>
	public virtual int AmmoOf(MechConfig p_config, WeaponSlot p_slot) {
		// The starting ammunition is the slot's own stored count, unchanged by the configuration;
		// families that scale or cap ammunition override this.
		return p_slot.m_ammo;
	}

	/// <summary>Whether an extra fire key is held.</summary>
	public virtual bool ExtraFireHeld(Mech p_mech) { return false; }

	/// <summary>Whether this weapon re-arms the trigger while the key stays held
	/// rather than asking for a fresh press.</summary>
	public virtual bool KeepsFireTrigger(Mech p_mech) { return false; }

	/// <summary>Whether the given stage's fire keys are held.</summary>
	public virtual bool FireKeys(Mech p_mech, int p_stage) {
		// No stage's keys ever count as held in the base policy, so stage-driven fire only happens
		// in families that override this.
		return false;
	}

	/// <summary>Fires one weapon group.</summary>
	public virtual void FireGroup(Mech p_mech) {
		// The base policy hands group fire straight to the mech's shared routine, with no
		// policy-specific step before or after.
		Mech.FireWeaponGroup(p_mech);
	}

	/// <summary>One slot's per-tick hook.</summary>
	public virtual void SlotTick(Mech p_mech, WeaponSlot p_slot, WeaponDef p_def) {
	}

	/// <summary>Stores a weapon's extra deferred shots. A policy that keeps none
	/// stores none.</summary>
	public virtual void SetCatchUp(WeaponSlot p_slot, int p_ticks) { }

	/// <summary>Takes those deferred shots in.</summary>
	public virtual int TakeCatchUp(WeaponSlot p_slot) { return 0; }

	/// <summary>The launcher's fire: the number of shots spawned.</summary>
	public virtual int SpawnShot(Mech p_mech, WeaponSlot p_slot, WeaponDef p_def, bool p_first) {
		// Counts one shot when the mech's spawn succeeds and none when it fails, so a failed spawn
		// is never reported as fired; overrides that spawn several shots return the count they
		// actually made.
		return p_mech.SpawnShot(p_slot) ? 1 : 0;
	}

	/// <summary>Whether the policy handles the launch itself.</summary>
	public virtual bool LaunchSounds(Mech p_mech, WeaponSlot p_slot, WeaponDef p_def,
			ref bool p_first) { return false; }

	/// <summary>The fire control's jettison, taken up first: whether it answered,
	/// and whether it jettisoned. A false one falls through.</summary>
	public virtual bool Jettison(Mech p_mech, out bool p_jettisoned) {
		// The out value is assigned before returning so callers may read it, but with a false
		// return the caller falls through to its own jettison and the value carries no decision.
		p_jettisoned = false;
		return false;
	}

	/// <summary>The group-arrange bookkeeping around each launch.</summary>
	public virtual void ArrangeGroups(Mech p_mech) { }

	/// <summary>Whether the lock key is held.</summary>
	public virtual bool HoldsLock(Mech p_mech) { return false; }

	/// <summary>Whether a launcher may lock the target outright.</summary>
	public virtual bool InstantLock(Mech p_mech, int p_target) { return false; }

	/// <summary>A shot's launch hook.</summary>
	public virtual void ShotLaunched(Mech p_mech, Shot p_shot, WeaponDef p_def) { }

	/// <summary>Whether the shot launches as a spread.</summary>
	public virtual bool LaunchesSpread(Shot p_shot) {
		// Only shot types 3 and 4 launch as a spread in the base policy; every other type launches
		// singly unless a family overrides this.
		return p_shot.m_type == 3 || p_shot.m_type == 4;
	}

	/// <summary>Anything the launcher does after the fire state.</summary>
	public virtual void AfterFireState(Mech p_mech) { }

	/// <summary>Whether the group cycle is kept.</summary>
	public virtual bool KeepsGroupCycle(Mech p_mech) { return false; }

	/// <summary>Whether a launcher's slot counts as loaded -- it has ammunition left.
	/// </summary>
	public virtual bool Loaded(MechConfig p_config, WeaponSlot p_slot) {
		// Any nonzero count counts as loaded, so a negative ammunition value still reads as loaded
		// here; only exactly zero empties the slot.
		return p_slot.m_ammo != 0;
	}

	/// <summary>Whether this launcher type fires missiles.</summary>
	public virtual bool IsMissile(int p_type) { return false; }

	/// <summary>A recycled shot's clearing.</summary>
	public virtual void ResetShot(Shot p_shot) { }

	/// <summary>The impact height of a shot that lands on nothing.</summary>
	public virtual long ShotGroundStop(long p_ground) { return p_ground; }

	/// <summary>A shot's hit on another mech.</summary>
	public virtual void ShotHitMech(Shot p_shot, Mech p_mech, int p_victim) { }

	/// <summary>A shot's heating of the mech it hit.</summary>
	public virtual void ShotHeatedMech(Shot p_shot, Mech p_mech) { }

	/// <summary>A missile's flight distance.</summary>
	public virtual long MissileDistance(Shot p_shot, FixVec p_d) {
		// The distance is the vector's approximate length, so it may differ slightly from the
		// exact Euclidean length.
		return p_d.ApproxLength;
	}

	/// <summary>The arrival's aim.</summary>
	public virtual FixVec MissileAim(Shot p_shot, FixVec p_dir, long p_distance) {
		// The base aim is the unadjusted direction; the distance is ignored, so there is no lead
		// or correction by range.
		return p_dir;
	}

	/// <summary>A missile's flight steering. Zero moves nothing.</summary>
	public virtual int SteerMissile(Shot p_shot, FixVec p_dir, FixVec p_velocity, int p_dt) {
		// Returning zero leaves the missile's course as it is, so base missiles fly without
		// steering.
		return 0;
	}

	/// <summary>Whether a fusing shot is detonated as a missile.</summary>
	public virtual bool ExplodesAsMissile(Shot p_shot) { return false; }

	/// <summary>Whether firing steps the fire group to the next weapon.</summary>
	public virtual bool FireCyclesGroup { get { return false; } }

	/// <summary>Whether fire-button presses toggle the anti-missile gun.</summary>
	public virtual bool TogglesAms { get { return false; } }
}
}
