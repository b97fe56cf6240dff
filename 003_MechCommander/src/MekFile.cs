/*
 * Turns a mech's binary record into a MechConfig for combat. Load gets the raw bytes from Read,
 * which tries a loose file in the mek folder and then an archive resource. It then picks a parser:
 * ParseNet under network rules, otherwise ParseMercs for the Mercenaries game, ParseTitanium for
 * Titanium editions, or Parse. Every parser reads the same layout: a 24-byte header, eight 40-byte
 * sections, then 8-byte weapon records and 8-byte ammo records. Each converts armor to 16.16 fixed
 * point scaled by difficulty, and ParseTitanium and ParseMercs also rewrite the static MechConfig
 * armor multipliers. GetMechValue scores the same bytes, and DifficultyCfg supplies the skill that
 * drives the scaling.
 */
using System;
using System.IO;
using System.Text;
using Demech2;
using UnityEngine;

public static class MekFile
{
    /// <summary>
    /// Reads the 16-bit word at byte 62, which is the flags word at offset 38 of section 0, and
    /// tests bit 0x4000. Returns false for null data or data shorter than 64 bytes.
    /// </summary>
    private static bool DamperRemovedIn(byte[] p_data)
    {
        return p_data != null && p_data.Length >= 64
            && (BitConverter.ToUInt16(p_data, 62) & 0x4000) != 0;
    }

    /// <summary>
    /// True for any edition GameEditions classes as Titanium, and also for TitaniumUs, which is
    /// checked separately.
    /// </summary>
    private static bool Titanium => GameEditions.IsTitanium(GameFiles.Edition)
        || GameFiles.Edition == GameEdition.TitaniumUs;
    private static bool Mercs => MechWarriorGames.Current == MechWarriorGame.Mercenaries;

    /// <summary>
    /// Starts true and is only ever cleared here, by ParseMercs when the config name carries the
    /// "USR" tag; nothing in this class sets it back.
    /// </summary>
    public static bool SaveConfigsAtEnd = true;

    /// <summary>
    /// Per-weapon worth table used by GetMechValueTitanium when no table is passed. GetMechValue
    /// indexes it by weapon id divided by 100, and codes outside its length add nothing.
    /// </summary>
    private static readonly int[] TitaniumWeaponValues =
    {
        183, 137, 91, 46, 51, 34, 17, 74, 49, 25, 2, 228, 42, 82, 123, 157, 74, 144,
        247, 329, 4, 228, 166, 51, 21, 177, 74, 16, 50, 40, 0, 0, 29545, 98, 28514,
        31076, 29281, 29293, 0, 0, 24898, 29812, 25964, 21280, 26997, 116, 28520,
        114, 28520, 28274, 29797, 0, 28488, 28274, 29797, 0, 28003, 0, 28003,
        100, 28515, 28013, 28257, 28516, 0, 0
    };

    /// <summary>
    /// Worth table that ParseMercs passes to GetMechValueTitanium. Its first 32 entries are the
    /// same as TitaniumWeaponValues; only the later entries differ.
    /// </summary>
    private static readonly int[] MercsWeaponValues =
    {
        183, 137, 91, 46, 51, 34, 17, 74, 49, 25, 2, 228, 42, 82, 123, 157, 74, 144,
        247, 329, 4, 228, 166, 51, 21, 177, 74, 16, 50, 40, 0, 0, 25965, 23659,
        0, 0, 29477, 18720, 8260, 25637, 0, 0, 29477, 18720, 8260, 25637, 0, 0, 2570,
        25376, 24936, 29555, 29545, 8250, 29477, 8224, 28515, 26222, 26473,
        8250, 29477, 8224, 0, 0, 8202, 29728
    };

    public static MechConfig Load(Player p_player, bool p_local, int p_side, int p_temperature = 25)
    {
        // Network rules pin the skill to 1 and force p_local false. Every parser's non-local path
        // then applies, so cooling follows temperature alone, and armor uses the fixed network
        // multiplier of 4.
        int l_enemySkill = CombatSession.NetRules ? 1 : DifficultyEnemySkill();
        if (CombatSession.NetRules) p_local = false;

        // The bytes are read even under network rules because they are the fallback when the
        // player's lobby slot carries no config.
        byte[] l_data = Read(p_player, out bool l_fromFile);
        if (CombatSession.NetRules)
        {
            // A lobby slot's own config bytes win when present and are parsed with that slot's
            // game and edition, with integer armor. Otherwise the local bytes are used, with float
            // armor only for a Titanium edition and a "PLR" config tag.
            NetLobby.MatchSlot l_owner = NetSlotOf(p_player);
            MechConfig l_result = l_owner?.Config != null
                ? ParseNet(l_owner.Config, IsTitaniumMek(
                    (MechWarriorGame)l_owner.ConfigGame, (GameEdition)l_owner.ConfigEdition),
                    false, p_local, p_side, l_enemySkill, p_temperature)
                : ParseNet(l_data, IsTitaniumMek(MechWarriorGames.Current, GameFiles.Edition),
                    Titanium && ConfigTag(p_player.m_config, "PLR"), p_local, p_side,
                    l_enemySkill, p_temperature);
            if (l_result == null) Debug.LogWarning("MechConfig: no " + p_player.m_config + " for " + p_player.m_chassis);
            else SimExt.X(l_result).m_damperRemoved = DamperRemovedIn(l_owner?.Config ?? l_data);
            return l_result;
        }
        // Mercenaries is checked before Titanium, so a Mercenaries game on a Titanium edition goes
        // to ParseMercs, with float armor when the config is tagged "PLR".
        var l_cfg = Mercs
            ? ParseMercs(l_data, p_local, p_side, l_enemySkill, p_temperature, p_player.m_config, l_fromFile,
                Titanium && ConfigTag(p_player.m_config, "PLR"))
            : Titanium
                ? ParseTitanium(l_data, p_local, p_side, l_enemySkill, p_temperature, ConfigTag(p_player.m_config, "PLR"))
                : Parse(l_data, p_local, p_side, l_enemySkill, p_temperature);
        if (l_cfg == null) Debug.LogWarning("MechConfig: no " + p_player.m_config + " for " + p_player.m_chassis);
        else SimExt.X(l_cfg).m_damperRemoved = DamperRemovedIn(l_data);
        return l_cfg;
    }

