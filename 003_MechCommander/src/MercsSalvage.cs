using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The wrecks the last mission left (MercsSalvageCapture writes them), and what the unit
/// takes from them.
/// </summary>
public static class MercsSalvage
{
    /// <summary>Null when the last mission left none.</summary>
    public static List<MercsSalvageRecord> FromSim;

    /// <summary>A location's weapons are salvaged when its roll falls under this: half the time.</summary>
    const int Chance = 16384;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => FromSim = null;

    /// <summary>Puts into the unit's inventory each weapon of a wreck whose location kept some
    /// internal structure and rolled under the chance, and clears the wrecks. Returns how many
    /// weapons were taken.</summary>
    public static int Take(MercsGame game)
    {
        int taken = 0;
        if (FromSim == null) return 0;
        foreach (MercsSalvageRecord record in FromSim)
        {
            // The record keeps five letters of the config name: a stock variant's, or a user one's.
            MercsMech wreck = MercsMechs.Load(record.Mek + "std") ?? MercsMechs.Load(record.Mek + "usr");
            if (wreck == null) continue;
            MercsVariant v = wreck.Variant;
            var seen = new HashSet<int>();
            for (int i = 0; i < MercsVariant.Locations; i++)
            {
                if (record.Internal[i] <= 0 || record.Rolls[i % record.Rolls.Length] >= Chance) continue;
                // A weapon fills one or more slots of its location, each holding its code.
                for (int j = 0; j < MercsVariant.Slots; j++)
                {
                    int code = v.Criticals[i, j];
                    if (code <= 0 || System.Array.IndexOf(v.Weapons, code) < 0 || !seen.Add(code)) continue;
                    game.Weapons.Add(MercsItems.Make(code / 100, MercsItem.Weapon));
                    taken++;
                }
            }
        }
        FromSim = null;
        return taken;
    }
}
