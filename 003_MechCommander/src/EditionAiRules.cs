/*
 * Supplies edition-specific overrides for the shared AI hooks. Each override checks the edition
 * flags and returns its own result, or returns false so the caller keeps its default. Per-mech AI
 * state lives in the MechExt reached through X(). InitPersonality stage 0 clears that state and
 * may fill it from a personality table. ManeuversInitialized then fills any maneuver table or
 * avoid range still unset, and the movement and firing hooks read those fields.
 */
using System;
using Demech2;

// The edition-specific AI.
public sealed class EditionAiRules : AiRules {
    public override void InitPersonality(Mech p_mech, int p_stage) {
        MechExt x = p_mech.X();
        // Stage 0 resets every per-mech AI field, so a mech without a personality never inherits
        // values from an earlier setup. Later stages load the Titanium and Mercs tables instead.
        if (p_stage == 0) {
            if (EditionHost.Variant.IsTitanium) {
                Player plr = SimMain.PlayerOf(SimMain.g_localPlayerId);
                if (plr != null && plr.m_team == p_mech.m_player.m_team)
                    SquadRadio.SetSquadVoice(p_mech.m_player.m_slot, p_mech.m_player.m_aiParams[7]);
            }
            x.m_gblManeuvers = null;
            x.m_gblAvoidRange = 0;
            x.m_gblGroupFire = false;
            x.m_mercsAvoidRange = 0;
            x.m_mercsLeadAim = false;
            if (EditionAi.GblAi) {
                // The byte cast keeps the low eight bits. Codes 100 to 199 pick a personality by
                // their last two digits: 103 selects entry 3 if the table is long enough, while 42
                // or 250 leave the reset defaults.
                int kind = (byte) p_mech.m_player.m_aiParams[0];
                if (kind >= 100 && kind < 200 && kind % 100 < EditionAi.GblPersonalities.Length) {
                    var pers = EditionAi.GblPersonalities[kind % 100];
                    p_mech.m_gunnery = 1;
                    p_mech.m_piloting = 1;
                    x.m_gblAvoidRange = pers.Item2;
                    x.m_gblManeuvers = pers.Item1;
                    if (pers.Item3) {
                        x.m_gblGroupFire = true;
                        // Only loadouts of one or two weapons are forced into group 0, but group 0
                        // is selected either way.
                        if (p_mech.m_config != null && p_mech.m_config.m_weaponCount > 0
                                && p_mech.m_config.m_weaponCount < 3) {
                            for (int i = 0; i < p_mech.m_config.m_weaponCount; i++)
                                p_mech.SetWeaponGroup(i, 0);
                        }
                        p_mech.SelectWeaponGroup(0);
                    }
                }
            }
        } else if (EditionWeapons.Titanium) {
            int kind = (byte) p_mech.m_player.m_aiParams[6];
            var pers = EditionAi.TitaniumPersonalities[
                    kind < EditionAi.TitaniumPersonalities.Length ? kind : 0];
            x.m_aiGroupMode = pers.Item1;
            // Maps a percentage onto a 0 to 65 scale and truncates: 80 gives 52, and 100 gives 65.
            x.m_aiHeatLimit = (int) (pers.Item2 / 100.0 * 65.0);
            x.m_aiLockChance = pers.Item3;
            if (EditionWeapons.Mercs) {
                var mercs = EditionAi.MercsPersonalities[
                        kind < EditionAi.MercsPersonalities.Length ? kind : 0];
                x.m_mercsAvoidRange = mercs.Item1;
                x.m_mercsLeadAim = mercs.Item2;
            }
            if (x.m_aiGroupMode != 0)
                p_mech.SelectWeaponGroup(0);
        }
    }

    public override void ManeuversInitialized(Mech p_mech) {
        MechExt x = p_mech.X();
        if (EditionHost.Variant.IsGhostBearsLegacy) {
            // Null and 0 here mean no personality set these fields, so defaults only fill gaps.
            // Type 1 mechs get table 8 when m_tons is 1 and table 0 otherwise, and other types get
            // the stupid table.
            if (x.m_gblManeuvers == null)
                x.m_gblManeuvers = p_mech.m_type == 1
                        ? (p_mech.m_config != null && p_mech.m_config.m_tons == 1
                            ? Mech.g_maneuverTables[8] : Mech.g_maneuverTables[0])
                        : EditionAi.GblStupidTable;
            if (x.m_gblAvoidRange == 0)
                x.m_gblAvoidRange = 15000;
        }
        if (EditionWeapons.Mercs && x.m_mercsAvoidRange == 0)
            x.m_mercsAvoidRange = 15000;
    }

