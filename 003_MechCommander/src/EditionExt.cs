using System;
using Demech2;
using UnityEngine;

/// <summary>Edition-specific AI tables and predicates.</summary>
public static class EditionAi
{
    /// <summary>True for the Ghost Bears Legacy variant.</summary>
    public static bool GblAi => EditionHost.Variant.IsGhostBearsLegacy;

    /// <summary>AI personalities for titanium mode.</summary>
    public static readonly (int m_index, int m_weight, int m_repeat)[] TitaniumPersonalities =
    {
        (0, 75, 25), (0, 75, 25), (1, 100, 15), (2, 75, 25), (2, 75, 60),
        (0, 75, 100), (0, 80, 85), (0, 75, 25), (0, 75, 35),
    };

    /// <summary>AI personalities per-pilot for Mercs mode: purchase cost and mission-priority flag.</summary>
    public static readonly (int m_price, bool m_priority)[] MercsPersonalities =
    {
        (0, false), (20000, false), (20000, false), (15000, false), (15000, false), (25000, false), (15000, true), (25000, false), (30000, true),
    };

    /// <summary>PARITY(GBL) STUPID maneuver table, using the plain maneuvers.</summary>
    public static readonly Mech.ManeuverTable GblStupidTable = new() { Source = static () => Mech.PlainManeuvers };

    /// <summary>PARITY(GBL) CAUTIOUS maneuver table 1.</summary>
    public static readonly int[][] GblCautiousManeuvers =
    {
        new[] { 0,7,0,0,0,0,0,8,8 }, new[] { 1,6,0,0,0,0,0,1,0 }, new[] { 2,7,0,0,0,0,0,7,1 },
        new[] { 3,1,0,0,0,0,0,0,0 }, new[] { 4,4,0,0,8,5,0,0,0 }, new[] { 5,4,0,0,7,8,0,0,0 },
        new[] { 6,1,6,0,0,0,0,0,0 }, new[] { 7,3,0,0,8,0,0,0,0 }, new[] { 8,5,0,0,0,8,0,0,0 },
        new[] { 9,4,0,0,8,7,0,0,0 }, new[] { 10,3,0,0,7,0,0,0,0 }, new[] { 11,1,0,0,0,0,0,0,0 }, new int[9],
    };

    /// <summary>PARITY(GBL) CAUTIOUS maneuver table 2.</summary>
    public static readonly int[][] GblCautiousManeuvers2 =
    {
        new[] { 0,7,0,0,0,0,0,2,8 }, new[] { 1,6,0,0,0,0,0,1,0 }, new[] { 2,7,0,0,0,0,0,7,1 },
        new[] { 3,1,0,0,0,0,0,0,0 }, new[] { 4,4,0,0,8,5,0,0,0 }, new[] { 5,4,0,0,7,8,0,0,0 },
        new[] { 6,1,6,0,0,0,0,0,0 }, new[] { 7,3,0,0,8,0,0,0,0 }, new[] { 8,5,0,0,0,8,0,0,0 },
        new[] { 9,4,0,0,8,7,0,0,0 }, new[] { 10,3,0,0,7,0,0,0,0 }, new[] { 11,1,0,0,0,0,0,0,0 }, new int[9],
    };

    /// <summary>PARITY(GBL) GROUP maneuver table.</summary>
    public static readonly int[][] GblGroupManeuvers =
    {
        new[] { 0,6,0,1,2,3,4,4,0 }, new[] { 1,5,0,1,2,3,4,0,0 }, new[] { 2,2,7,4,0,0,0,0,0 },
        new[] { 3,1,7,0,0,0,0,0,0 }, new[] { 4,3,5,5,8,0,0,0,0 }, new[] { 5,2,7,8,0,0,0,0,0 },
        new[] { 6,1,6,0,0,0,0,0,0 }, new[] { 7,2,0,1,0,0,0,0,0 }, new[] { 8,5,0,1,2,3,4,0,0 },
        new[] { 9,3,0,8,7,0,0,0,0 }, new[] { 10,3,7,7,4,0,0,0,0 }, new[] { 11,2,3,1,0,0,0,0,0 }, new int[9],
    };

    /// <summary>PARITY(GBL) personalities: maneuver table, cooldown and pass-through flag.</summary>
    public static readonly (Mech.ManeuverTable m_table, int m_cooldown, bool m_passThrough)[] GblPersonalities =
    {
        (new() { Source = static () => Mech.FeatherweightManeuvers, m_followOnly = 7 }, 0, false),
        (new() { m_entries = GblCautiousManeuvers, m_followOnly = 7 }, 25000, false),
        (new() { m_entries = GblGroupManeuvers, m_followOnly = 7 }, 5000, true),
        (new() { m_entries = GblCautiousManeuvers2, m_followOnly = 7 }, 20000, false),
    };
}

