/*
 * Applies critical-slot destruction and area damage to mechs under the Titanium, Mercs and GBL
 * rules. DestroyCriticalSlotTitanium sorts a slot id by id / 100. Weapon kinds below 66 destroy
 * the weapon and strip every slot holding its id. Ammo kinds above 99 (above 100 in Mercs) drain
 * the bin into its pool and may explode and wreck the section. Everything else is equipment, keyed
 * by the id rounded down to tens. An ammo blast recurses into a neighbouring section, and groups
 * 9000/9500 recurse into the same section with p_recursing set, which silences alarms and skips
 * ammo explosions. The two radius routines damage every mech in range across sections 1..8.
 */
using Demech2;
using static Demech2.Host;

/* Titanium / Mercs / GBL mech damage: critical slot destruction and
 * damage to every mech inside a radius. */
public static class EditionMechDamage
{
    /// <summary>
    /// Kind 20 gives part 0, kind 29 gives part 3, and any other kind above 27 (28 included) gives
    /// -1, which the caller skips. The rest defer to Mech.CriticalWeaponPart.
    /// </summary>
    public static int CriticalWeaponPartTitanium(int p_kind)
    {
        if (p_kind == 20)
        {
            return 0;
        }
        if (p_kind == 29)
        {
            return 3;
        }
        if (p_kind > 27)
        {
            return -1;
        }
        return Mech.CriticalWeaponPart(p_kind);
    }