    /// <summary>
    /// Titanium-format records go straight to ParseTitanium. Other records are cloned, so the
    /// caller's array is not changed. Every slot item id in the clone is remapped with
    /// TitaniumEquipmentId, and the clone is then parsed as Titanium with integer armor.
    /// ParseTitanium only derives hardpoints from a scan of the slots, so any explicit hardpoint
    /// (&gt; -1) in a weapon record's second int is written back afterwards.
    /// </summary>
    private static MechConfig ParseNet(byte[] p_data, bool p_titaniumMek, bool p_playerFloats,
        bool p_local, int p_side, int p_enemySkill, int p_temperature)
    {
        if (p_titaniumMek)
            return ParseTitanium(p_data, p_local, p_side, p_enemySkill, p_temperature, p_playerFloats);
        // 344 bytes is the minimum length: the 24-byte header plus eight 40-byte sections.
        if (p_data == null || p_data.Length < 24 + 320) return null;
        byte[] l_data = (byte[])p_data.Clone();
        for (int i = 0; i < 8; i++)
            for (int j = 0; j < 12; j++)
            {
                // Slot word j of section i sits 12 bytes into that 40-byte section; for example, i
                // = 1 and j = 3 gives 24 + 40 + 12 + 6 = 82.
                int l_off = 24 + i * 40 + 12 + j * 2;
                int l_item = TitaniumEquipmentId(BitConverter.ToUInt16(p_data, l_off));
                l_data[l_off] = (byte)l_item; l_data[l_off + 1] = (byte)(l_item >> 8);
            }
        MechConfig l_result = ParseTitanium(l_data, p_local, p_side, p_enemySkill, p_temperature, false);
        if (l_result == null) return null;
        int l_at = 24 + 320;
        // Weapon records start right after the sections at byte 344. The bound stops at the last
        // record that fits fully in the data.
        for (int w = 0; w < l_result.m_weaponCount && l_at + w * 8 + 8 <= l_data.Length; w++)
        {
            int l_hardpoint = BitConverter.ToInt32(l_data, l_at + w * 8 + 4);
            if (l_hardpoint > -1) l_result.m_weapons[w].m_hardpoint = l_hardpoint;
        }
        return l_result;
    }

    private static bool IsTitaniumMek(MechWarriorGame p_game, GameEdition p_edition) =>
        p_game == MechWarriorGame.Mercenaries || GameEditions.IsTitanium(p_edition) ||
        p_edition == GameEdition.TitaniumUs;

    /// <summary>
    /// Finds the lobby slot for a player by name. The slot name is cut to 21 characters, both names
    /// are trimmed and compared ordinally, and the first match wins. Returns null when there is no
    /// lobby match, the player name is empty, or no slot matches.
    /// </summary>
    private static NetLobby.MatchSlot NetSlotOf(Player p_player)
    {
        var l_match = NetLobby.Current?.Match;
        if (l_match == null || string.IsNullOrEmpty(p_player.m_name)) return null;
        foreach (NetLobby.MatchSlot l_slot in l_match)
        {
            string l_name = l_slot.Name.Length > 21 ? l_slot.Name.Substring(0, 21) : l_slot.Name;
            if (string.Equals(l_name.Trim(), p_player.m_name.Trim(), StringComparison.Ordinal))
                return l_slot;
        }
        return null;
    }

    /// <summary>
    /// Shifts ids between 5000 and 9999 upward by band and leaves all others unchanged. For
    /// example, 5000 becomes 7000, 6999 becomes 8999, 7000 becomes 8500, 8000 becomes 9000, 9000
    /// becomes 9500, and 4999 and 10000 stay as they are.
    /// </summary>
    private static int TitaniumEquipmentId(int p_id)
    {
        if (p_id < 5000 || p_id >= 10000) return p_id;
        if (p_id < 7000) return p_id + 2000;
        if (p_id < 8000) return p_id + 1500;
        if (p_id < 9000) return p_id + 1000;
        return p_id + 500;
    }