/// <summary>PARITY: AI weapon selection, weapon-group tagging, target locking and lead aiming for computer pilots.</summary>
public static class EditionMechAi
{
    /// <summary>Weapon-slot selector: cycles slots, accepting a ready weapon with ammo, the target in a suitable range band, enough heat headroom and a recycle roll, then adds the torso pitch offset; returns true when a weapon was chosen.</summary>
    public static bool ChooseAIWeaponTitanium(this Mech p_mech, out bool p_guided)
    {
        p_guided = false;
        if (p_mech.m_config == null) return false;
        bool chosen = false;
        int weaponType = 0;
        WeaponDef wd = default;
        // Loops at most once per weapon; each miss advances the selection, so a full pass tries
        // every slot in the group once and stops at the first acceptance.
        for (int i = 0; i < p_mech.m_config.m_weaponCount && !chosen; i++)
        {
            chosen = false;
            WeaponSlot weaponSlot = null;
            // With no selected weapon (-1) nothing is tested, and the loop only keeps calling
            // SelectNextWeaponInGroup.
            if (p_mech.m_selectedWeapon != -1)
            {
                weaponSlot = p_mech.m_config.m_weapons[p_mech.m_selectedWeapon];
                weaponType = weaponSlot.m_type;
                wd = WeaponDef.Of(weaponType);
                int targetRangeBand = p_mech.GetTargetRangeBand(wd);
                // Only range bands 1 and 2 qualify; band 0 and band 3 and above are rejected
                // before the heat and ammo checks run.
                if (targetRangeBand > 0 && targetRangeBand < 3) chosen = true;
            }
            if (chosen)
            {
                // Heat is 16.16 fixed point, so the limit is shifted left by 16 before comparing;
                // the sum is done in long so a high heat plus the weapon's heat cannot overflow
                // int.
                chosen = (long)p_mech.m_heat + wd.m_heatFx < (long)p_mech.X().m_aiHeatLimit << 16
                    && p_mech.IsSelectedWeaponReady() == 1
                    && p_mech.m_config.TitaniumHasAmmo(weaponSlot)
                    && SimRandom.RandomIntBelow(wd.m_recycle / 90 + 1) == 0;
            }
            if (!chosen) p_mech.SelectNextWeaponInGroup(true);
        }
        if (chosen)
        {
            // The pitch offset is added on top of the current torso pitch, not assigned, and only
            // for weapon types 0 and 4.
            if (weaponType == 0) p_mech.m_steering["torso.pitch"] += 122880;
            else if (weaponType == 4) p_mech.m_steering["torso.pitch"] += 245760;
            if (wd.m_guided != 0) p_guided = true;
        }
        return chosen;
    }