    public static void DestroyCriticalSlotTitanium(this Mech p_mech, int p_attacker, int p_section, int p_slot, bool p_recursing)
    {
        // p_section is 1-based and indexes m_sections at p_section - 1; a bad section or slot
        // returns with no change.
        if (p_section < 1 || p_section > 8)
        {
            return;
        }
        MechSection t_section = p_mech.m_config.m_sections[p_section - 1];
        if (p_slot >= t_section.m_slotCount || p_slot < 0)
        {
            return;
        }
        int t_id = t_section.m_slots[p_slot];
        // The id encodes its kind, for example id 7305 is kind 73 and equipment group 7300.
        int t_kind = t_id / 100;
        // Only a top-level hit on a local mech reports alarms and weapon speech.
        bool t_reportVariables = !p_recursing && p_mech.IsLocal;
        void Alarm(int p_part)
        {
            if (!t_reportVariables)
            {
                return;
            }
            if (p_mech.PowerState == 2)
            {
                CockpitSound.PlaySoundEffect(Anim.MapSoundId(208), 100, 64, 5, 80);
            }
            Mech.SayCriticalHit(p_part);
        }
        void Slow()
        {
            p_mech.m_mobility -= 6554;
            if (p_mech.m_mobility < 0)
            {
                p_mech.m_mobility = 0;
            }
        }
        bool t_mercs = EditionWeapons.Mercs;
        // The first live weapon bound to this id is handled and the method returns, because every
        // slot with the id is already gone. If no weapon matches, control falls through to the
        // trailing shift, which removes only the hit slot.
        if (t_kind < 66)
        {
            foreach (WeaponSlot t_weapon in p_mech.m_config.m_weapons)
            {
                if (t_weapon.m_type < 0 || t_weapon.m_slotId != t_id)
                {
                    continue;
                }
                // Speech needs a still-working weapon, so a second hit on an already disabled
                // weapon stays silent.
                if (t_reportVariables && t_weapon.m_status != 0)
                {
                    int t_part = CriticalWeaponPartTitanium(t_kind);
                    if (t_part >= 0)
                    {
                        Mech.SayCriticalHit(t_part);
                    }
                    if (p_mech.PowerState == 2)
                    {
                        CockpitSound.PlaySoundEffect(Anim.MapSoundId(208), 100, 64, 5, 80);
                    }
                    Mech.SayCriticalHit(0);
                }
                t_weapon.m_status = 0;
                t_weapon.m_state = -1;
                t_weapon.X().m_destroyed = true;
                // Every occurrence of the id in every section is removed by shifting later slots
                // left and zeroing the freed end; copying and zeroing stop at index 11. Example:
                // [A,X,B] with X hit becomes [A,B,0] with count 2. t_j-- rechecks the index that
                // now holds the shifted entry.
                foreach (MechSection t_target in p_mech.m_config.m_sections)
                {
                    for (int t_j = 0; t_j < t_target.m_slotCount; t_j++)
                    {
                        if (t_target.m_slots[t_j] == t_id)
                        {
                            int t_k = t_j;
                            for (; t_k < t_target.m_slotCount - 1; t_k++)
                            {
                                if (t_k < 11)
                                {
                                    t_target.m_slots[t_k] = t_target.m_slots[t_k + 1];
                                }
                            }
                            if (t_k >= 0 && t_k < 12)
                            {
                                t_target.m_slots[t_k] = 0;
                            }
                            t_target.m_slotCount--;
                            /* The shifted slot is checked next. */
                            t_j--;
                        }
                    }
                }
                return;
            }
        }
        else if (t_mercs ? t_kind > 100 : t_kind > 99)
        {
            // Bins are walked up to both the config's bin count and the array length, and each bin
            // carrying this id is drained.
            for (int t_j = 0; t_j < p_mech.m_config.m_ammoBinCount && t_j < p_mech.m_config.m_ammoBins.Length; t_j++)
            {
                AmmoBin t_bin = p_mech.m_config.m_ammoBins[t_j];
                if (t_bin.m_id != (short)t_id)
                {
                    continue;
                }
                // Mercs always drains into pool 0; Titanium uses the bin's own pool.
                int t_pool = t_mercs ? 0 : t_bin.X().m_pool;
                // A bad pool index or an already empty bin ends the whole search. A drained bin
                // does not, so later bins with the same id are handled too.
                if (t_pool < 0 || t_pool >= p_mech.m_config.X().m_poolCount || t_bin.m_shots < 1)
                {
                    break;
                }
                AmmoPool t_ammo = p_mech.m_config.X().m_pools[t_pool];
                // Mercs needs a non-empty pool and disables that pool's weapons only when the
                // result is exactly 0. Titanium clamps at 0 and disables once the result drops
                // below 1. Example: pool 10 and bin 12 leave Mercs at -2 with weapons live, while
                // Titanium goes to 0 with weapons disabled.
                if (t_mercs)
                {
                    if (t_ammo.m_shots < 1)
                    {
                        break;
                    }
                    t_ammo.m_shots -= t_bin.m_shots;
                    if (t_ammo.m_shots == 0)
                    {
                        foreach (WeaponSlot t_weapon in p_mech.m_config.m_weapons)
                        {
                            if (t_weapon.m_type >= 0 && t_weapon.X().m_pool == t_pool)
                            {
                                t_weapon.m_status = 0;
                                t_weapon.m_state = -1;
                            }
                        }
                    }
                }
                else
                {
                    t_ammo.m_shots -= t_bin.m_shots;
                    if (t_ammo.m_shots < 1)
                    {
                        t_ammo.m_shots = 0;
                        foreach (WeaponSlot t_weapon in p_mech.m_config.m_weapons)
                        {
                            if (t_weapon.m_type >= 0 && t_weapon.X().m_pool == t_bin.X().m_pool)
                            {
                                t_weapon.m_status = 0;
                                t_weapon.m_state = -1;
                            }
                        }
                    }
                }
                // Only a top-level hit on a bin that still held shots explodes. A local mech gets
                // the sound, the hit fade and speech part 1, and the explosion spawns at the
                // section's part, or at part 3 if the section has none.
                if (!p_recursing && t_bin.m_shots != 0)
                {
                    if (p_mech.IsLocal)
                    {
                        if (p_mech.PowerState == 2)
                        {
                            CockpitSound.PlaySoundEffect(Anim.MapSoundId(208), 100, 64, 5, 80);
                        }
                        SimMain.g_hitFadePending = true;
                        EffectSound.PlaySoundAt(Demech2.Host.Audio.EyeUnits - (UnityEngine.Vector3)p_mech.ObjectPosition, Anim.MapSoundId(188), Eyepoint.g_inCockpitView, false);
                        Mech.SayCriticalHit(1);
                    }
                    UnityEngine.Transform t_marker = p_mech.m_host.FindObjByPart(p_section) ?? p_mech.m_host.FindObjByPart(3);
                    Shape t_shape = p_mech.m_host.PartOf(t_marker);
                    if (t_shape != null)
                    {
                        Demech2.Effects.SpawnExplosion(p_attacker, 7, t_shape.FxCenter, t_shape.FxCenter);
                    }
                    // Internal structure loses shots times per-shot damage; for example, 5 shots
                    // at 400 take 2000.
                    t_section.m_internal -= t_bin.m_shots * t_bin.m_damageFx;
                    if (t_section.m_internal < 0)
                    {
                        int t_fallback;
                        // An overdrawn section is zeroed and destroyed, and the hit slot is
                        // cleared. The same assignment chain zeroes t_fallback before the switch
                        // sets it.
                        t_section.m_armor[0] = t_section.m_armor[1] = t_fallback = t_section.m_internal = 0;
                        t_section.m_slots[p_slot] = 0;
                        p_mech.DestroySection(p_attacker, p_section);
                        // Unless section flag 256 is set, the blast carries into a fixed neighbour
                        // at a random slot: 2 and 4 go to 3, 5 and 7 to 2, 6 and 8 to 4. It runs
                        // with p_recursing false, so it reports and can set off more ammo. An
                        // empty neighbour gets slot 0, which the range check ignores.
                        if ((t_section.m_flags & 256) == 0)
                        {
                            switch (p_section)
                            {
                            case 2:
                                t_fallback = 3;
                                break;
                            case 4:
                                t_fallback = 3;
                                break;
                            case 5:
                                t_fallback = 2;
                                break;
                            case 6:
                                t_fallback = 4;
                                break;
                            case 7:
                                t_fallback = 2;
                                break;
                            case 8:
                                t_fallback = 4;
                                break;
                            default:
                                t_fallback = 0;
                                break;
                            }
                            if (t_fallback != 0)
                            {
                                MechSection t_neighbor = p_mech.m_config.m_sections[t_fallback - 1];
                                int t_slot = t_neighbor.m_slotCount > 0 ? SimRandom.RandomIntBelow(t_neighbor.m_slotCount) : 0;
                                DestroyCriticalSlotTitanium(p_mech, p_attacker, t_fallback, t_slot, false);
                            }
                        }
                    }
                    if (p_mech.AutoEjects)
                    {
                        p_mech.PowerState = 5;
                        p_mech.KillMech(p_attacker);
                    }
                }
                // The bin is emptied whether or not it exploded, so a later hit on it breaks out
                // at the shot check.
                t_bin.m_shots = 0;
            }
        }
        else
        {
            // Groups are the id rounded down to tens, for example 7553 gives 7550. A group with no
            // case only gets the mobility floor and the trailing shift.
            int t_group = t_id / 10 * 10;
            switch (t_group)
            {
            case 7300:
                Alarm(9);
                p_mech.DamageCockpitPanels(false);
                p_mech.X().m_sensorsDamaged = true;
                break;
            case 7350:
            case 7400:
            case 7450:
                Alarm(12);
                p_mech.DamageCockpitPanels(false);
                break;
            case 7500: case 7550: case 7650:
                // In Mercs, groups 7550 and 7650 speak part 10; otherwise the part is 11.
                Alarm(t_mercs && t_group != 7500 ? 10 : 11);
                Slow();
                break;
            case 7600:
                Alarm(10);
                Slow();
                break;
            case 7700:
                Alarm(9);
                p_mech.DamageCockpitPanels(true);
                break;
            case 7750:
                // Kills outright with no alarm.
                p_mech.KillMech(p_attacker);
                break;
            case 7800:
                Alarm(8);
                Slow();
                p_mech.m_jumpFuel = -2;
                p_mech.m_jumpThrust = 0;
                p_mech.m_jumpJets = 0;
                break;
            case 7850:
                Alarm(7);
                Slow();
                break;
            case 7900:
                Alarm(6);
                // Fatal only in a hostile atmosphere.
                if (Demech2.Host.World.HostileAtmosphere)
                {
                    p_mech.KillMech(p_attacker);
                }
                break;
            case 8000:
                // The alarm sounds for any non-zero cooling, negative included. Positive cooling
                // drops by 50, and anything else is reset to 0.
                if (p_mech.m_cooling != 0)
                {
                    Alarm(5);
                }
                if (p_mech.m_cooling <= 0)
                {
                    p_mech.m_cooling = 0;
                }
                else
                {
                    p_mech.m_cooling -= 50;
                }
                break;
            /* Jump fuel tanks each take one from the jet count. */
            case 8500:
                // Thrust loses one jet's share before the jet count drops, for example 300 with 3
                // jets becomes 200 with 2. Losing the last jet sets fuel to -2. Fuel equal to 2
                // skips the alarm.
                if (p_mech.m_jumpFuel != 2)
                {
                    Alarm(4);
                }
                if (p_mech.m_jumpJets < 1)
                {
                    p_mech.m_jumpThrust = 0;
                }
                else
                {
                    p_mech.m_jumpThrust -= p_mech.m_jumpThrust / p_mech.m_jumpJets;
                }
                if (p_mech.m_jumpJets > 0)
                {
                    p_mech.m_jumpJets--;
                }
                if (p_mech.m_jumpJets == 0)
                {
                    p_mech.m_jumpFuel = -2;
                }
                break;
            case 9000:
            case 9500:
                // A top-level hit moves to a random slot of the same section with p_recursing true
                // and returns, so this slot stays. The nested call does not redirect again.
                if (!p_recursing)
                {
                    DestroyCriticalSlotTitanium(p_mech, p_attacker, p_section, SimRandom.RandomIntBelow(t_section.m_slotCount), true);
                    return;
                }
                break;
            default:
                break;
            }
            // Mobility above zero is floored at 26214. For example, 30000 minus one Slow step
            // gives 23446, which is raised back to 26214, while 5000 clamps to 0 and stays 0.
            if (p_mech.m_mobility != 0 && p_mech.m_mobility < 26214)
            {
                p_mech.m_mobility = 26214;
            }
            // Outside Mercs, a cooling hit removes every slot with this id from its own section,
            // using the same shift-and-recheck as the weapon branch.
            if (t_id / 10 * 10 == 8000 && !t_mercs)
            {
                for (int t_i = 0; t_i < t_section.m_slotCount; t_i++)
                {
                    if (t_section.m_slots[t_i] == t_id)
                    {
                        int t_j2 = t_i;
                        for (; t_j2 < t_section.m_slotCount - 1; t_j2++)
                        {
                            t_section.m_slots[t_j2] = t_section.m_slots[t_j2 + 1];
                        }
                        t_section.m_slots[t_j2] = 0;
                        t_section.m_slotCount--;
                        t_i--;
                    }
                }
                // Returns before the trailing shift, because the hit slot was already removed above.
                return;
            }
        }
        // Removes only the hit slot. Example: count 4 and slot 1 copy index 2 to 1 and 3 to 2,
        // zero index 3, and leave count 3.
        int t_refresh;
        for (t_refresh = p_slot; t_refresh < t_section.m_slotCount - 1; t_refresh++)
        {
            t_section.m_slots[t_refresh] = t_section.m_slots[t_refresh + 1];
        }
        if (t_refresh >= 0 && t_refresh < 12)
        {
            t_section.m_slots[t_refresh] = 0;
        }
        t_section.m_slotCount--;
    }