    /// <summary>
    /// Parser for records in the base format, with integer armor. Armor is scaled by difficulty and
    /// by whose mech it is, and ammo records are attached to a weapon when their second int equals
    /// that weapon's id. The static armor multipliers change only for skill 0, 1 or 2; any other
    /// skill leaves them as they were, with LARMOR at 3.
    /// </summary>
    public static MechConfig Parse(byte[] p_data, bool p_local, int p_side, int p_enemySkill, int p_temperature = 25)
    {
        int LARMOR = 3;

        switch (p_enemySkill)
        {
            case 0:
                MechConfig.OtherArmorPerLevel = 1; LARMOR = 3; MechConfig.LocalArmorPerLevel = 4;
                break;
            case 1:
                MechConfig.OtherArmorPerLevel = 3; LARMOR = 3; MechConfig.LocalArmorPerLevel = 4;
                break;
            case 2:
                MechConfig.OtherArmorPerLevel = 4; LARMOR = 4; MechConfig.LocalArmorPerLevel = 4;
                break;
        }

        byte[] l_data = p_data;

        if (l_data == null || l_data.Length < 24 + 320)
            return null;

        MechConfig l_cfg = new MechConfig();
        bool l_mercs = Mercs;

        // The weapon cap is 14 for Ghost Bears Legacy or Mercenaries and 10 otherwise. The cap is
        // then clamped to the records that fit. For example, a 400-byte record allows at most (400
        // - 344) / 8 = 7, and a negative count becomes 0.
        int l_weaponCount = Math.Min(BitConverter.ToInt32(l_data, 16),
            MechWarriorGames.IsGhostBearsLegacy || l_mercs ? 14 : 10);
        int l_ammoBinCount = BitConverter.ToInt32(l_data, 20);

        int l_sectionsAt = 24;
        int l_weaponsAt = l_sectionsAt + 8 * 40;
        l_weaponCount = Math.Max(0, Math.Min(l_weaponCount, (l_data.Length - l_weaponsAt) / 8));
        int l_ammoAt = l_weaponsAt + l_weaponCount * 8;
        // Ammo bins are clamped the same way, starting right after the last weapon record that was
        // kept.
        l_ammoBinCount = Math.Max(0, Math.Min(l_ammoBinCount, (l_data.Length - l_ammoAt) / 8));

        // The value is computed from the raw bytes before armor is rescaled, so it uses the stored
        // armor numbers.
        l_cfg.m_value = GetMechValue(l_data, l_weaponCount);

        for (int i = 0; i < 8; i++)
        {
            int l_off = l_sectionsAt + i * 40;
            MechSection l_section = l_cfg.m_sections[i];

            l_section.m_armor[0] = BitConverter.ToInt32(l_data, l_off);
            l_section.m_armor[1] = BitConverter.ToInt32(l_data, l_off + 4);
            l_section.m_internal = BitConverter.ToInt32(l_data, l_off + 8);

            for (int j = 0; j < 12; j++)
            {
                int l_item = BitConverter.ToUInt16(l_data, l_off + 12 + j * 2);
                l_section.m_slots[j] = l_item;

                // Sets flag 0x10 if any slot holds an id in 7000–7049 (Mercenaries) or in
                // 5000–5049 (otherwise).
                if (l_mercs ? l_item >= 7000 && l_item < 7050 : l_item >= 5000 && l_item < 5050)
                    l_cfg.m_flags |= 0x10;
            }

            l_section.m_slotCount = BitConverter.ToInt16(l_data, l_off + 36);

            int l_flags = BitConverter.ToInt16(l_data, l_off + 38);

            // The low byte of the flags packs two 4-bit ranks, (armor + internal) / 5, clamped to
            // 0..15. For example, front armor 40 with internal 20 gives rank 12, and rear armor 70
            // with internal 20 gives 18, which is capped to 15. In Mercenaries a set 0x800 bit
            // keeps the stored ranks, and the bit is set after computing them; other games always
            // recompute.
            if (!l_mercs || (l_flags & 0x800) == 0)
            {
                l_flags &= (int)0xFF00;

                int l_rank = (l_section.m_armor[0] + l_section.m_internal) / 5;

                if (l_rank > 15)
                    l_rank = 15;
                else if (l_rank < 1)
                    l_rank = 0;

                l_flags |= l_rank;

                l_rank = (l_section.m_armor[1] + l_section.m_internal) / 5;

                if (l_rank > 15)
                    l_rank = 15;
                else if (l_rank < 1)
                    l_rank = 0;

                l_flags |= l_rank << 4;
                if (l_mercs) l_flags |= 0x800;
            }

            l_section.m_flags = (short)l_flags;

            // The armor multiplier is 4 under network rules, LocalArmorPerLevel for the local
            // mech, LARMOR for side 0, and OtherArmorPerLevel otherwise. Shifting left by 16 makes
            // the result fixed point; for example, armor 20 × 3 gives 60 << 16 = 3932160.
            int l_mul = CombatSession.NetRules ? 4
                : p_local ? MechConfig.LocalArmorPerLevel
                : p_side == 0 ? LARMOR : MechConfig.OtherArmorPerLevel;

            l_section.m_armor[0] = (l_section.m_armor[0] * l_mul) << 16;
            l_section.m_armor[1] = (l_section.m_armor[1] * l_mul) << 16;
            // Internal structure is converted to fixed point but is not scaled by difficulty.
            l_section.m_internal <<= 16;
        }

        int l_binsLoaded = 0;

        for (int i = 0; i < l_weaponCount; i++)
        {
            int l_off = l_weaponsAt + i * 8;
            int l_id = BitConverter.ToInt32(l_data, l_off);
            int l_hardpoint = BitConverter.ToInt32(l_data, l_off + 4);
            int l_type = l_id / 100;

            WeaponSlot l_slot = l_cfg.m_weapons[i];

            l_slot.m_status = 1;
            l_slot.m_type = l_type;
            l_slot.m_state = 1;
            l_slot.m_time = 0;
            l_slot.m_group = 0;
            l_slot.m_slotId = l_id;
            l_slot.m_binCount = 0;
            l_slot.m_binIndex = 0;
            // m_bin remembers the index of the first bin this weapon will get, which is the
            // running total of bins loaded for earlier weapons.
            l_slot.m_bin = l_binsLoaded;
            // Ammo starts at -1 for types whose volleysPerBin is -1 and at 0 otherwise. Every
            // matching bin then adds its shots.
            l_slot.m_ammo = WeaponDef.Of(l_type).m_volleysPerBin == -1 ? -1 : 0;

            int l_stored = 0;

            // Every ammo record whose value equals this weapon's id becomes a new bin, so a record
            // is loaded once for each weapon that shares its id. The total across all weapons is
            // capped at 25. Only the first 10 bin indices are kept in m_bins, while m_binCount
            // keeps counting.
            for (int a = 0; a < l_ammoBinCount && l_binsLoaded < 25; a++)
            {
                int l_aOff = l_ammoAt + a * 8;
                if (l_aOff + 8 > l_data.Length) break;

                int l_ammoId = BitConverter.ToInt32(l_data, l_aOff);
                int l_ammoValue = BitConverter.ToInt32(l_data, l_aOff + 4);

                if (l_ammoValue != l_id) continue;

                var l_bin = l_cfg.m_ammoBins[l_binsLoaded];

                l_bin.m_type = l_ammoValue / 100;
                // Shots per bin are the weapon type's volley size times its volleys per bin.
                l_bin.m_shots = (short)(WeaponDef.Of(l_bin.m_type).m_volley * WeaponDef.Of(l_bin.m_type).m_volleysPerBin);
                l_bin.m_weapon = i;
                l_bin.m_id = (short)l_ammoId;
                l_bin.m_damage = WeaponDef.Of(l_bin.m_type).m_damage;
                l_bin.m_damageFx = WeaponDef.Of(l_bin.m_type).m_damageFx;
                l_bin.m_heat = WeaponDef.Of(l_bin.m_type).m_heat;
                l_bin.m_shotHeat = WeaponDef.Of(l_bin.m_type).m_shotHeat;

                l_slot.m_ammo += l_bin.m_shots;

                if (l_stored < 10)
                    l_slot.m_bins[l_stored] = l_binsLoaded;

                l_stored++;
                l_slot.m_binCount++;
                l_binsLoaded++;
            }

            // In Mercenaries, bits 8–11 of the second int hold the fire group, and values above 4
            // become 0. The int is then ignored as a hardpoint, so the slot scan below decides it.
            if (l_mercs)
            {
                int l_group = (l_hardpoint & 0xF00) >> 8;

                l_slot.m_group = l_group > 4 ? 0 : l_group;
                l_hardpoint = -1;
            }

            if (l_hardpoint > -1)
            {
                l_slot.m_hardpoint = l_hardpoint;
                continue;
            }

            // Scans all 96 slot words for one equal to the weapon id; the last match wins.
            // Sections 7 and 6 map to hardpoints 3 and 1, and every other section maps to its own
            // index. With no match, the hardpoint is left as it was.
            for (int j = 0; j < 8; j++)
                for (int k = 0; k < 12; k++)
                    if (BitConverter.ToUInt16(l_data, l_sectionsAt + j * 40 + 12 + k * 2) == l_id)
                        l_slot.m_hardpoint = j == 7 ? 3 : j == 6 ? 1 : j;
        }

        int l_speed = BitConverter.ToInt32(l_data, 4);

        l_cfg.m_kph = l_speed;
        // Top speed is speed × 6913688 / 65536, which is about 105.5 per unit. For example, speed
        // 64 gives 442476032 >> 16 = 6751.
        l_cfg.m_topSpeed = (int)((l_speed * 6913688L) >> 16);
        l_cfg.m_tons = BitConverter.ToInt32(l_data, 0);
        l_cfg.m_weaponCount = l_weaponCount;
        l_cfg.m_ammoBinCount = l_ammoBinCount;

        // The cooling multiplier starts at 50. The extra-cold case below -99 applies only in Ghost
        // Bears Legacy; other games fall through to the -30 test. For example, a local mech at
        // skill 0 and -50 degrees gets 50 × 1.4 × 2 = 140, so a cooling field of 10 gives 1400.
        double l_coolingMul = 50;
        bool l_ice = MechWarriorGames.IsGhostBearsLegacy && p_temperature < -99;

        if (p_local)
        {
            switch (p_enemySkill)
            {
                case 0:
                    l_coolingMul *= 1.4;
                    if (l_ice) l_coolingMul *= 5;
                    else if (p_temperature < -30) l_coolingMul *= 2;
                    break;
                case 1:
                    // Skill 1 replaces the multiplier instead of scaling it, and any skill outside
                    // 0–2 leaves it at 50.
                    if (l_ice) l_coolingMul = 5 * 50;
                    else if (p_temperature < -30) l_coolingMul = 2 * 50;
                    else if (p_temperature > 50) l_coolingMul = 0.9 * 50;
                    break;
                case 2:
                    l_coolingMul *= 0.9;
                    if (l_ice) l_coolingMul *= 5;
                    else if (p_temperature < -30) l_coolingMul *= 1.5;
                    else if (p_temperature > 50) l_coolingMul *= 0.8;
                    break;
            }
        }
        else
        {
            if (l_ice) l_coolingMul *= 5;
            else if (p_temperature < -30) l_coolingMul *= 2;
            else if (p_temperature > 50) l_coolingMul *= 0.9;
        }

        l_cfg.m_cooling = (int)(BitConverter.ToInt32(l_data, 12) * l_coolingMul);

        int l_jumps = BitConverter.ToInt32(l_data, 8);

        // Jump fuel is -2 for no jump jets, -1 for a negative count, and 1810 otherwise. Thrust is
        // 7760 × (jumps / speed in 16.16) >> 16. For example, 4 jets at speed 64 give a fraction
        // of 4096 and a thrust of 485. Speed 0 gives thrust 0.
        if (l_jumps == 0)
        {
            l_cfg.m_jumpFuel = -2;
        }
        else if (l_jumps < 0)
        {
            l_cfg.m_jumpFuel = -1;
        }
        else
        {
            l_cfg.m_jumpFuel = 1810;
            l_cfg.m_jumpJets = l_jumps;

            int l_speedFraction = l_speed != 0 ? (int)(((long)l_jumps << 16) / l_speed) : 0;

            l_cfg.m_jumpThrust = (int)((7760L * l_speedFraction) >> 16);
        }

        return l_cfg;
    }