    /// <summary>Weapon-group rule: tags every usable weapon slot into weapon-group 1 while the target sits in its range band 2 and heat permits, then adds the torso pitch offset; returns true when any slot was tagged (the first tagged guided slot becomes the selected weapon).</summary>
    public static bool ChooseAIWeaponGroup(this Mech p_mech, out bool p_guided)
    {
        p_guided = false;
        if (p_mech.m_config == null) return false;
        bool anyTagged = false;
        long groupHeat = 0L;
        int pitchOffset = 0;
        int guidedSlot = 0;
        // The bound also checks m_weapons.Length so a weapon count larger than the array cannot
        // index past it.
        for (int i = 0; i < p_mech.m_config.m_weaponCount && i < p_mech.m_config.m_weapons.Length; i++)
        {
            WeaponSlot weaponSlot = p_mech.m_config.m_weapons[i];
            int weaponType = (short)weaponSlot.m_type;
            WeaponDef wd = WeaponDef.Of(weaponType);
            // Every slot visited is cleared first, so group 1 holds only the slots tagged on this
            // call.
            weaponSlot.m_group = 0;
            // Pool 9999 counts as unlimited ammo; any other pool index must be below m_poolCount
            // and still have shots left.
            bool hasAmmo = weaponSlot.X().m_pool == 9999
                         || (weaponSlot.X().m_pool < p_mech.m_config.X().m_poolCount
                             && p_mech.m_config.X().m_pools[weaponSlot.X().m_pool].m_shots != 0);
            // The target must be set (not -1) and have bit 4096 clear before any slot is tagged.
            if (p_mech.m_targetInfo.m_target != -1 && (p_mech.m_targetInfo.m_target & 4096) == 0 && p_mech.GetTargetRangeBand(wd) == 2 && hasAmmo && weaponSlot.m_state != -1)
            {
                // For computer pilots, the first slot that would reach the heat limit cancels the
                // whole group: anyTagged is reset and the loop stops, even after earlier slots
                // were tagged.
                if (!p_mech.IsPilot && (long)p_mech.X().m_aiHeatLimit << 16 <= p_mech.m_heat + groupHeat + wd.m_heatFx)
                {
                    anyTagged = false;
                    break;
                }
                anyTagged = true;
                weaponSlot.m_group = 1;
                groupHeat += wd.m_heatFx;
                // The stored value is the slot index plus 1, so that 0 can mean no guided slot;
                // the first guided slot in state 1 wins.
                if (guidedSlot == 0 && wd.m_guided != 0 && weaponSlot.m_state == 1) guidedSlot = i + 1;
                // When several types are tagged, the last tagged type 0 or type 4 slot sets the
                // offset; other types keep the earlier value.
                pitchOffset = weaponType switch { 0 => 122880, 4 => 245760, _ => pitchOffset };
            }
        }
        if (!anyTagged)
        {
            p_mech.SelectNextWeaponInGroup(true);
        }
        else
        {
            p_mech.m_steering["torso.pitch"] += pitchOffset;
            // A tagged guided slot is selected directly; otherwise the whole of group 1 is
            // selected.
            if (guidedSlot == 0) p_mech.SelectWeaponGroup(1);
            else p_mech.m_selectedWeapon = guidedSlot - 1;
        }
        if (anyTagged && guidedSlot != 0) p_guided = true;
        return anyTagged;
    }

