/*
 * Name-keyed steering values for one mech. On the local instance, any name InputMap knows is read
 * from and written to InputMap; every other name, and every name on a non-local instance, lives in
 * this instance's dictionary. The static Local slot is never assigned by this class.
 */
using System.Collections.Generic;
using Demech2;
using UnityEngine;

/// A mech's directional input by name. The local player's comes from the input
/// devices; any other value is held here.
public sealed class PlayerSteering : IPlayerSteering
{
    private readonly bool local;
    private readonly Dictionary<string, int> values = new Dictionary<string, int>();
    public static PlayerSteering Local;

    public PlayerSteering(bool p_local)
    {
        local = p_local;
    }

    public bool IsLocal
    {
        get { return local; }
    }

    public int this[string p_name]
    {
        get
        {
            if (local && InputMap.Has(p_name))
            {
                return InputMap.Get(p_name);
            }
            int value;
            // An unset name reads as 0 without adding an entry.
            return values.TryGetValue(p_name, out value) ? value : 0;
        }

        set
        {
            if (local && InputMap.Has(p_name))
            {
                InputMap.Set(p_name, value);
                return;
            }
            // Unknown names are stored, so the next read returns this value.
            values[p_name] = value;
        }
    }

    public bool Pressed(string p_name)
    {
        // Any nonzero value counts as pressed, negative ones included.
        return this[p_name] != 0;
    }
}