    /// <summary>
    /// Titanium-format parser. It reads armor as floats for a player mech or as unsigned ints
    /// otherwise, and it reads a heat-sink type after the ammo records. Ammo is grouped into one
    /// pool per ammo type instead of being tied to individual weapons. It always rewrites the
    /// static multipliers; a skill outside 0–2 leaves the defaults, OARMOR 4 and LENEMY 4.
    /// </summary>
    public static MechConfig ParseTitanium(byte[] p_data, bool p_local, int p_side,
        int p_enemySkill, int p_temperature, bool p_playerMek)
    {
        float OARMOR = 4f, LENEMY = 4f;
        int LARMOR = 3;

        switch (p_enemySkill)
        {
            case 0:
                OARMOR = 1f; LARMOR = 3; LENEMY = 4f;
                break;
            case 1:
                OARMOR = 3f; LARMOR = 3;
                break;
            case 2:
                OARMOR = 4f; LARMOR = 4; LENEMY = 4f;
                break;
        }

        MechConfig.LocalArmorPerLevel = (int)LENEMY;
        MechConfig.OtherArmorPerLevel = (int)OARMOR;

        byte[] l_data = p_data;

        if (l_data == null || l_data.Length < 24 + 320)
            return null;

        MechConfig l_cfg = new MechConfig();

        // The weapon count is capped at 14 here and clamped to the room in the data below, where a
        // negative count also becomes 0.
        int l_weaponCount = BitConverter.ToInt32(l_data, 16);
        if (l_weaponCount > 14) l_weaponCount = 14;
        int l_ammoBinCount = BitConverter.ToInt32(l_data, 20);

        int l_sectionsAt = 24;
        int l_weaponsAt = l_sectionsAt + 8 * 40;
        l_weaponCount = Math.Max(0, Math.Min(l_weaponCount, (l_data.Length - l_weaponsAt) / 8));
        int l_ammoAt = l_weaponsAt + l_weaponCount * 8;
        l_ammoBinCount = Math.Max(0, Math.Min(l_ammoBinCount, (l_data.Length - l_ammoAt) / 8));
        int l_heatSinkAt = l_ammoAt + l_ammoBinCount * 8;
        // The heat-sink type is the int 34 bytes past the end of the ammo records. It is read only
        // if 38 bytes fit there, and otherwise stays at the MechConfig default.
        if (l_heatSinkAt + 38 <= l_data.Length)
            SimExt.X(l_cfg).m_heatSinkType = BitConverter.ToInt32(l_data, l_heatSinkAt + 34);

        l_cfg.m_value = GetMechValueTitanium(l_data, l_weaponCount);

        for (int i = 0; i < 8; i++)
        {
            int l_off = l_sectionsAt + i * 40;
            MechSection l_section = l_cfg.m_sections[i];

            float l_armorA, l_armorB, l_internal;

            if (p_playerMek)
            {
                l_armorA = BitConverter.ToSingle(l_data, l_off);
                l_armorB = BitConverter.ToSingle(l_data, l_off + 4);
                l_internal = BitConverter.ToSingle(l_data, l_off + 8);
            }
            else
            {
                // Unsigned ints are widened to float so that both armor encodings share the
                // arithmetic below.
                l_armorA = BitConverter.ToUInt32(l_data, l_off);
                l_armorB = BitConverter.ToUInt32(l_data, l_off + 4);
                l_internal = BitConverter.ToUInt32(l_data, l_off + 8);
            }

            for (int j = 0; j < 12; j++)
            {
                int l_item = BitConverter.ToUInt16(l_data, l_off + 12 + j * 2);
                l_section.m_slots[j] = l_item;

                if (l_item > 6999 && l_item < 7050)
                    l_cfg.m_flags |= 0x10;
            }

            l_section.m_slotCount = BitConverter.ToInt16(l_data, l_off + 36);

            int l_flags = BitConverter.ToInt16(l_data, l_off + 38);

            // A set 0x800 bit means the ranks are already stored. When the bit is clear, the high
            // byte is kept, 0x800 is set, and both ranks are recomputed.
            if ((l_flags & 0x800) == 0)
            {
                l_flags = (l_flags & 0xFF00) | 0x800;

                // Float ranks are truncated after dividing; for example, armor 12.5 with internal
                // 20 gives 6.5, which becomes rank 6.
                int l_rank = (int)((l_armorA + l_internal) / 5f);

                if (l_rank > 15) l_rank = 15;
                else if (l_rank < 1) l_rank = 0;

                l_flags |= l_rank;

                l_rank = (int)((l_armorB + l_internal) / 5f);

                if (l_rank > 15) l_rank = 15;
                else if (l_rank < 1) l_rank = 0;

                l_flags |= l_rank << 4;
            }

            l_section.m_flags = (short)l_flags;

            float l_mul = CombatSession.NetRules ? 4f
                : p_local ? LENEMY : p_side == 0 ? LARMOR : OARMOR;

            // Scales by 65536 to get 16.16 fixed point; for example, armor 12.5 × 4 gives 50 ×
            // 65536 = 3276800.
            l_section.m_armor[0] = (int)(l_armorA * l_mul * 65536f);
            l_section.m_armor[1] = (int)(l_armorB * l_mul * 65536f);
            l_section.m_internal = (int)(l_internal * 65536f);
        }

        int l_binsLoaded = 0;

        {
            // Every ammo record is loaded, not only those matching a weapon, up to 25 bins. i and
            // l_binsLoaded advance together, so each bin's index equals its record index.
            for (int i = 0; i < l_ammoBinCount && l_binsLoaded < 25; i++, l_binsLoaded++)
            {
                int l_off = l_ammoAt + i * 8;

                if (l_off + 8 > l_data.Length) break;

                var l_bin = l_cfg.m_ammoBins[l_binsLoaded];

                l_bin.m_type = (ushort)(BitConverter.ToInt32(l_data, l_off + 4) / 100);
                WeaponDef l_def = WeaponDef.Of(l_bin.m_type);
                l_bin.m_shots = (short)(l_def.m_volleysPerBin * l_def.m_volley);
                l_bin.m_id = (short)BitConverter.ToInt32(l_data, l_off);
                l_bin.m_damage = l_def.m_damage;
                l_bin.m_damageFx = l_def.m_damageFx;
                l_bin.m_heat = l_def.m_heat;
                l_bin.m_shotHeat = l_def.m_shotHeat;

                // Finds the pool for this ammo type or opens a new one. The first bin of a type
                // becomes the pool's current bin. Each bin adds its shots to the pool and appends
                // its index to the pool's item list.
                int l_pool = -1;

                for (int j = 0; j < SimExt.X(l_cfg).m_poolCount; j++)
                    if (SimExt.X(l_cfg).m_pools[j].m_class == l_bin.m_type) { l_pool = j; break; }

                if (l_pool < 0)
                {
                    l_pool = SimExt.X(l_cfg).m_poolCount++;

                    var l_poolCopy = SimExt.X(l_cfg).m_pools[l_pool];

                    l_poolCopy.m_class = l_bin.m_type; l_poolCopy.m_shots = 0;
                    l_poolCopy.m_itemCount = 0; l_poolCopy.m_itemIndex = 0;
                    l_poolCopy.m_current = l_binsLoaded;
                }

                var l_poolSlot = SimExt.X(l_cfg).m_pools[l_pool];

                SimExt.X(l_bin).m_pool = l_pool;

                l_poolSlot.m_shots += l_bin.m_shots;
                l_poolSlot.m_items[l_poolSlot.m_itemCount++] = l_binsLoaded;
            }
        }
        l_cfg.m_ammoBinCount = l_ammoBinCount;

        for (int i = 0; i < l_weaponCount; i++)
        {
            int l_off = l_weaponsAt + i * 8;
            int l_id = BitConverter.ToInt32(l_data, l_off);
            int l_type = l_id / 100;

            WeaponSlot l_slot = l_cfg.m_weapons[i];

            l_slot.m_status = 1;
            l_slot.m_type = l_type;
            l_slot.m_state = 1;
            l_slot.m_slotId = l_id;
            SimExt.X(l_slot).m_destroyed = false;
            l_slot.m_time = 0;
            l_slot.m_group = 0;

            // 9999 means no pool was found. A weapon whose type uses ammo (volleysPerBin > 0) but
            // has no pool is marked with state -1.
            SimExt.X(l_slot).m_pool = 9999;

            for (int j = 0; j < SimExt.X(l_cfg).m_poolCount; j++)
                if (SimExt.X(l_cfg).m_pools[j].m_class == l_type) { SimExt.X(l_slot).m_pool = j; break; }

            if (SimExt.X(l_slot).m_pool == 9999 && WeaponDef.Of(l_type).m_volleysPerBin > 0)
                l_slot.m_state = -1;

            // The fire group is bits 8–11 of the second int; for example, 0x0300 gives group 3,
            // and groups above 4 become 0.
            int l_group = (BitConverter.ToInt32(l_data, l_off + 4) & 0xF00) >> 8;

            if (l_group > 4) l_group = 0;

            l_slot.m_group = l_group;

            for (int j = 0; j < 8; j++)
                for (int k = 0; k < 12; k++)
                    if (BitConverter.ToUInt16(l_data, l_sectionsAt + j * 40 + 12 + k * 2) == l_id)
                        l_slot.m_hardpoint = j == 7 ? 3 : j == 6 ? 1 : j;
        }

        int l_speed = BitConverter.ToInt32(l_data, 4);

        l_cfg.m_kph = l_speed;
        l_cfg.m_topSpeed = (int)((l_speed * 6913688L) >> 16);
        l_cfg.m_tons = BitConverter.ToInt32(l_data, 0);
        l_cfg.m_weaponCount = l_weaponCount;

        // This multiplier is scaled by 50 afterwards, so the same rules as Parse give the same
        // values; for example, 1.4 × 2 × 50 = 140.
        double l_coolingMul = 1;

        if (p_local)
        {
            switch (p_enemySkill)
            {
                case 0:
                    l_coolingMul *= 1.4;
                    if (p_temperature < -99) l_coolingMul *= 5;
                    else if (p_temperature < -30) l_coolingMul *= 2;
                    break;
                case 1:
                    if (p_temperature < -99) l_coolingMul = 5;
                    else if (p_temperature < -30) l_coolingMul = 2;
                    else if (p_temperature > 50) l_coolingMul = 0.9;
                    break;
                case 2:
                    l_coolingMul *= 0.9;
                    if (p_temperature < -99) l_coolingMul *= 5;
                    else if (p_temperature < -30) l_coolingMul *= 1.5;
                    else if (p_temperature > 50) l_coolingMul *= 0.8;
                    break;
            }
        }
        else
        {
            if (p_temperature < -99) l_coolingMul = 5;
            else if (p_temperature < -30) l_coolingMul = 2;
            else if (p_temperature > 50) l_coolingMul = 0.9;
        }

        double l_cooling = BitConverter.ToInt32(l_data, 12) * l_coolingMul * 50;

        // A heat-sink type of 1 or 2 multiplies cooling by that number, and any other value leaves
        // it unchanged. For example, a cooling field of 10 with multiplier 1 and type 2 gives 10 ×
        // 50 × 2 = 1000.
        if (SimExt.X(l_cfg).m_heatSinkType > 0 && SimExt.X(l_cfg).m_heatSinkType < 3)
            l_cooling *= SimExt.X(l_cfg).m_heatSinkType;

        l_cfg.m_cooling = (int)l_cooling;

        int l_jumps = BitConverter.ToInt32(l_data, 8);

        if (l_jumps == 0)
        {
            l_cfg.m_jumpFuel = -2;
        }
        else if (l_jumps < 0)
        {
            l_cfg.m_jumpFuel = -1;
        }
        else
        {
            l_cfg.m_jumpFuel = 1810;
            l_cfg.m_jumpJets = l_jumps;
            // This is a float form of Parse's thrust. For 4 jets at speed 64 it gives 0.1184 ×
            // 0.0625 × 65536 ≈ 484.97, which truncates to 484 where Parse gives 485.
            l_cfg.m_jumpThrust = (int)(0.1184f * ((float)l_jumps / (float)l_speed) * 65536f);
        }

        return l_cfg;
    }

