/*
 * Provides edition-specific overrides for mech loading, critical damage, death, heat, jumping and
 * nav routing. Hooks that return true replace the caller's default, and those returning false keep
 * it. The MechExt flags for narc, sensor damage and lock jam are cleared by Reloaded, while the
 * narc flag is also dropped during a long shutdown. Under the Titanium route, nav targets go to a
 * separate route record that AutopilotDrops reads.
 */
using System;
using Demech2;

public sealed class EditionMechRules : MechRules {
    public static bool TitaniumRoute => EditionHost.Variant.IsTitanium;

    public override PlayerTargetInfo Route(Mech p_mech)
        => TitaniumRoute ? p_mech.X().m_routeInfo : p_mech.m_targetInfo;

    public override MechConfig ReloadConfig(Mech p_mech, MechConfig p_old) {
        // The static flag is set only for the duration of the load. The finally block clears it
        // even if loading throws, so later loads never see it.
        ConfigExt.NetRespawnKeepsGroups = EditionWeapons.Mercs;
        MechConfig config;
        try {
            config = Host.World.LoadMechConfig(p_mech.m_player, p_mech.IsLocal,
                    SimMain.PlayerSide(p_mech.m_player.m_index), Host.World.Temperature);
        } finally {
            ConfigExt.NetRespawnKeepsGroups = false;
        }
        // Groups are copied slot by slot up to the shorter weapon array, so a reloaded Mercs mech
        // keeps its weapon groupings.
        if (EditionWeapons.Mercs && p_old != null && config != null)
            for (int i = 0; i < config.m_weapons.Length && i < p_old.m_weapons.Length; i++)
                config.m_weapons[i].m_group = p_old.m_weapons[i].m_group;
        return config;
    }

    public override void Reloaded(Mech p_mech) {
        p_mech.X().m_narced = false;
        p_mech.X().m_sensorsDamaged = false;
        p_mech.X().m_lockJamUntil = 0;
    }

    public override bool DestroyCriticalSlot(Mech p_mech, int p_attacker, int p_section, int p_slot, bool p_recursing) {
        if (!EditionWeapons.Titanium)
            return false;
        EditionMechDamage.DestroyCriticalSlotTitanium(p_mech, p_attacker, p_section, p_slot, p_recursing);
        return true;
    }

    public override bool CriticalWeaponPart(int p_kind, out int p_part) {
        p_part = 0;
        if (!EditionHost.Variant.IsGhostBearsLegacy)
            return false;
        if (p_kind == 20) {
            return true;
        }
        if (p_kind == 29) {
            p_part = 3;
            return true;
        }
        return false;
    }

    public override int BinWeaponSlots
        => EditionHost.Variant.IsGhostBearsLegacy ? 14 : 10;

    public override void SensorsHit(Mech p_mech) => p_mech.X().m_sensorsDamaged = true;

    public override bool DestroyMech(Mech p_mech, int p_killer) {
        if (!EditionWeapons.Titanium)
            return false;
        // A dying Titanium mech first loses a critical slot holding an ammo bin whose pool still
        // has shots, and the method returns without killing it. Sections flagged 8192 and slot
        // values of 10000 or less are skipped, and sections are passed one-based.
        for (int section = 0; section < 8
                && p_mech.m_config.X().m_poolCount != 0; section++) {
            MechSection sect = p_mech.m_config.m_sections[section];
            if ((sect.m_flags & 8192) != 0)
                continue;
            for (int s = 0; s < sect.m_slotCount; s++) {
                if (sect.m_slots[s] <= 10000)
                    continue;
                for (int bin = 0; bin < p_mech.m_config.m_ammoBinCount
                        && bin < p_mech.m_config.m_ammoBins.Length; bin++) {
                    AmmoBin b = p_mech.m_config.m_ammoBins[bin];
                    // Mercs configs check pool 0 for every bin.
                    int pool = EditionWeapons.Mercs ? 0 : b.X().m_pool;
                    if (sect.m_slots[s] == (ushort) b.m_id && pool >= 0 && pool < p_mech.m_config.X().m_poolCount
                            && p_mech.m_config.X().m_pools[pool].m_shots > 0) {
                        p_mech.DestroyCriticalSlot(p_killer, section + 1, s, false);
                        return true;
                    }
                }
            }
        }
        if (p_mech.IsLocal)
            MissionSpeech.PlayCockpitSound(0, -1);
        p_mech.KillMech(p_killer);
        return true;
    }

