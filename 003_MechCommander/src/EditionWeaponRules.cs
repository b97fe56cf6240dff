/*
 * Supplies edition-specific overrides for weapon loading, firing keys, shot spawning, sounds and
 * missile guidance. Boolean hooks returning false hand the work back to the shared code, and many
 * delegate to EditionMechWeapons or SimExt. Per-shot state sits in ShotExt. Under GblWeapons,
 * ShotLaunched copies the weapon's flag bits onto the shot. ResetShot clears them, and
 * ShotHitMech, SteerMissile and ExplodesAsMissile test bits 128 and 16 of that copy.
 */
using System;
using Demech2;

public sealed class EditionWeaponRules : WeaponRules {
    public override bool Loaded(MechConfig p_config, WeaponSlot p_slot) {
        if (EditionWeapons.Titanium)
            return SimExt.TitaniumHasAmmo(p_config, p_slot);
        return p_slot.m_ammo != 0;
    }

    public override void AfterFireState(Mech p_mech) {
        // Holding group fire together with next-group cycles the pilot's group. Clearing
        // next-group stops the same hold from cycling it again on the next call.
        if (EditionWeapons.Titanium && p_mech.m_steering.Pressed("arms.group.next")
                && p_mech.IsPilot && p_mech.m_steering.Pressed("arms.fire.group")) {
            p_mech.CycleLocalWeaponGroup();
            p_mech.m_steering["arms.group.next"] = 0;
        }
    }

    public override bool KeepsGroupCycle(Mech p_mech)
        => EditionWeapons.Titanium && p_mech.m_steering.Pressed("arms.fire.group");

    public override bool FireCyclesGroup => EditionWeapons.Titanium;
    public override bool TogglesAms => EditionWeapons.Titanium;

    public override bool IsMissile(int p_type)
        => (EditionWeapons.Titanium || EditionHost.Variant.IsGhostBearsLegacy)
            && (p_type == 9 || p_type == 10 || p_type == 12);

    public override void ResetShot(Shot p_shot) {
        if (!(p_shot.m_ext is ShotExt x))
            return;
        x.m_defFlags = 0;
        x.m_amsDistance = -1;
        x.m_volleyLight = false;
    }

    public override long ShotGroundStop(long p_ground)
        => !EditionWeapons.Titanium || EditionWeapons.Mercs ? p_ground : p_ground - 1638400L;

    public override void ShotHitMech(Shot p_shot, Mech p_mech, int p_victim) {
        // Bit 128 narcs the struck mech. Outside Ghost Bears Legacy, cockpit sound 36 plays for a
        // local shooter, or 37 when the local player is the victim.
        if ((p_shot.X().m_defFlags & 128) != 0) {
            if (p_mech != null)
                p_mech.X().m_narced = true;
            if (!EditionHost.Variant.IsGhostBearsLegacy) {
                if (p_shot.m_shooter == SimMain.g_localPlayerId)
                    MissionSpeech.PlayCockpitSound(36, -1);
                else if (p_victim == SimMain.g_localPlayerId)
                    MissionSpeech.PlayCockpitSound(37, -1);
            }
        }
    }

    public override void ShotHeatedMech(Shot p_shot, Mech p_mech)
        => PpcHit(p_shot, p_mech);

    public static void PpcHit(Shot p_shot, Mech p_mech) {
        if (!EditionHost.Variant.MoonBunnyActive)
            return;
        string name = WeaponDef.Of(p_shot.m_weapon).m_name;
        if (name == null || name.IndexOf("PPC", StringComparison.OrdinalIgnoreCase) < 0)
            return;
        // A target whose config still has its damper escapes the jam 39 times in 40. A mech
        // without a config always takes the jam.
        if (p_mech.m_config != null && !p_mech.m_config.X().m_damperRemoved && SimRandom.RandomIntBelow(40) != 0)
            return;
        // Weapon indices below ClanWeaponCount count as Clan. A Clan PPC on an Inner Sphere mech
        // jams for 5 × 181 = 905, a non-Clan PPC on a non-Inner Sphere mech for 181, and every
        // other pairing for 543. The duration is applied locally and sent over the network.
        bool clanPpc = p_shot.m_weapon < EditionHost.Variant.ClanWeaponCount;
        int duration = (clanPpc && EditionMechWeapons.InnerSphere(p_mech) ? 5
                : !clanPpc && !EditionMechWeapons.InnerSphere(p_mech) ? 1 : 3) * 181;
        EditionMechWeapons.JamLock(p_mech, duration);
        Host.Net.LockJam(p_mech, duration);
    }

    private static bool TitaniumGuide => EditionWeapons.Titanium && !EditionWeapons.Mercs;

    public override long MissileDistance(Shot p_shot, FixVec p_d)
        => TitaniumGuide ? p_d.Length : p_d.ApproxLength;

    public override FixVec MissileAim(Shot p_shot, FixVec p_dir, long p_distance)
        => TitaniumGuide && p_distance < 196608000L ? p_dir.Mul(62259L) : p_dir;