    /// <summary>
    /// Mercenaries parser, with integer armor or with float armor truncated to int when
    /// p_playerFloats is set. It also records whether the bytes came from a file, a trailer name
    /// and five values after the ammo, and the six header ints. Ammo pooling and weapon linking
    /// follow ParseTitanium, but cooling uses integer multipliers and has no heat-sink factor.
    /// </summary>
    public static MechConfig ParseMercs(byte[] p_data, bool p_local, int p_side, int p_enemySkill,
        int p_temperature, string p_configName, bool p_fromFile, bool p_playerFloats)
    {
        int OARMOR = 3, LARMOR = 3, LENEMY = 4;

        switch (p_enemySkill)
        {
            case 0: OARMOR = 1; LARMOR = 3; LENEMY = 4; break;
            case 1: OARMOR = 3; LARMOR = 3; LENEMY = 4; break;
            case 2: OARMOR = 4; LARMOR = 4; LENEMY = 4; break;
        }

        MechConfig.LocalArmorPerLevel = LENEMY;
        MechConfig.OtherArmorPerLevel = OARMOR;

        byte[] l_data = p_data;

        if (l_data == null || l_data.Length < 24 + 320)
            return null;

        MechConfig l_cfg = new MechConfig();

        // A "USR" tag at characters 5–7 of the config name turns off SaveConfigsAtEnd for the rest
        // of the run.
        if (ConfigTag(p_configName, "USR"))
            SaveConfigsAtEnd = false;

        SimExt.X(l_cfg).m_fromFile = p_fromFile;

        if (p_fromFile)
            SimExt.X(l_cfg).m_configName = p_configName;

        int l_weaponCount = Math.Min(BitConverter.ToInt32(l_data, 16), 14);
        int l_ammoBinCount = BitConverter.ToInt32(l_data, 20);

        int l_sectionsAt = 24;
        int l_weaponsAt = l_sectionsAt + 8 * 40;
        l_weaponCount = Math.Max(0, Math.Min(l_weaponCount, (l_data.Length - l_weaponsAt) / 8));
        int l_ammoAt = l_weaponsAt + l_weaponCount * 8;
        l_ammoBinCount = Math.Max(0, Math.Min(l_ammoBinCount, (l_data.Length - l_ammoAt) / 8));
        int l_after = l_ammoAt + Math.Max(l_ammoBinCount, 0) * 8;

        if (l_after < l_data.Length)
        {
            // The trailer name is ASCII bytes read up to a NUL, the end of the data, or 30 bytes,
            // whichever comes first.
            int l_name = l_after;
            while (l_name < l_data.Length && l_name < l_after + 30 && l_data[l_name] != 0) l_name++;
            SimExt.X(l_cfg).m_trailerName = Encoding.ASCII.GetString(l_data, l_after, l_name - l_after);

            // The five trailer ints follow the 30-byte name field at +30, +34 and so on up to +46.
            // Each is read only if all of its 4 bytes are present.
            for (int i = 0; i < 5 && l_after + 30 + i * 4 + 4 <= l_data.Length; i++)
                SimExt.X(l_cfg).m_trailerValues[i] = BitConverter.ToInt32(l_data, l_after + 30 + i * 4);
        }

        for (int i = 0; i < 6; i++)
            SimExt.X(l_cfg).m_headerValues[i] = BitConverter.ToInt32(l_data, i * 4);

        l_cfg.m_value = GetMechValueTitanium(l_data, l_weaponCount, MercsWeaponValues);

        for (int i = 0; i < 8; i++)
        {
            int l_off = l_sectionsAt + i * 40;
            MechSection l_section = l_cfg.m_sections[i];

            int l_armorA, l_armorB, l_internal;

            if (p_playerFloats)
            {
                // The float values are truncated toward zero, so 12.9 becomes armor 12.
                l_armorA = (int)BitConverter.ToSingle(l_data, l_off);
                l_armorB = (int)BitConverter.ToSingle(l_data, l_off + 4);
                l_internal = (int)BitConverter.ToSingle(l_data, l_off + 8);
            }
            else
            {
                l_armorA = BitConverter.ToInt32(l_data, l_off);
                l_armorB = BitConverter.ToInt32(l_data, l_off + 4);
                l_internal = BitConverter.ToInt32(l_data, l_off + 8);
            }

            for (int j = 0; j < 12; j++)
            {
                int l_item = BitConverter.ToUInt16(l_data, l_off + 12 + j * 2);
                l_section.m_slots[j] = l_item;

                if (l_item >= 7000 && l_item < 7050)
                    l_cfg.m_flags |= 0x10;
            }

            l_section.m_slotCount = BitConverter.ToInt16(l_data, l_off + 36);

            int l_flags = BitConverter.ToInt16(l_data, l_off + 38);

            if ((l_flags & 0x800) == 0)
            {
                l_flags = (l_flags & 0xFF00) | 0x800;

                int l_rank = (l_armorA + l_internal) / 5;

                if (l_rank > 15) l_rank = 15;
                else if (l_rank < 1) l_rank = 0;

                l_flags |= l_rank;

                l_rank = (l_armorB + l_internal) / 5;

                if (l_rank > 15) l_rank = 15;
                else if (l_rank < 1) l_rank = 0;

                l_flags |= l_rank << 4;
            }

            l_section.m_flags = (short)l_flags;

            int l_mul = CombatSession.NetRules ? 4
                : p_local ? LENEMY : p_side == 0 ? LARMOR : OARMOR;

            l_section.m_armor[0] = (l_armorA * l_mul) << 16;
            l_section.m_armor[1] = (l_armorB * l_mul) << 16;
            l_section.m_internal = l_internal << 16;
        }

        int l_binsLoaded = 0;

        // Builds pools the same way as ParseTitanium: one per ammo type, with shot totals and bin
        // indices, at most 25 bins.
        for (int i = 0; i < l_ammoBinCount && l_binsLoaded < 25; i++, l_binsLoaded++)
        {
            int l_off = l_ammoAt + i * 8;
            if (l_off + 8 > l_data.Length) break;

            var l_bin = l_cfg.m_ammoBins[l_binsLoaded];

            l_bin.m_type = (ushort)(BitConverter.ToInt32(l_data, l_off + 4) / 100);
            WeaponDef l_def = WeaponDef.Of(l_bin.m_type);
            l_bin.m_shots = (short)(l_def.m_volley * l_def.m_volleysPerBin);
            l_bin.m_id = (short)BitConverter.ToInt32(l_data, l_off);
            l_bin.m_damage = l_def.m_damage;
            l_bin.m_damageFx = l_def.m_damageFx;
            l_bin.m_heat = l_def.m_heat;
            l_bin.m_shotHeat = l_def.m_shotHeat;

            SimExt.X(l_bin).m_pool = 0;

            int l_pool = -1;

            for (int j = 0; j < SimExt.X(l_cfg).m_poolCount; j++)
                if (SimExt.X(l_cfg).m_pools[j].m_class == l_bin.m_type) { l_pool = j; break; }

            if (l_pool < 0)
            {
                l_pool = SimExt.X(l_cfg).m_poolCount++;

                var l_poolCopy = SimExt.X(l_cfg).m_pools[l_pool];

                l_poolCopy.m_class = l_bin.m_type; l_poolCopy.m_shots = 0;
                l_poolCopy.m_itemCount = 0; l_poolCopy.m_itemIndex = 0;
                l_poolCopy.m_current = l_binsLoaded;
            }

            var l_poolSlot = SimExt.X(l_cfg).m_pools[l_pool];

            l_poolSlot.m_shots += l_bin.m_shots;
            l_poolSlot.m_items[l_poolSlot.m_itemCount++] = l_binsLoaded;
        }
        l_cfg.m_ammoBinCount = l_ammoBinCount;

        for (int i = 0; i < l_weaponCount; i++)
        {
            int l_off = l_weaponsAt + i * 8;
            int l_id = BitConverter.ToInt32(l_data, l_off);
            int l_type = l_id / 100;

            WeaponSlot l_slot = l_cfg.m_weapons[i];

            l_slot.m_status = 1;
            l_slot.m_type = l_type;
            l_slot.m_state = 1;
            l_slot.m_slotId = l_id;
            SimExt.X(l_slot).m_destroyed = false;
            l_slot.m_time = 0;
            l_slot.m_volley = 0;
            // When NetRespawnKeepsGroups is set, the group from the record is not applied and
            // m_group is left untouched.
            if (!ConfigExt.NetRespawnKeepsGroups) l_slot.m_group = 0;

            SimExt.X(l_slot).m_pool = 9999;

            for (int j = 0; j < SimExt.X(l_cfg).m_poolCount; j++)
                if (SimExt.X(l_cfg).m_pools[j].m_class == l_type) { SimExt.X(l_slot).m_pool = j; break; }

            if (SimExt.X(l_slot).m_pool == 9999 && WeaponDef.Of(l_type).m_volleysPerBin > 0)
                l_slot.m_state = -1;

            int l_group = (BitConverter.ToInt32(l_data, l_off + 4) & 0xF00) >> 8;
            if (l_group > 4) l_group = 0;
            if (!ConfigExt.NetRespawnKeepsGroups) l_slot.m_group = l_group;

            for (int j = 0; j < 8; j++)
                for (int k = 0; k < 12; k++)
                    if (BitConverter.ToUInt16(l_data, l_sectionsAt + j * 40 + 12 + k * 2) == l_id)
                        l_slot.m_hardpoint = j == 7 ? 3 : j == 6 ? 1 : j;
        }

        int l_speed = BitConverter.ToInt32(l_data, 4);

        l_cfg.m_kph = l_speed;
        l_cfg.m_topSpeed = (int)((l_speed * 6913688L) >> 16);
        l_cfg.m_tons = BitConverter.ToInt32(l_data, 0);
        l_cfg.m_weaponCount = l_weaponCount;

        // These integer values mirror Parse's 50 × factor: 70 is 50 × 1.4 and 45 is 50 × 0.9.
        // Skill 2 truncates, so at -50 degrees it gives 45 × 1.5 = 67, and above 50 degrees it
        // gives 36.
        int l_coolingMul = 50;

        if (p_local)
        {
            switch (p_enemySkill)
            {
                case 0:
                    l_coolingMul = 70;
                    if (p_temperature < -99) l_coolingMul *= 5;
                    else if (p_temperature < -30) l_coolingMul *= 2;
                    break;
                case 1:
                    if (p_temperature < -99) l_coolingMul = 250;
                    else if (p_temperature < -30) l_coolingMul = 100;
                    else if (p_temperature > 50) l_coolingMul = 45;
                    break;
                case 2:
                    l_coolingMul = 45;
                    if (p_temperature < -99) l_coolingMul *= 5;
                    else if (p_temperature < -30) l_coolingMul = (int)(l_coolingMul * 1.5);
                    else if (p_temperature > 50) l_coolingMul = (int)(l_coolingMul * 0.8);
                    break;
            }
        }
        else
        {
            if (p_temperature < -99) l_coolingMul = 250;
            else if (p_temperature < -30) l_coolingMul = 100;
            else if (p_temperature > 50) l_coolingMul = 45;
        }

        l_cfg.m_cooling = BitConverter.ToInt32(l_data, 12) * l_coolingMul;

        int l_jumps = BitConverter.ToInt32(l_data, 8);

        if (l_jumps == 0)
        {
            l_cfg.m_jumpFuel = -2;
        }
        else if (l_jumps < 0)
        {
            l_cfg.m_jumpFuel = -1;
        }
        else
        {
            l_cfg.m_jumpFuel = 1810;
            l_cfg.m_jumpJets = l_jumps;

            int l_speedFraction = l_speed != 0 ? (int)(((long)l_jumps << 16) / l_speed) : 0;

            l_cfg.m_jumpThrust = (int)((7760L * l_speedFraction) >> 16);
        }

        return l_cfg;
    }

