using System;
using System.Collections.Generic;
using Demech2;

/// <summary>The weapon roster's own light records, matched to its weapons by name.</summary>
public static class WeaponFx
{
    private static FxLight[] s_lights = new FxLight[0];

    /// <summary>Matches every weapon of the roster in play to its light record, if it has one.</summary>
    public static void Load()
    {
        WeaponDef[] defs = WeaponDef.Defs;
        Dictionary<string, FxLight> lights = FxLights.Weapons;
        s_lights = new FxLight[defs.Length];
        for (int type = 0; type < defs.Length; type++)
        {
            string name = FxLights.WeaponName(defs[type].m_name, lights.ContainsKey);
            s_lights[type] = name != null ? lights[name] : null;
        }
    }

    /// <summary>The weapon's own record; null when it has none.</summary>
    public static FxLight LightOf(int p_weaponType)
    {
        return p_weaponType >= 0 && p_weaponType < s_lights.Length ? s_lights[p_weaponType] : null;
    }

    public static bool IsPpc(int p_weaponType)
    {
        string name = WeaponDef.Of(p_weaponType).m_name;
        return name != null && name.IndexOf("PPC", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