    public override void Killing(Mech p_mech, int p_killer, int p_side, bool p_isMech) {
        Player plr = SimMain.PlayerOf(SimMain.g_localPlayerId);
        // Salvage is recorded for any dead mech on the local player's team. It is also recorded
        // for other mechs the local player killed, when p_isMech is set and p_side is 1.
        if (plr != null && plr.m_team == p_mech.m_player.m_team)
            MercsSalvageCapture.Add(p_mech.m_player, p_mech.m_config);
        else if (p_killer == SimMain.g_localPlayerId && p_isMech && p_side == 1)
            MercsSalvageCapture.Add(p_mech.m_player, p_mech.m_config);
    }

    public override int OverheatKillTicks => EditionWeapons.Mercs ? 3620 : 4525;
    /// <summary>
    /// Under Mercs the warning rearms only below heat 40; other editions always rearm.
    /// </summary>
    public override bool HeatWarningRearms(int p_heat) => !EditionWeapons.Mercs || p_heat < 40;

    public override bool FreeTorsoTwist(Mech p_mech)
        => p_mech.m_player.m_aiMode == 0 && p_mech.m_player.m_chassis != null
            && p_mech.m_player.m_chassis.StartsWith("TAR", StringComparison.OrdinalIgnoreCase);

    public override bool ShutdownStopsJets => Host.Net.NetRules || EditionHost.Variant.MoonBunnyEdition;
    public override int LiftDrag
        => EditionHost.Variant.IsGhostBearsLegacy && !Host.Net.NetRules ? 3640 : 3620;

    public override void Airborne(Mech p_mech) => p_mech.X().m_fallSoundPlayed = false;

    public override void Grounded(Mech p_mech, bool p_resim) {
        // Airborne clears the flag, so the sound plays once per landing. Resimulated landings
        // never play it, and a sound id of 0 or less is ignored.
        if (EditionHost.Variant.IsTitanium && !p_mech.X().m_fallSoundPlayed && !p_resim) {
            p_mech.X().m_fallSoundPlayed = true;
            int snd = Host.Sound.FindSoundResource("MECHFALL");
            if (snd > 0)
                EffectSound.PlaySoundAt(p_mech.EyeOffset(), snd, Eyepoint.g_inCockpitView);
        }
    }

    public override int PinnedHeight(Mech p_mech, int p_y)
        => EditionHost.Variant.IsGhostBearsLegacy && p_mech.m_type == 2
            ? p_mech.m_height : p_y;

    /// <summary>
    /// Mercs and non-Titanium editions add a quarter of the heat, and Titanium adds a half: 100
    /// gives 25 or 50.
    /// </summary>
    public override int MascHeat(int p_heat)
        => !EditionWeapons.Titanium || EditionWeapons.Mercs ? p_heat >> 2 : p_heat >> 1;

    public override void ShutDownTick(Mech p_mech) {
        // During shutdown the narc mark is dropped once more than 1810 ticks have passed since
        // m_stateTime.
        if (EditionWeapons.Titanium && !EditionWeapons.Mercs
                && Clock.g_currentClock - p_mech.m_stateTime > 1810 && p_mech.X().m_narced)
            p_mech.X().m_narced = false;
    }

    public override void RouteNavTargeted(Mech p_mech, int p_index) {
        if (TitaniumRoute)
            p_mech.X().m_routeInfo.m_target = (p_index | 256);
    }

    public override void RouteNavPlaced(Mech p_mech) {
        if (TitaniumRoute)
            p_mech.X().m_routeInfo.CopyPlace(p_mech.m_targetInfo);
    }

    public override bool AutopilotDrops(Mech p_mech, int p_kind)
        => TitaniumRoute ? (p_mech.X().m_routeInfo.m_target & 256) == 0
            : p_kind != 256;
}