    public override int SteerMissile(Shot p_shot, FixVec p_dir, FixVec p_velocity, int p_dt) {
        // Returns 0 when no edition steers the shot, 1 after steering and 2 on runaway. The first
        // matching branch wins.
        if (TitaniumGuide && (p_shot.X().m_defFlags & 16) != 0) {
            // shots is p_dt × 724, so p_dt 2 gives 1448. The cap keeps each component of turn ×
            // shots within 0x4000000000000, and a larger correction marks the shot as a runaway
            // instead of steering it.
            int shots = p_dt * 4 * 181;
            FixVec turn = p_dir - p_velocity - p_shot.m_steering;
            long cap = 0x4000000000000L / shots;
            if (Math.Abs(turn.X) > cap || Math.Abs(turn.Y) > cap || Math.Abs(turn.Z) > cap) {
                p_shot.m_runaway = true;
                return 2;
            }
            p_shot.m_steering += new FixVec(turn.X * shots, turn.Y * shots, turn.Z * shots);
            return 1;
        }
        if (EditionWeapons.Mercs && (p_shot.X().m_defFlags & 16) != 0) {
            // Mercs, and Ghost Bears Legacy below with 728, close only a Fixed.Div16 fraction of
            // the remaining correction per call, with no runaway check.
            int factor = Fixed.Div16(p_dt, 724);
            FixVec remaining = p_dir - p_velocity - p_shot.m_steering;
            p_shot.m_steering += remaining.Mul(factor);
            return 1;
        }
        if (EditionHost.Variant.IsGhostBearsLegacy && (p_shot.X().m_defFlags & 16) != 0) {
            int factor = Fixed.Div16(p_dt, 728);
            FixVec remaining = p_dir - p_velocity - p_shot.m_steering;
            p_shot.m_steering += remaining.Mul(factor);
            return 1;
        }
        return 0;
    }

    public override bool ExplodesAsMissile(Shot p_shot)
        => p_shot.m_ext is ShotExt x && (x.m_defFlags & 16) != 0;

    public override WeaponDef[] Defs => EditionWeapons.Defs;

    public override WeaponDef Local(int p_type) {
        // Under net rules the type is mapped into the native table, and an index outside that
        // table yields a default WeaponDef.
        if (!Host.Net.NetRules)
            return WeaponDef.Of(p_type);
        WeaponDef[] defs = EditionWeapons.NativeDefs;
        int index = EditionHost.Variant.LocalWeaponType(p_type);
        return index < 0 || index >= defs.Length ? default : defs[index];
    }

    public override bool Selectable(in WeaponDef p_def)
        => !EditionWeapons.Titanium || (SimExt.Flags(p_def) & 4) != 0;

    public override int SlotCount
        => EditionWeapons.Titanium || EditionHost.Variant.IsGhostBearsLegacy ? 14 : 10;

    public override int GroupCount => 5;

    public override int AmmoOf(MechConfig p_config, WeaponSlot p_slot)
        => SimExt.AmmoOfEdition(p_config, p_slot);

    public override bool ExtraFireHeld(Mech p_mech)
        => p_mech.m_steering.Pressed("arms.fire.group4") || p_mech.m_steering.Pressed("arms.fire.group5");

    public override bool KeepsFireTrigger(Mech p_mech)
        => EditionWeapons.Titanium && p_mech.m_steering.Pressed("arms.group.next");

    // Fire-all and the extra slots shadow the stock group keys.
    public override bool FireKeys(Mech p_mech, int p_stage) {
        // Bit 1 of m_flags latches: while it is set, held keys are still reported as handled but
        // nothing fires again. Stage 0 handles fire-all and clears its key. Later stages handle
        // the extra keys, which fire zero-based groups 3 and 4 only when selection succeeds.
        if (p_stage == 0) {
            if (!p_mech.m_steering.Pressed("arms.fire.all"))
                return false;
            if ((p_mech.m_flags & 1) == 0) {
                p_mech.m_flags |= 1;
                EditionMechWeapons.FireAllWeapons(p_mech);
            }
            p_mech.m_steering["arms.fire.all"] = 0;
            return true;
        }
        if (p_mech.m_steering.Pressed("arms.fire.group4")) {
            if ((p_mech.m_flags & 1) == 0) {
                p_mech.m_flags |= 1;
                if (p_mech.SelectWeaponGroup(3))
                    p_mech.FireGroup();
            }
            return true;
        }
        if (p_mech.m_steering.Pressed("arms.fire.group5")) {
            if ((p_mech.m_flags & 1) == 0) {
                p_mech.m_flags |= 1;
                if (p_mech.SelectWeaponGroup(4))
                    p_mech.FireGroup();
            }
            return true;
        }
        return false;
    }

    public override void FireGroup(Mech p_mech) {
        if (EditionWeapons.Titanium)
            EditionMechWeapons.FireOwnWeaponGroup(p_mech);
        else
            Mech.FireWeaponGroup(p_mech);
    }