    /// <summary>AI weapon lock: rolls the personality's lock chance, then checks for a lock jam; sets the target-lock flag and plays the lock sound when the goal is the local player.</summary>
    public static void TryAILock(this Mech p_mech)
    {
        // m_aiLockChance is a percentage; a value of 0 never locks, and 100 or more always passes
        // this roll.
        if (SimRandom.RandomIntBelow(100) >= p_mech.X().m_aiLockChance) return;
        if (EditionMechWeapons.LockJammed(p_mech)) return;
        p_mech.m_flags |= 128;
        // The sound only plays when the AI goal is the local player's id with bit 512 set.
        if (p_mech.m_aiGoal == (SimMain.g_localPlayerId | 512)) CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(111), 100, 64, 5, 50);
    }

    /// <summary>AI firing with lead aim: computes the lead point, rolls the fire timer, picks a weapon or weapon group when the aim is close enough, sets the fire input and steers the torso; returns true when the fire input is set.</summary>
    public static bool RunAIWeaponsLeading(this Mech p_mech, int p_heading)
    {
        int aimYaw = p_heading;
        int aimPitch = p_mech.m_targetInfo.m_pitch;
        p_mech.ComputeLeadPoint(ref aimYaw, ref aimPitch);
        int yawError = aimYaw - p_mech.TorsoTwist;
        // Pitch is wrapped by 23592960 (one full turn here); C# % keeps the sign of the sum, so
        // the result can be negative.
        int pitchError = (p_mech.TorsoPitch + aimPitch) % 23592960;
        bool result = false;
        bool guided = false;
        int aimJitter = 0;
        // The fire timer is only re-rolled after it expires; the delay is jitter × 22 clock units,
        // so better gunnery (a lower m_gunnery) retries sooner.
        if (p_mech.m_nextFireTime <= Clock.g_currentClock)
        {
            // RandomIntBelow(m_gunnery) draws from 0 up to m_gunnery − 1, so a weapon is picked
            // only when the draw is 0.
            aimJitter = SimRandom.RandomIntBelow(p_mech.m_gunnery);
            p_mech.m_nextFireTime = aimJitter * 22 + Clock.g_currentClock;
            if (yawError < 65536 && yawError > -65536 && pitchError < 655360 && pitchError > -655360)
            {
                // Goals that are pilots are always engaged; other goals pass this check one time
                // in 3.
                if (SimMain.IsPilot(p_mech.m_aiGoal & 255) || SimRandom.RandomIntBelow(3) == 0)
                {
                    if (aimJitter == 0)
                    {
                        // Group mode 0 picks single weapons and sets "arms.fire"; any other mode
                        // picks a weapon group and sets "arms.fire.group".
                        if (((p_mech.X().m_aiGroupMode == 0) ? p_mech.ChooseAIWeaponTitanium(out guided) : p_mech.ChooseAIWeaponGroup(out guided)) && p_mech.CanSeeTarget(true))
                        {
                            p_mech.m_steering[p_mech.X().m_aiGroupMode == 0 ? "arms.fire" : "arms.fire.group"] = 1;
                            result = true;
                        }
                    }
                }
            }
        }
        if (guided & result) p_mech.TryAILock();
        // Goal kind 2 in bits 8–11 is a mech; jitter is cleared while that mech has a nonzero
        // throttle.
        if ((p_mech.m_aiGoal >> 8 & 15) == 2)
        {
            Mech mech = Mech.MechAt(p_mech.m_aiGoal & 255);
            if (mech != null && mech.m_steering["drive.throttle"] != 0) aimJitter = 0;
        }
        // Jitter only offsets the aim on a shot that was actually fired.
        if (!result) aimJitter = 0;
        p_mech.m_steering["torso.yaw"] = p_mech.AimTorsoPan(aimYaw, aimJitter) * 11520;
        // Pitch is rounded down to steps of 3840 before adding twice the jitter, then negated.
        p_mech.m_steering["torso.pitch"] = -Mech.AddClamped(aimPitch / 3840, aimJitter * 2, true) * 3840;
        return result;
    }

    /// <summary>Projectile lead-point solver: intercepts the target mech and returns the relative lead yaw and pitch (left unchanged when not lead-able or the intercept is out of lifetime).</summary>
    public static void ComputeLeadPoint(this Mech p_mech, ref int p_yaw, ref int p_pitch)
    {
        // Human pilots lead their selected target; computer pilots lead their AI goal.
        int key = p_mech.IsPilot ? p_mech.m_targetInfo.m_target : p_mech.m_aiGoal;
        if ((key >> 8 & 15) != 2 || p_mech.m_config == null) return;
        Mech mech = Mech.MechAt(key & 255);
        if (mech == null) return;
        // An out-of-range selection uses a default WeaponDef, whose speed of 0 usually leaves
        // flightTime 0, so no lead is applied.
        WeaponDef def = (p_mech.m_selectedWeapon < 0 || p_mech.m_selectedWeapon >= p_mech.m_config.m_weapons.Length)
                      ? default
                      : WeaponDef.Of(p_mech.m_config.m_weapons[p_mech.m_selectedWeapon].m_type);
        int speed = def.m_speed;
        Vector3Int offsetToTarget = mech.ObjectPosition - p_mech.ObjectPosition;
        Vector3Int v = mech.Velocity;
        if (v.x == 0 && v.y == 0 && v.z == 0) return;
        // This is the dot product of the offset and velocity in 16.16; each term is shifted back
        // after the long multiply to avoid overflow.
        long closing = (offsetToTarget.x * (long)v.x >> 16) + (offsetToTarget.z * (long)v.z >> 16) + (offsetToTarget.y * (long)v.y >> 16);
        int targetSpeed = (int)Fixed.Sqrt(v.x * (long)v.x + v.y * (long)v.y + v.z * (long)v.z) >> 16;
        // The sign of the target's speed follows whether the target is moving away from or toward
        // the shooter.
        if (closing < 0L) targetSpeed = -targetSpeed;
        // When the speeds match, flightTime is fixed at 2; when speed − targetSpeed is 0, it is 0,
        // which returns below.
        int flightTime = Math.Abs(targetSpeed) == speed ? 2 : speed - targetSpeed != 0 ? p_mech.m_targetInfo.m_range / (speed - targetSpeed) : 0;
        // Lead is skipped if the intercept is beyond the projectile's lifetime or within one
        // frame.
        if (flightTime == 0 || flightTime > def.m_lifetime || flightTime <= Clock.g_deltaTime) return;
        int bearing = 0;
        int unusedA = 0;
        int unusedB = 0;
        int pitch = default;
        Targeting.GetBearingAndRange(new Vector3Int((int)(mech.ObjectPosition.x + (v.x * (long)flightTime >> 16)), (int)(mech.ObjectPosition.y + (v.y * (long)flightTime >> 16)), (int)(mech.ObjectPosition.z + (v.z * (long)flightTime >> 16))) - p_mech.ObjectPosition, out bearing, out unusedA, out unusedB, out pitch);
        int relativeBearing = bearing - p_mech.m_heading;
        // Wraps the bearing into ±half a turn (11796480) so the yaw error takes the short way
        // round.
        if (relativeBearing > 11796480) relativeBearing -= 23592960;
        else if (relativeBearing < -11796480) relativeBearing += 23592960;
        p_yaw = relativeBearing;
        p_pitch = pitch;
    }
}
