/*
 * Fires mech weapons, keeps their ammunition counts and runs the anti-missile (AMS) logic. Group
 * and all-weapon fire go through StartVolley. SpawnShotTitanium spends one shot from the weapon's
 * pool through DrawFromPool or DrawFromPoolMercs, chosen by EditionWeapons.Mercs, jams the pool's
 * weapons when it runs dry and passes the shot to LaunchShotTitanium. AmsUpdate and AmsUpdateGbl
 * switch an AMS slot to Waiting when an enemy missile approaches. The AMS spawn methods spend ammo
 * and then run an intercept pass, where RollAmsDistance fixes, once per missile, the distance at
 * which that missile gets flagged. Lock jamming, family-based weapon grouping and a cached Inner
 * Sphere check complete it.
 */
using System;
using Demech2;
using UnityEngine;

// Weapon firing, ammunition pool and AMS helpers for mechs.
public static class EditionMechWeapons
{
    // Fire the weapons in the currently selected group and then restore the
    // selection; used to salvo a whole group without changing which one is
    // highlighted.
    public static void FireOwnWeaponGroup(this Mech p_mech)
    {
        // A negative m_selectedWeapon means nothing is selected, and the loop below indexes
        // m_weapons with it.
        if (p_mech.m_config == null || p_mech.m_selectedWeapon < 0)
        {
            return;
        }

        // The loop moves the selection through the group, so it is saved here and put back at the
        // end; the highlighted weapon therefore ends up unchanged.
        int selected = p_mech.m_selectedWeapon;
        p_mech.SelectNextWeaponInGroup(false);
        // start is the weapon after the selected one. The loop fires from there and stops once
        // SelectNextWeaponInGroup comes back round to it, so each member is visited once as long
        // as the selection cycles within the group.
        int start = p_mech.m_selectedWeapon;

        do
        {
            WeaponSlot slot = p_mech.m_config.m_weapons[p_mech.m_selectedWeapon];
            // Only Ready weapons fire; weapons in any other state are stepped over and keep their
            // state.
            if (slot.m_state == (int)WeaponState.Ready)
            {
                p_mech.StartVolley(slot, WeaponDef.Of(slot.m_type));
            }
            p_mech.SelectNextWeaponInGroup(false);
        } while (p_mech.m_selectedWeapon != start);

        p_mech.m_selectedWeapon = selected;
    }

    // Fire every live weapon regardless of group selection.
    public static void FireAllWeapons(this Mech p_mech)
    {
        if (p_mech.m_config == null)
        {
            return;
        }

        // The loop is bounded by both the configured count and the array length, so a count larger
        // than the array cannot index past it.
        for (int i = 0; i < p_mech.m_config.m_weaponCount && i < p_mech.m_config.m_weapons.Length; i++)
        {
            WeaponSlot slot = p_mech.m_config.m_weapons[i];
            if (slot.m_state == (int)WeaponState.Ready)
            {
                p_mech.StartVolley(slot, WeaponDef.Of(slot.m_type));
            }
        }
    }

    /// <summary>
    /// Flips each AMS slot between AmsPoint and Ready and leaves slots in other states alone. Under
    /// Mercs rules a slot counts as AMS only when its type is 0x1d; otherwise EditionWeapons.IsAms
    /// decides.
    /// </summary>
    public static void ToggleAms(Mech mech)
    {
        if (mech?.m_config == null)
        {
            return;
        }

        // stateH holds the direction of the last toggle: 1 for AmsPoint to Ready, 2 for Ready to
        // AmsPoint, and -1 if nothing changed. It becomes the cockpit sound's second argument, so
        // with several AMS slots in mixed states the last one in array order decides.
        int stateH = -1;
        foreach (WeaponSlot slot in mech.m_config.m_weapons)
        {
            if (slot.m_type >= 0 && (EditionWeapons.Mercs ? slot.m_type == 0x1d : EditionWeapons.IsAms(slot.m_type)) &&
                slot.m_state == (int)WeaponState.AmsPoint)
            {
                slot.m_state = (int)WeaponState.Ready;
                stateH = 1;
                // continue stops a slot that was just set to Ready from matching the second test
                // and being switched straight back.
                continue;
            }
            if (slot.m_type >= 0 && (EditionWeapons.Mercs ? slot.m_type == 0x1d : EditionWeapons.IsAms(slot.m_type)) &&
                slot.m_state == (int)WeaponState.Ready)
            {
                slot.m_state = (int)WeaponState.AmsPoint;
                stateH = 2;
            }
        }

        if (stateH != -1 && mech.IsLocal)
        {
            MissionSpeech.PlayCockpitSound(10, stateH);
        }
    }