    public override void SlotTick(Mech p_mech, WeaponSlot p_slot, WeaponDef p_def) {
        // Under Titanium, AMS types take the Titanium update. Otherwise, under GblWeapons, only
        // type 29 gets the AMS update.
        if (EditionWeapons.Titanium && EditionWeapons.IsAms(p_slot.m_type))
            EditionMechWeapons.AmsUpdate(p_mech, p_slot, p_def);
        else if (EditionWeapons.GblWeapons && p_slot.m_type == 29)
            EditionMechWeapons.AmsUpdateGbl(p_mech, p_slot, p_def);
    }

    public override void SetCatchUp(WeaponSlot p_slot, int p_ticks) => p_slot.X().m_catchUp = p_ticks;

    public override int TakeCatchUp(WeaponSlot p_slot) {
        // Each stored catch-up count is read and cleared, so it is handed out once. A slot without
        // a SlotExt yields 0.
        if (!(p_slot.m_ext is SlotExt x))
            return 0;
        int volleys = x.m_catchUp;
        x.m_catchUp = 0;
        return volleys;
    }

    public override int SpawnShot(Mech p_mech, WeaponSlot p_slot, WeaponDef p_def, bool p_first) {
        // The first-shot flag is recorded before any path spawns. Outside Titanium the result is
        // the spawned count.
        p_mech.X().m_firstShotOfVolley = p_first;
        if (!EditionWeapons.Titanium)
            return EditionWeapons.GblWeapons && p_slot.m_type == 29
                    ? EditionMechWeapons.AmsSpawnGbl(p_mech, p_slot, p_def)
                    : p_mech.SpawnShot(p_slot) ? 1 : 0;
        return EditionWeapons.IsAms(p_slot.m_type)
            ? EditionMechWeapons.AmsSpawn(p_mech, p_slot, p_def)
            : EditionMechWeapons.SpawnShotTitanium(p_mech, p_slot, p_def);
    }

    public override bool LaunchSounds(Mech p_mech, WeaponSlot p_slot, WeaponDef p_def, ref bool p_first) {
        if (!EditionWeapons.Titanium)
            return false;
        if (p_slot.m_type == 30 && EditionWeapons.NativeTitanium)
            MissionSpeech.PlayCockpitSound(35, -1);
        // The non-short-circuit & binds tighter than ||. Flag 1 sounds only on a volley's first
        // shot, while flag 2 sounds on every shot, and clearing p_first keeps later shots from
        // repeating the flag 1 sound.
        if ((SimExt.Flags(p_def) & 1) != 0 & p_first || (SimExt.Flags(p_def) & 2) != 0) {
            p_first = false;
            if (EditionWeapons.Mercs && p_mech.IsLocal && p_slot.m_index >= 0
                    && p_slot.m_index < EditionWeapons.g_netWeaponFired.Length)
                EditionWeapons.g_netWeaponFired[p_slot.m_index] = true;
            if (WeaponDef.Local(p_slot.m_type).m_sound > 0)
                p_mech.PlayLaunchSound(p_slot);
        }
        return true;
    }

    public override bool Jettison(Mech p_mech, out bool p_jettisoned) {
        p_jettisoned = false;
        if (!EditionWeapons.Titanium)
            return false;
        p_jettisoned = EditionMechWeapons.JettisonPool(p_mech);
        return true;
    }

    public override void ArrangeGroups(Mech p_mech) => EditionMechWeapons.GroupWeaponsByFamily(p_mech);

    public override bool HoldsLock(Mech p_mech) {
        // A jammed lock clears bits 0x80C0 of m_flags and reports true. Otherwise only a Titanium
        // mech in AI mode 2, with a nonzero lock chance and bit 128 set, holds its lock.
        if (EditionMechWeapons.LockJammed(p_mech)) {
            p_mech.m_flags &= ~0x80C0;
            return true;
        }
        return EditionWeapons.Titanium && p_mech.m_player.m_aiMode == 2
            && p_mech.X().m_aiLockChance != 0 && (p_mech.m_flags & 128) != 0;
    }

    public override bool InstantLock(Mech p_mech, int p_target) {
        // With bit 512 set, the low eight bits index the mech, so 0x203 checks mech 3. The lock is
        // instant only when that mech is narced.
        if ((EditionWeapons.Titanium || EditionWeapons.GblWeapons)
                && (p_target & 512) != 0) {
            Mech target = SimMain.MechOf(p_target & 255);
            return target != null && target.X().m_narced;
        }
        return false;
    }

    public override void ShotLaunched(Mech p_mech, Shot p_shot, WeaponDef p_def) {
        if (EditionWeapons.GblWeapons) {
            p_shot.X().m_defFlags = SimExt.Flags(p_def);
            // Flag 32 resets eight consecutive animation slots, starting at AnimSlot, to frame 0
            // and mode 1.
            if ((SimExt.Flags(p_def) & 32) != 0)
                for (int i = 0; i < 8; i++) {
                    Host.Fx.SetAnimFrame(SimExt.AnimSlot(p_def) + i, 0);
                    Host.Fx.SetAnimMode(SimExt.AnimSlot(p_def) + i, 1);
                }
        }
    }

    public override bool LaunchesSpread(Shot p_shot)
        => EditionWeapons.GblWeapons ? Shots.IsMissile(p_shot.m_type)
                : p_shot.m_type == 3 || p_shot.m_type == 4;
}