    /// <summary>
    /// True when characters 5–7 of the config name equal the tag, ignoring case; for example,
    /// "ABCDEplr" has the tag "PLR". Null or names shorter than 8 characters never match.
    /// </summary>
    private static bool ConfigTag(string p_config, string p_tag)
    {
        return p_config != null && p_config.Length >= 8
            && string.Equals(p_config.Substring(5, 3), p_tag, StringComparison.OrdinalIgnoreCase);
    }

    private static int[] ArmamentWorth => Demech2.SimTables.ArmamentWorth;

    /// <summary>
    /// Builds a fresh (code, weight, count) grid on every call. GetMechValue increments the count
    /// column, so a shared grid would carry counts from one mech to the next.
    /// </summary>
    private static int[,] SlotWorthGrid()
    {
        var l_rows = Demech2.SimTables.SlotWorth;
        var l_grid = new int[l_rows.Length, 3];
        for (int i = 0; i < l_rows.Length; i++)
        {
            l_grid[i, 0] = l_rows[i].code;
            l_grid[i, 1] = l_rows[i].weight;
            l_grid[i, 2] = l_rows[i].startCount;
        }
        return l_grid;
    }

    /// <summary>
    /// Base-format value, counting at most 10 weapons.
    /// </summary>
    private static int GetMechValue(byte[] p_data, int p_weaponCount)
        => GetMechValue(p_data, p_weaponCount, SlotWorthGrid(), ArmamentWorth, 10);

