using System;
using System.IO;

/// <summary>
/// Which side built a chassis. The Mercenaries chassis table marks its Inner Sphere designs
/// (Type 1); every other chassis is a Clan design.
/// </summary>
public static class NetTechBase
{
    /// <summary>Whether the chassis (its .bwd, or its name) is an Inner Sphere design, looked up in
    /// p_table, or the Mercenaries table when that is null.</summary>
    public static bool IsInnerSphere(string p_chassis, MercsData.ChassisRow[] p_table = null)
    {
        if (string.IsNullOrEmpty(p_chassis))
            return false;
        MercsData.ChassisRow[] table;
        try
        {
            table = p_table ?? MercsData.Chassis;
        }
        catch (InvalidDataException)
        {
            // Without the table every chassis counts as Clan.
            return false;
        }
        string key = NetCatalog.ChassisKey(p_chassis);
        foreach (MercsData.ChassisRow row in table)
            if (NetCatalog.ChassisKey(row.Bwd) == key || NetCatalog.ChassisKey(row.Name) == key)
                return row.Type == 1;
        return false;
    }
}