    // Discard all ammunition in the selected weapon's pool and lock out the
    // weapons that feed from it.
    public static bool JettisonPool(this Mech p_mech)
    {
        // The pool index lives on the slot's extension. An index outside 0 to m_poolCount-1 leaves
        // pool null, and the method then returns false.
        var selectedWeapon = p_mech.m_config.m_weapons[p_mech.m_selectedWeapon];
        AmmoPool pool = selectedWeapon.X().m_pool >= 0 &&
                        selectedWeapon.X().m_pool < p_mech.m_config.X().m_poolCount
            ? p_mech.m_config.X().m_pools[selectedWeapon.X().m_pool]
            : null;
        // Weapons with a volley below 1 are refused, and so are pools with fewer than 1 shot. That
        // second case includes a count of -1, which SpawnShotTitanium never draws from.
        if (pool == null || WeaponDef.Of(selectedWeapon.m_type).m_volley < 1 || pool.m_shots < 1)
        {
            return false;
        }

        if (p_mech.IsLocal)
        {
            CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(179), 100, 0x40, 5, 80);
        }
        if (p_mech.IsLocal)
        {
            CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(179), 100, 0x40, 5, 0x32);
        }
        if (p_mech.IsLocal)
        {
            MissionSpeech.PlayCockpitSound(0x22, -1);
        }

        // Every slot whose m_slotId divided by 100 equals the pool's class is jammed, not just the
        // selected one. For example, slot ids 300 to 399 match class 3.
        foreach (WeaponSlot slot in p_mech.m_config.m_weapons)
        {
            if (slot.m_slotId / 100 == pool.m_class)
            {
                slot.m_state = (int)WeaponState.Jammed;
            }
        }
        // Only the bins named in the first m_itemCount entries of m_items are emptied, and the
        // pool total is then zeroed to match.
        for (int i = 0; i < pool.m_itemCount; i++)
        {
            p_mech.m_config.m_ammoBins[pool.m_items[i]].m_shots = 0;
        }
        pool.m_shots = 0;

        return true;
    }

    // Draw ammunition from a pool and advance to its next bin once the
    // current one is empty.
    public static bool DrawFromPool(this Mech p_mech, AmmoPool p_pool, int p_count)
    {
        // Current() is re-read after m_current changes below. An out-of-range index yields null,
        // and then only the pool total is charged.
        AmmoBin Current() => p_pool.m_current < 0 ||
                             p_pool.m_current >= p_mech.m_config.m_ammoBins.Length
            ? null
            : p_mech.m_config.m_ammoBins[p_pool.m_current];

        // The pool total is charged first, so it falls even when no bin can be charged.
        p_pool.m_shots -= p_count;

        AmmoBin bin = Current();
        // Once the pool runs out, the current bin is emptied too so that the two counts agree.
        if (p_pool.m_shots < 1)
        {
            p_pool.m_shots = 0;
            if (bin != null)
            {
                bin.m_shots = 0;
            }
        }

        // The bin is tested before it is charged, so the draw that takes a bin to 0 is charged to
        // it and only the next draw moves on. Example with bins of 1 and 2 shots, a pool of 3 and
        // one shot per call: draw one leaves A at 0; draw two finds A empty and leaves B at 1;
        // draw three empties the pool and B and returns false.
        if (bin != null && bin.m_shots < 1)
        {
            bin.m_shots = 0;
            p_pool.m_itemIndex++;
            // Past the last listed bin, the index steps back and m_current stays on the last bin.
            if (p_pool.m_itemIndex == p_pool.m_itemCount)
            {
                p_pool.m_itemIndex--;
            }
            else
            {
                p_pool.m_current = p_pool.m_items[p_pool.m_itemIndex];

                bin = Current();
                if (bin != null)
                {
                    // Bin counts are shorts, so the difference is cast back, and a bin can go
                    // below 0 when p_count exceeds what it holds.
                    bin.m_shots = (short)(bin.m_shots - p_count);
                }
            }
        }
        else if (bin != null)
        {
            bin.m_shots = (short)(bin.m_shots - p_count);
        }

        // True while at least one shot is left; on false, SpawnShotTitanium jams the pool's
        // weapons.
        return p_pool.m_shots >= 1;
    }

    // Fire one shot: draw its ammunition from the pool, locking out the pool's
    // weapons when it runs dry, then launch the shot if the weapon has one.
    public static int SpawnShotTitanium(this Mech p_mech, WeaponSlot p_slot, WeaponDef p_def)
    {
        // Without a firing object, nothing is counted or drawn and 0 is returned.
        if (p_mech.m_firingObj == null)
        {
            return 0;
        }

        AmmoPool pool = p_slot.X().m_pool >= 0 &&
                        p_slot.X().m_pool < p_mech.m_config.X().m_poolCount
            ? p_mech.m_config.X().m_pools[p_slot.X().m_pool]
            : null;
        // With unlimited ammo, an empty pool does not block the shot. The draw below is skipped
        // only for the pilot's mech, so other mechs still spend ammo.
        bool unlimited = SimMain.g_difficulty.m_unlimitedAmmo;

        // An empty pool stops firing before the shot is counted. A weapon without a pool fires and
        // is never charged.
        if (pool != null && pool.m_shots == 0 && !unlimited)
        {
            return 0;
        }

        // result stays 1 while the weapon can keep firing and becomes 0 when this shot empties the
        // pool. The shot still launches either way.
        int result = 1;
        var player = SimMain.PlayerOf(SimMain.g_localPlayerId);
        // The shot is counted by whether the mech is local and whether it shares the local
        // player's team; with no local player it counts as not on that team.
        Host.World.CountShotFired(p_mech.IsLocal, player != null && p_mech.m_player.m_team == player.m_team);

        // A pool count of -1 is never drawn from.
        if (pool != null && pool.m_shots != -1 &&
            (!unlimited || !p_mech.IsPilot))
        {
            // The Mercs draw runs unclamped, so the pool can go below 0, and DrawFromPoolMercs
            // then still reports shots left.
            if ((EditionWeapons.Mercs && !p_mech.DrawFromPoolMercs(pool, p_count: 1, p_clamp: false)) ||
                (!EditionWeapons.Mercs && !p_mech.DrawFromPool(pool, 1)))
            {
                // Running dry jams every weapon of the pool's class, using the same slotId/100
                // rule as JettisonPool.
                foreach (WeaponSlot slot in p_mech.m_config.m_weapons)
                {
                    if (slot.m_slotId / 100 == pool.m_class)
                    {
                        slot.m_state = (int)WeaponState.Jammed;
                    }
                }
                result = 0;
            }
        }

        // A definition that launches no shot ends here, after its ammo has been spent.
        if (p_def.m_launchesShot == 0)
        {
            return result;
        }

        LaunchShotTitanium(p_mech, p_slot, p_def);

        return result;
    }

    // Pool draw for the Mercs rules: moves on to the next bin only once the
    // current one is empty.
    public static bool DrawFromPoolMercs(this Mech p_mech, AmmoPool p_pool, int p_count, bool p_clamp)
    {
        // Charges the pool by p_count but the current bin by at most one, and the bin only if it
        // isn't already empty.
        p_pool.m_shots -= p_count;
        if (p_clamp && p_pool.m_shots < 0)
        {
            p_pool.m_shots = 0;
        }

        AmmoBin bin = p_pool.m_current < 0 || p_pool.m_current >= p_mech.m_config.m_ammoBins.Length
            ? null
            : p_mech.m_config.m_ammoBins[p_pool.m_current];

        // An empty bin is not charged; instead the draw moves on to the next index in m_ammoBins
        // (m_current + 1) rather than the next entry of m_items. At the last item the index steps
        // back and m_current stays put.
        if (bin != null && bin.m_shots == 0)
        {
            p_pool.m_itemIndex++;
            if (p_pool.m_itemIndex == p_pool.m_itemCount)
            {
                p_pool.m_itemIndex--;
            }
            else
            {
                p_pool.m_current++;
            }
        }
        else if (bin != null)
        {
            bin.m_shots = (short)(bin.m_shots - 1);
        }

        // Returns false only when the total lands exactly on 0. With p_clamp false, a total that
        // went below 0 reads as true.
        return p_pool.m_shots != 0;
    }

    // AMS fire for weapons that keep their own ammunition count.
    public static int AmsSpawnGbl(this Mech p_mech, WeaponSlot p_slot, WeaponDef p_def)
    {
        // This variant keeps ammunition on the slot itself (m_ammo, m_bin, m_binIndex, m_binCount)
        // rather than in a pool, and a count of 0 stops it at once.
        if (p_mech.m_firingObj == null || p_slot.m_ammo == 0)
        {
            return 0;
        }

        // 2 is returned when no ammo is spent, that is for a count of -1 or for the pilot's mech
        // with unlimited ammo.
        int result = 2;
        var player = SimMain.PlayerOf(SimMain.g_localPlayerId);
        Host.World.CountShotFired(p_mech.IsLocal, player != null && p_mech.m_player.m_team == player.m_team);

        if (p_slot.m_ammo != -1 && (!SimMain.g_difficulty.m_unlimitedAmmo || !p_mech.IsPilot))
        {
            // result is RandomIntBelow(5) plus one, capped at m_volley when it would exceed it.
            // For example, a value of 4 with m_volley 2 spends 2.
            result = SimRandom.RandomIntBelow(5) + 1;
            if (p_slot.m_volley - result < 0)
            {
                result = p_slot.m_volley;
            }
            p_slot.m_ammo -= result;
            if (p_slot.m_ammo < 0)
            {
                p_slot.m_ammo = 0;
            }

            AmmoBin bin = p_slot.m_bin >= 0 && p_slot.m_bin < p_mech.m_config.m_ammoBins.Length
                ? p_mech.m_config.m_ammoBins[p_slot.m_bin]
                : null;
            // The bin is charged one round per burst whatever result is. A missing or empty bin
            // moves the slot to the next bin index instead, and it stays on the last one at
            // m_binCount.
            if (bin == null || bin.m_shots == 0)
            {
                p_slot.m_binIndex++;
                if (p_slot.m_binCount == p_slot.m_binIndex)
                {
                    p_slot.m_binIndex--;
                }
                else
                {
                    p_slot.m_bin++;
                }
            }
            else
            {
                bin.m_shots--;
            }

            // Spending the last round jams the slot and returns 0, but the intercept pass below
            // still runs for this burst.
            if (p_slot.m_ammo == 0)
            {
                p_slot.m_state = (int)WeaponState.Jammed;
                MissionSpeech.PlayCockpitSound(10, 0);
                result = 0;
            }
        }

        // Every call that gets past the first check ends in the intercept pass.
        AmsInterceptGbl(p_mech);

        return result;
    }

    /// <summary>
    /// Pool-based AMS fire. It has the same burst size and return values as AmsSpawnGbl, but the
    /// rounds come from the slot's pool and the pass is AmsIntercept. The Mercs draw clamps here,
    /// so the pool stops at 0 and the test below catches it.
    /// </summary>
    public static int AmsSpawn(this Mech p_mech, WeaponSlot p_slot, WeaponDef p_def)
    {
        if (p_mech.m_firingObj == null)
        {
            return 0;
        }

        AmmoPool pool = p_slot.X().m_pool >= 0 &&
                        p_slot.X().m_pool < p_mech.m_config.X().m_poolCount
            ? p_mech.m_config.X().m_pools[p_slot.X().m_pool]
            : null;
        if (pool == null || pool.m_shots == 0)
        {
            return 0;
        }

        int result = 2;
        var player = SimMain.PlayerOf(SimMain.g_localPlayerId);
        Host.World.CountShotFired(p_mech.IsLocal, player != null && p_mech.m_player.m_team == player.m_team);

        if (pool.m_shots != -1 && (!SimMain.g_difficulty.m_unlimitedAmmo || !p_mech.IsPilot))
        {
            result = SimRandom.RandomIntBelow(5) + 1;
            if (p_slot.m_volley - result < 0)
            {
                result = p_slot.m_volley;
            }
            if (EditionWeapons.Mercs)
            {
                p_mech.DrawFromPoolMercs(pool, result, p_clamp: true);
            }
            else
            {
                p_mech.DrawFromPool(pool, result);
            }
            // An empty pool jams only this slot, whereas SpawnShotTitanium jams the whole class.
            if (pool.m_shots == 0)
            {
                p_slot.m_state = (int)WeaponState.Jammed;
                result = 0;
                MissionSpeech.PlayCockpitSound(10, 0);
            }
        }

        AmsIntercept(p_mech);

        return result;
    }

    /// <summary>
    /// The lock stays jammed while the current clock is before m_lockJamUntil on the mech's
    /// extension.
    /// </summary>
    public static bool LockJammed(this Mech p_mech) => Clock.g_currentClock < p_mech.X().m_lockJamUntil;

    /// <summary>
    /// Extends the jam to p_ticks from now but never shortens it: with a deadline of 500 at clock
    /// 450, 20 ticks gives 470, so 500 is kept. Bits 0x80C0 of m_flags are cleared on every call,
    /// even when the deadline doesn't move.
    /// </summary>
    public static void JamLock(this Mech p_mech, int p_ticks)
    {
        p_mech.X().m_lockJamUntil = Math.Max(p_mech.X().m_lockJamUntil, Clock.g_currentClock + p_ticks);
        p_mech.m_flags &= ~0x80C0;
    }

    // Put each weapon family into a group of its own, but only while every
    // weapon is still in group 0.
    public static void GroupWeaponsByFamily(this Mech p_mech)
    {
        if (!p_mech.IsLocal || !EditionHost.Variant.AutoWeaponGroups || p_mech.m_config == null)
        {
            return;
        }

        WeaponSlot[] weapons = p_mech.m_config.m_weapons;

        // A negative m_type marks an empty slot, and found stays false when every slot is empty.
        // Any fitted weapon outside group 0 means grouping already exists, and nothing changes.
        bool found = false;
        foreach (WeaponSlot w in weapons)
        {
            if (w.m_type < 0)
            {
                continue;
            }
            if (w.m_group != 0)
            {
                return;
            }
            found = true;
        }
        if (!found)
        {
            return;
        }

        // present marks which family values, 0 to 6, occur on the mech.
        bool[] present = new bool[(int)WeaponFamilyCount];
        foreach (WeaponSlot w in weapons)
        {
            if (w.m_type >= 0)
            {
                present[WeaponFamily(WeaponDef.Of(w.m_type).m_name)] = true;
            }
        }

        // Present families get consecutive group numbers in family order, skipping absent ones.
        // With only lasers (2) and SRMs (4), lasers go to group 0 and SRMs to group 1. Absent
        // families map to 0, but no weapon reads those entries.
        int[] remap = new int[(int)WeaponFamilyCount];
        int next = 0;
        for (int fam = 0; fam < remap.Length; fam++)
        {
            remap[fam] = present[fam] ? next++ : 0;
        }

        foreach (WeaponSlot w in weapons)
        {
            if (w.m_type >= 0)
            {
                w.m_group = remap[WeaponFamily(WeaponDef.Of(w.m_type).m_name)];
            }
        }
    }

    /// <summary>
    /// Sizes the arrays indexed by family, so it must stay above the largest value WeaponFamily
    /// returns, 6.
    /// </summary>
    public const int WeaponFamilyCount = 7;

    /// <summary>
    /// Sorts a weapon by substrings of its upper-cased name, and the first match wins, so order
    /// matters: a name containing both SRM and AC gets 4. A null or unmatched name gets 6.
    /// </summary>
    public static int WeaponFamily(string p_name)
    {
        string name = (p_name ?? "").ToUpperInvariant();
        if (name.Contains("LAS"))
        {
            return 2;
        }
        if (name.Contains("PPC"))
        {
            return 5;
        }
        if (name.Contains("LRM") || name.Contains("TORPEDO"))
        {
            return 3;
        }
        if (name.Contains("SRM"))
        {
            return 4;
        }
        if (name.Contains("MGUN"))
        {
            return 1;
        }
        if (name.Contains("AC") || name.Contains("GAUSS"))
        {
            return 0;
        }
        return 6;
    }

    // The titanium launch: one shot of the weapon's shot type straight down
    // the aim line, for every launched weapon (missiles, tracers).
    public static void LaunchShotTitanium(this Mech p_mech, WeaponSlot p_slot, WeaponDef p_def)
    {
        // A negative index means no free shot entry. The shot is then dropped silently, after
        // SpawnShotTitanium has already spent its ammo.
        int index = Shots.FindFree(p_def.m_shotType, WeaponDef.Local(p_slot.m_type).m_shotType);
        if (index < 0)
        {
            return;
        }
        Shot shot = Shots.g_shots[index];

        if (!p_mech.IsPilot)
        {
            p_mech.UpdateAimDistance();
        }

        shot.X().m_defFlags = p_def.Flags();
        // Age starts at the slot's m_time and lifetime is cut by the same amount, so age plus
        // lifetime still equals the definition's m_lifetime.
        shot.m_age = p_slot.m_time;
        shot.m_lifetime = p_def.m_lifetime - p_slot.m_time;
        shot.m_impact = p_def.m_impact;
        shot.m_damage = p_def.m_damageFx;
        shot.m_heat = p_def.m_shotHeatFx;
        shot.m_flags = 1;
        shot.m_unk0x3c = 0;
        shot.m_target = p_slot.m_target;
        shot.m_targetKind = p_slot.m_targetKind;
        shot.m_shooter = p_mech.m_player.m_index;
        shot.m_weapon = p_slot.m_type;

        WeaponDef localDef = WeaponDef.Local(p_slot.m_type);
        // When bit 0x20 is set in the local definition's flags, the eight animation slots from
        // AnimSlot() on are reset to frame 0 and mode 1.
        if ((localDef.Flags() & 0x20) != 0)
        {
            for (int i = 0; i < 8; i++)
            {
                Host.Fx.SetAnimFrame(localDef.AnimSlot() + i, 0);
                Host.Fx.SetAnimMode(localDef.AnimSlot() + i, 1);
            }
        }

        // Velocity is the normalised aim direction scaled per axis by m_speed. Steering is only a
        // vertical pull: m_gravity times Debris.g_gravity, negated on Y.
        var aimDirection = p_mech.GetMechAimDirection().NormalizeGuarded();
        shot.m_velocity = new FixVec(aimDirection.X * p_def.m_speed, aimDirection.Y * p_def.m_speed,
            aimDirection.Z * p_def.m_speed);
        shot.m_steering = new FixVec(0, (long)-(p_def.m_gravity * Debris.g_gravity), 0);

        bool launched = Shots.IsMissile(shot.m_type);
        // Placement uses the shot's launch radius, whether it is a missile, and bit 64 of the
        // definition's flags.
        shot.m_position = p_mech.PlaceLaunchedShot(shot.m_object, Host.Fx.ShotLaunchRadius(shot),
            aimDirection, launched, (p_def.Flags() & 64) != 0);

        if (EditionWeapons.NativeMercs)
        {
            if (shot.m_type == 5)
            {
                Host.Fx.SpawnTracer(shot.m_position.ToFloat(), shot.m_velocity.ToFloat());
            }

            // Under NativeMercs, the shot also copies the mech's first-shot-of-volley flag.
            shot.X().m_volleyLight = p_mech.X().m_firstShotOfVolley;
        }

        shot.m_object.Show(true);

        // For the local mech, g_lastLocalMissile holds the index of the last launched missile, and
        // any non-missile shot resets it to -1.
        if (p_mech.IsLocal)
        {
            Shots.g_lastLocalMissile = launched ? index : -1;
        }
    }

    // Start the AMS when an enemy missile closes in on the mech; this variant
    // skips empty shot entries.
    public static void AmsUpdateGbl(this Mech p_mech, WeaponSlot p_slot, WeaponDef p_def)
    {
        // Only a Ready slot is armed, and a null first entry in g_shots is taken to mean there are
        // no shots at all.
        if (p_slot.m_state != (int)WeaponState.Ready || Shots.g_shots[0] == null)
        {
            return;
        }
        int team = SimMain.PlayerSide(p_mech.m_player.m_index);

        foreach (Shot s in Shots.g_shots)
        {
            // Only enemy missiles count: active (m_flags non-zero), with an object, and fired from
            // outside this mech's side.
            if (s != null && s.m_flags != 0 && s.m_object != null && Shots.IsMissile(s.m_type) &&
                !SimMain.SameSide(p_mech.m_player.m_index, s.m_shooter, team))
            {
                // d points from the missile to the mech, so a positive dot product with the
                // missile's velocity means it is closing. A receding missile inside range does not
                // arm the AMS.
                FixVec d = FixVec.FromUnits(p_mech.ObjectPosition) - s.m_position;
                if (d.ApproxLength < 3276865536L && FixVec.Dot(s.m_velocity, d) > 0)
                {
                    // The loop doesn't stop at the first threat; each closing missile repeats the
                    // reset and calls DodgeShot again.
                    p_slot.m_state = (int)WeaponState.Waiting;
                    p_slot.m_volley = p_def.m_volley;
                    p_slot.m_time = 0;
                    p_slot.m_target = p_slot.m_targetKind = 0;
                    p_mech.DodgeShot(p_slot);
                }
            }
        }
    }

    /// <summary>
    /// Each enemy missile inside range gets its distance rolled once. Bit 0x8000 of its m_flags is
    /// set when the current length is at or below that distance shifted left 16 bits. There is no
    /// closing test here, because RollAmsDistance makes it.
    /// </summary>
    public static void AmsInterceptGbl(this Mech p_mech)
    {
        int team = SimMain.PlayerSide(p_mech.m_player.m_index);

        foreach (Shot s in Shots.g_shots)
        {
            if (s != null && s.m_flags != 0 && s.m_object != null && Shots.IsMissile(s.m_type) &&
                !SimMain.SameSide(p_mech.m_player.m_index, s.m_shooter, team))
            {
                FixVec d = FixVec.FromUnits(p_mech.ObjectPosition) - s.m_position;
                long len = d.ApproxLength;
                if (len < 3276865536L)
                {
                    RollAmsDistance(s, d, len);
                    if (s.X().m_amsDistance > 0 && len <= ((long)s.X().m_amsDistance << 16))
                    {
                        s.m_flags |= 32768;
                    }
                }
            }
        }
    }
    /// <summary>
    /// Same as AmsUpdateGbl except for the range test. Mercs uses ApproxLength and rejects from
    /// 3276865536 up; the others use exact Length and reject above 3276800000. Those are 50001 and
    /// 50000 shifted left 16 bits, so Mercs also accepts lengths between them.
    /// </summary>
    public static void AmsUpdate(this Mech p_mech, WeaponSlot p_slot, WeaponDef p_def)
    {
        if (p_slot.m_state != (int)WeaponState.Ready || Shots.g_shots[0] == null)
        {
            return;
        }
        int team = SimMain.PlayerSide(p_mech.m_player.m_index);

        foreach (Shot s in Shots.g_shots)
        {
            if (s.m_flags != 0 && s.m_object != null && Shots.IsMissile(s.m_type) &&
                !SimMain.SameSide(p_mech.m_player.m_index, s.m_shooter, team))
            {
                FixVec d = FixVec.FromUnits(p_mech.ObjectPosition) - s.m_position;
                long within = EditionWeapons.Mercs ? d.ApproxLength : d.Length;
                if (!(EditionWeapons.Mercs ? within >= 3276865536L : within > 3276800000L) &&
                    FixVec.Dot(s.m_velocity, d) > 0)
                {
                    p_slot.m_state = (int)WeaponState.Waiting;
                    p_slot.m_volley = p_def.m_volley;
                    p_slot.m_time = 0;
                    p_slot.m_target = p_slot.m_targetKind = 0;
                    p_mech.DodgeShot(p_slot);
                }
            }
        }
    }

    /// <summary>
    /// Same flagging as AmsInterceptGbl, with the range test switched by EditionWeapons.Mercs as in
    /// AmsUpdate.
    /// </summary>
    public static void AmsIntercept(this Mech p_mech)
    {
        int team = SimMain.PlayerSide(p_mech.m_player.m_index);

        foreach (Shot s in Shots.g_shots)
        {
            if (s.m_flags != 0 && s.m_object != null && Shots.IsMissile(s.m_type) &&
                !SimMain.SameSide(p_mech.m_player.m_index, s.m_shooter, team))
            {
                FixVec d = FixVec.FromUnits(p_mech.ObjectPosition) - s.m_position;
                long len = EditionWeapons.Mercs ? d.ApproxLength : d.Length;
                if (!(EditionWeapons.Mercs ? len >= 3276865536L : len > 3276800000L))
                {
                    RollAmsDistance(s, d, len);
                    if (s.X().m_amsDistance > 0 && len <= ((long)s.X().m_amsDistance << 16))
                    {
                        s.m_flags |= 32768;
                    }
                }
            }
        }
    }

    // One-shot AMS engagement roll for a threatening missile, shared by the
    // AMS intercept paths: a random detonation distance for about three
    // quarters of the shots, and none at all for the rest.
    public static void RollAmsDistance(Shot p_shot, FixVec p_d, long p_distance)
    {
        // A value of 0 or more means the roll is done, so each missile is rolled at most once. A
        // value left negative is tried again on a later pass.
        if (p_shot.X().m_amsDistance >= 0)
        {
            return;
        }
        // Distances carry a 16-bit shift: 163840000 is 2500 << 16 and 6553600 is 100 << 16. A
        // missile already within 2500 gets 0, which callers never flag.
        long minimal = p_distance - 163840000L;
        if (minimal <= 0)
        {
            p_shot.X().m_amsDistance = 0;
        }
        else if (FixVec.Dot(p_shot.m_velocity, p_d) > 0)
        {
            // A receding missile skips this branch and stays unrolled. A RandomIntBelow(100)
            // result below 76 gives a distance. Example: at 8000 << 16, minimal is 5500 << 16 and
            // the bound is 55, so a roll below 55 yields 2500 plus 100 times the roll, below 8000;
            // the flag then comes as the missile closes. A margin under 100 gives 2500.
            if (SimRandom.RandomIntBelow(100) < 76)
            {
                p_shot.X().m_amsDistance = minimal < 6553600L
                    ? 2500
                    : SimRandom.RandomIntBelow((int)(minimal / 6553600L)) * 100 + 2500;
            }
            else
            {
                p_shot.X().m_amsDistance = 0;
            }
        }
    }

    /// <summary>
    /// Asks EditionHost.Variant once per mech, passing the chassis (or null without a player), and
    /// caches the answer in the nullable m_innerSphere so later calls return the stored value.
    /// </summary>
    public static bool InnerSphere(this Mech p_mech)
    {
        var ext = p_mech.X();
        if (ext.m_innerSphere.HasValue)
        {
            return ext.m_innerSphere.Value;
        }
        bool value = EditionHost.Variant.IsInnerSphere(p_mech.m_player?.m_chassis);
        ext.m_innerSphere = value;
        return value;
    }
}