    private static int GetMechValueTitanium(byte[] p_data, int p_weaponCount, int[] p_values = null)
    {
        // Thresholds ascend so that GetMechValue can scan from the top. Row 21's count turns on
        // doubling of the slot bonus, and rows 21 and 22 are never weighted, because the weight
        // loop starts at row 20.
        int[,] l_kinds =
        {
            { 7000, 1, 0 }, { 7050, 1, 0 }, { 7100, -60, 0 }, { 7150, -60, 0 }, { 7200, -50, 0 },
            { 7250, 1, 0 }, { 7300, 1, 0 }, { 7350, 1, 0 }, { 7400, 1, 0 }, { 7450, 1, 0 },
            { 7500, 1, 0 }, { 7550, 1, 0 }, { 7600, 1, 0 }, { 7650, 1, 0 }, { 7700, 2, 0 },
            { 7750, 0, 0 }, { 7800, 2, 0 }, { 7850, 3, 0 }, { 7900, 2, 0 },
            { 8000, 1, 0 },
            { 8500, 1, 0 },
            { 9000, 0, 0 },
            { 9500, 0, 0 }
        };
        return GetMechValue(p_data, p_weaponCount, l_kinds, p_values ?? TitaniumWeaponValues, 14);
    }

    /// <summary>
    /// Scores a record in a ushort, so the total wraps modulo 65536. It starts from tonnage. For
    /// each section, each slot up to the stored slot count adds the section's two armor ints and is
    /// counted under the highest kind it exceeds. The weights, the slot bonus and the armor total
    /// are then added using the counts gathered so far, so earlier sections add again on later
    /// passes. It needs at least 23 kind rows.
    /// </summary>
    private static int GetMechValue(byte[] p_data, int p_weaponCount, int[,] kinds, int[] p_weaponValues, int p_maxWeapons)
    {
        int l_tons = BitConverter.ToInt32(p_data, 0);
        ushort l_worth = (ushort)l_tons;

        int l_counted = 0;
        int l_criticalTotal = 0;

        for (int sec = 0; sec < 8; sec++)
        {
            int l_off = 24 + sec * 40;

            int l_slots = BitConverter.ToInt16(p_data, l_off + 36);

            for (int j = 0; j < l_slots; j++)
            {
                l_criticalTotal += BitConverter.ToInt32(p_data, l_off) + BitConverter.ToInt32(p_data, l_off + 4);

                // Slots past the 12 stored words count as item 0.
                int l_item = j < 12 ? BitConverter.ToUInt16(p_data, l_off + 12 + j * 2) : 0;

                // An item must strictly exceed a row's code to be counted; with the Titanium
                // table, items of 7000 or below are not counted.
                for (int k = 22; k >= 0; k--)
                    if (l_item > kinds[k, 0]) { kinds[k, 2]++; l_counted++; break; }
            }

            for (int k = 20; k >= 0; k--)
            {
                if (kinds[k, 2] == 0) continue;

                // Negative weights subtract |weight| × count, and positive weights add weight ×
                // count × tons. For example, two items in a weight-2 row of a 50-ton mech add 200.
                if (kinds[k, 1] < 0) l_worth -= (ushort)(-kinds[k, 1] * kinds[k, 2]);
                else l_worth += (ushort)(kinds[k, 1] * kinds[k, 2] * l_tons);
            }

            l_worth += (ushort)(kinds[21, 2] != 0 ? l_counted * 2 : l_counted);
            l_worth += (ushort)l_criticalTotal;
            l_worth += (ushort)BitConverter.ToInt32(p_data, l_off + 8);
        }

        int l_at = 24 + 8 * 40;

        // Each weapon adds the table entry at id / 100; for example, id 1205 adds
        // TitaniumWeaponValues[12] = 42. The loop stops at the weapon count, the cap, or the end
        // of the data.
        for (int i = 0; i < p_weaponCount && i < p_maxWeapons && l_at + i * 8 + 4 <= p_data.Length; i++)
        {
            int l_code = BitConverter.ToInt32(p_data, l_at + i * 8) / 100;
            if (l_code >= 0 && l_code < p_weaponValues.Length) l_worth += (ushort)p_weaponValues[l_code];
        }

        return l_worth;
    }