    public override Mech.ManeuverTable ManeuverTableOf(Mech p_mech, Mech.ManeuverTable p_table) {
        return EditionHost.Variant.IsGhostBearsLegacy && p_mech.X().m_gblManeuvers != null
                ? p_mech.X().m_gblManeuvers : p_table;
    }

    public override int StupidApproach(Mech p_mech)
        => EditionWeapons.Mercs ? p_mech.X().m_mercsAvoidRange : 15000;

    public override bool StupidAvoids(Mech p_mech) {
        MechExt x = p_mech.X();
        // Under Mercs the per-mech range can only shrink the 4500 threshold. Otherwise a Ghost
        // Bears Legacy range above 15000, say 20000, is used directly, while the 15000 default
        // falls through to 4500.
        return EditionWeapons.Mercs
            ? p_mech.m_targetInfo.m_distance < Math.Min(x.m_mercsAvoidRange, 4500)
            : EditionHost.Variant.IsGhostBearsLegacy && x.m_gblAvoidRange > 15000
                ? p_mech.m_targetInfo.m_distance < x.m_gblAvoidRange
                : p_mech.m_targetInfo.m_distance < 4500;
    }

    public override bool ClearsGroupTrigger(Mech p_mech)
        => EditionWeapons.Titanium || EditionAi.GblAi && p_mech.X().m_gblGroupFire;

    public override bool RunWeapons(Mech p_mech, int p_heading, out bool p_fired) {
        p_fired = false;
        if (EditionWeapons.Mercs && p_mech.X().m_mercsLeadAim) {
            p_fired = EditionMechAi.RunAIWeaponsLeading(p_mech, p_heading);
            return true;
        }
        return false;
    }

    public override bool AimPitchOk(Mech p_mech) {
        // C# % keeps the sign of the sum, so the reduced pitch can be negative and both bounds are
        // checked. ±0xA0000 is ±10 × 65536 in the units where a full turn is 360 × 65536. Editions
        // without Mercs accept any pitch.
        int p = (p_mech.TorsoPitch + p_mech.m_targetInfo.m_pitch) % (360 * 65536);
        return !EditionWeapons.Mercs || p < 0xA0000 && p > -0xA0000;
    }

    public override bool Fire(Mech p_mech, int p_roll, ref bool p_fired) {
        if (!EditionWeapons.Titanium)
            return false;
        MechExt x = p_mech.X();
        // Only roll 0 tries to fire. Other rolls still return true, so the default firing is
        // skipped on that call as well.
        if (p_roll == 0) {
            bool locking;
            if ((x.m_aiGroupMode == 0
                    ? EditionMechAi.ChooseAIWeaponTitanium(p_mech, out locking)
                    : EditionMechAi.ChooseAIWeaponGroup(p_mech, out locking))
                    && p_mech.CanSeeTarget(true)) {
                p_mech.m_steering[x.m_aiGroupMode == 0 ? "arms.fire" : "arms.fire.group"] = 1;
                p_fired = true;
                if (locking)
                    EditionMechAi.TryAILock(p_mech);
            }
        }
        return true;
    }

    public override string FireKey(Mech p_mech)
        => EditionAi.GblAi && p_mech.X().m_gblGroupFire ? "arms.fire.group" : "arms.fire";


    public override bool DecideFire(Mech p_mech, WeaponSlot p_slot, WeaponDef p_def, ref bool p_fire) {
        if (!EditionAi.GblAi || !p_mech.X().m_gblGroupFire)
            return false;
        int ammo = 0, heat = 0;
        // The sums run over the ready, loaded weapons of the selected weapon's group, the ones a
        // group trigger fires.
        for (int i = 0; i < p_mech.m_config.m_weaponCount; i++) {
            WeaponSlot slot = p_mech.m_config.m_weapons[i];
            if (slot.m_group != p_slot.m_group || slot.m_state != 1 || slot.m_ammo == 0)
                continue;
            ammo += slot.m_ammo;
            heat += WeaponDef.Of(slot.m_type).m_heatFx;
        }
        // Because + binds tighter than >>, this tests (m_heat + heat) >> 16 < 65. The random bound
        // grows with recycle time: recycle 450 gives a bound of 6, and any recycle below 90 gives
        // 1.
        if (ammo != 0 && p_mech.m_heat + heat >> 16 < 65
                && SimRandom.RandomIntBelow(p_def.m_recycle / 90 + 1) == 0)
            p_fire = true;
        return true;
    }
}