    /* Every standing mech whose radius reaches into the ring takes the
     * rate times the frame time on sections 2..8 and half of it on
     * section 1; power state 4 doubles it. */
    public static void DamageMechsInRadiusTitanium(int p_owner, FixVec p_at, long p_radius, int p_rate)
    {
        // Walks the mechs from the last index down, skipping missing ones and those with flag 256.
        int t_index = SimMain.g_mechs.Count;
        while (t_index-- > 0)
        {
            Mech t_mech = SimMain.MechOf(t_index);
            if (t_mech == null || (t_mech.m_flags & 256) != 0)
            {
                continue;
            }
            // The mech's radius, shifted left 16 bits, is added to p_radius, so a mech counts once
            // its edge reaches the ring. For example, radius 10 with p_radius 0 reaches below
            // 655360.
            if ((FixVec.FromUnits(t_mech.ObjectPosition) - p_at).Length >= ((long)t_mech.m_radius << 16) + p_radius)
            {
                continue;
            }
            long t_damage = (long)Clock.g_deltaTime * p_rate;
            if (t_mech.PowerState == 4)
            {
                t_damage *= 2;
            }
            int t_each = Mech.FloatToInt(t_damage);
            // Section 1's half is taken from the raw long before conversion; sections 2..8 get the
            // converted full amount.
            t_mech.ApplyDamage(p_owner, Mech.FloatToInt(t_damage / 2), 1);
            for (int t_part = 2; t_part <= 8; t_part++)
            {
                t_mech.ApplyDamage(p_owner, t_each, t_part);
            }
        }
    }