    /// <summary>
    /// The file name is the first 8 characters of the config, with ".mek" added when it has no dot.
    /// An "STD" tag under Titanium or Mercenaries skips the loose file. IO and access errors fall
    /// through to the archive. p_fromFile is true only when the loose file was read.
    /// </summary>
    private static byte[] Read(Player p_player, out bool p_fromFile)
    {
        p_fromFile = false;

        string l_name = p_player.m_config.Length > 8 ? p_player.m_config.Substring(0, 8) : p_player.m_config;

        if (l_name.IndexOf('.') < 0)
            l_name += ".mek";

        bool local = ConfigTag(p_player.m_config, "STD");

        if (!((Titanium || Mercs) && local))
        {
            try
            {
                string l_path = System.IO.Path.Combine(GameFiles.MekFolder, l_name);

                if (GameFs.FileExists(l_path))
                {
                    p_fromFile = true;
                    return GameFs.ReadAllBytes(l_path);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        int l_resource = p_player.m_mekId;

        // In Mercenaries, a mek id of -1 is looked up by name as resource type 6 in the archive
        // project.
        if (Mercs && l_resource == -1 && MWImporter.MWArchive.Instance.Prj != null)
            l_resource = MWImporter.MWArchive.Instance.Prj.FindResourceIdByName(6, p_player.m_config.Length > 8 ? p_player.m_config.Substring(0, 8) : p_player.m_config);

        // A missing resource (0 or less) returns null, which Load logs as a warning.
        if (l_resource <= 0) return null;

        return PrjCache.Resource(MWImporter.MWArchive.Instance.Prj, "MEK", l_resource);
    }

    /// The computer skill byte ([5]) of "mw2dif.cfg"; 0 when the file is missing or too short.
    public static int DifficultyEnemySkill()
    {
        byte[] l_cfg = DifficultyCfg();
        return l_cfg != null && l_cfg.Length > 5 ? l_cfg[5] : 0;
    }

    public static Demech2.DifficultyCfg LoadDifficulty()
    {
        // A missing file becomes 23 zero bytes, so all flags are false and the skill is 0. At
        // returns 0 for any byte past the end of a short file. Radar is always on.
        byte[] l_cfg = DifficultyCfg() ?? new byte[23];
        byte At(int p_at) => p_at < l_cfg.Length ? l_cfg[p_at] : (byte)0;
        return new Demech2.DifficultyCfg
        {
            m_unlimitedAmmo = At(0) != 0, m_invulnerable = At(1) != 0, m_splashDamage = At(2) != 0,
            m_collisionDamage = At(3) != 0, m_heatTracking = At(4) != 0, m_enemySkill = At(5),
            m_radar = true
        };
    }

    /// <summary>
    /// Tries the sim-folder path first and then the located path. It returns the first file that
    /// exists and can be read; IO and access errors move on to the next path, and null means
    /// neither worked.
    /// </summary>
    private static byte[] DifficultyCfg()
    {
        foreach (string l_try in new[] { GameFiles.SimFile("mw2dif.cfg"), GameFiles.Locate("mw2dif.cfg") })
        {
            try { if (GameFs.FileExists(l_try)) return GameFs.ReadAllBytes(l_try); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        return null;
    }
}
