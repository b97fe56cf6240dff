/*
 * Gathers per-mech salvage records during a mission and publishes them when it ends. Add stores
 * each mech's name prefix, title and per-section armor and internals in a shared static list;
 * Write fills each record's rolls, hands a copy to MercsSalvage.FromSim and empties the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class MercsSalvageCapture
{
    private const float WreckedAt = 0f;

    private static readonly List<MercsSalvageRecord> s_records = new List<MercsSalvageRecord>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => s_records.Clear();

    public static void Reset() => s_records.Clear();

    public static void Add(Demech2.Player p_player, Demech2.MechConfig p_config)
    {
        if (!MercsSim.Active || p_player == null || p_config == null)
        {
            return;
        }
        string mek = p_player.m_config ?? "";
        MercsSalvageRecord record = new MercsSalvageRecord
        {
            Mek = mek.Length > 5 ? mek.Substring(0, 5) : mek,
            Title = SimExt.X(p_config).m_trailerName ?? ""
        };
        // Enemy skill 0 divides armor by 1, skill 2 by 4, and any other skill by 3.
        int armorDivisor = 3;
        switch (Demech2.SimMain.g_difficulty.m_enemySkill)
        {
            case 0: armorDivisor = 1; break;
            case 2: armorDivisor = 4; break;
        }
        for (int i = 0; i < 8; i++)
        {
            Demech2.MechSection section = p_config.m_sections[i];
            // For example, 393216 divided by 65536 and then by 3 gives 2.
            float front = section.m_armor[0] / 65536f / armorDivisor;
            float rear = section.m_armor[1] / 65536f / armorDivisor;
            float internalsMax = section.m_internal / 65536f;
            // A section with no internals and either face gone counts as wrecked, so all three
            // values become zero.
            if (internalsMax <= 0f && (front <= 0f || rear <= 0f))
            {
                front = rear = internalsMax = 0f;
            }
            record.Front[i] = (int)front;
            record.Rear[i] = (int)rear;
            record.Internal[i] = (int)internalsMax;
        }
        s_records.Add(record);
    }

    public static void Write()
    {
        // Cleared first, so an empty list publishes nothing stale.
        MercsSalvage.FromSim = null;
        if (s_records.Count == 0)
        {
            return;
        }
        // Seeded from the clock, so rolls differ between runs; each roll keeps bits 16–30 of the
        // stepped value, giving 0–32767.
        uint stepping = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (MercsSalvageRecord record in s_records)
        {
            for (int i = 0; i < record.Rolls.Length; i++)
            {
                stepping = stepping * 214013 + 2531011;
                record.Rolls[i] = (int)((stepping >> 16) & 0x7FFF);
            }
        }
        MercsSalvage.FromSim = new List<MercsSalvageRecord>(s_records);
        s_records.Clear();
    }
}