    /* As above with the approximate distance, a quarter on section 1,
     * and the heat rate times the frame time added to the mech. */
    public static void DamageMechsInRadiusGbl(int p_owner, FixVec p_at, long p_radius, int p_rate, int p_heatRate)
    {
        int t_index = SimMain.g_mechs.Count;
        while (t_index-- > 0)
        {
            Mech t_mech = SimMain.MechOf(t_index);
            if (t_mech == null || (t_mech.m_flags & 256) != 0)
            {
                continue;
            }
            if ((FixVec.FromUnits(t_mech.ObjectPosition) - p_at).ApproxLength >= ((long)t_mech.m_radius << 16) + p_radius)
            {
                continue;
            }
            long t_damage = (long)p_rate * Clock.g_deltaTime;
            if (t_mech.PowerState == 4)
            {
                t_damage *= 2;
            }
            int t_each = Mech.FloatToInt(t_damage);
            // Section 1's quarter is shifted after conversion, unlike the Titanium routine's
            // halving before it.
            t_mech.ApplyDamage(p_owner, t_each >> 2, 1);
            for (int t_part = 2; t_part <= 8; t_part++)
            {
                t_mech.ApplyDamage(p_owner, t_each, t_part);
            }
            // Heat accumulates in m_deltaHeat once per mech in range each call.
            t_mech.m_deltaHeat += Mech.FloatToInt((long)p_heatRate * Clock.g_deltaTime);
        }
    }

    public static int SensorGroup
    {
        // Titanium's 7300 is the group that DestroyCriticalSlotTitanium marks as sensor damage;
        // other editions use 5700.
        get { return EditionWeapons.Titanium ? 7300 : 5700; }
    }

    public static bool HasSensorSlot(this Mech p_mech)
    {
        // A mech with no config has no sensor slot. Live slots are bounded by both the count and
        // the array length, and each slot's tens-rounded id is compared with SensorGroup.
        if (p_mech.m_config == null)
        {
            return false;
        }
        foreach (MechSection t_section in p_mech.m_config.m_sections)
        {
            for (int t_i = 0; t_i < t_section.m_slotCount && t_i < t_section.m_slots.Length; t_i++)
            {
                if (t_section.m_slots[t_i] / 10 * 10 == SensorGroup)
                {
                    return true;
                }
            }
        }
        return false;
    }
}
