using System;
using Demech2;

/* Extension state for shots, weapons, slots, ammo bins and configs. */
public sealed class ShotExt
{
    public int m_defFlags;
    public bool m_volleyLight;
    /// <summary>
    /// -1 means no AMS distance has been set.
    /// </summary>
    public int m_amsDistance = -1;
}

/* Per-WeaponDef flags and animation slot. */
public sealed class WeaponExt
{
    public readonly int m_flags;
    public readonly int m_animSlot;

    public WeaponExt(int p_flags, int p_animSlot)
    {
        m_flags = p_flags;
        m_animSlot = p_animSlot;
    }
}

/* A Titanium / Mercs ammo pool. */
public sealed class AmmoPool
{
    public int m_class;
    public int m_shots;
    public int m_itemCount;
    public int m_itemIndex;
    public readonly int[] m_items = new int[25];
    /// <summary>
    /// -1 means no item is selected.
    /// </summary>
    public int m_current = -1;
}

/* Slot-level enhanced state. */
public sealed class SlotExt : ICloneable
{
    public bool m_destroyed;

    public int m_catchUp;
    /// <summary>
    /// The sentinel value for a slot that has no pool.
    /// </summary>
    public const int NoPool = 9999;

    /* Titanium / Mercs ammo: the bank this slot draws from, NoPool a
     * slot with no pool. */
    public int m_pool = NoPool;

    /// <summary>
    /// A shallow copy is enough because every field is a value type.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone();
    }
}

/* Ammo bins keep a bank id they are fed from. */
public sealed class BinExt
{
    /// <summary>
    /// -1 means the bin feeds no pool, and DestroyCriticalSlotTitanium stops on it.
    /// </summary>
    public int m_pool = -1;
}

/* Config-level enhanced state. */
public sealed class ConfigExt
{
    public int m_poolCount;
    public int m_heatSinkType;
    public bool m_damperRemoved;
    /// <summary>
    /// The bit in the saved config that marks the damper as removed.
    /// </summary>
    public const ushort DamperRemovedFlag = 0x4000;
    public readonly AmmoPool[] m_pools = new AmmoPool[25];
    public string m_configName;
    public readonly int[] m_trailerValues = new int[5];
    public readonly int[] m_headerValues = new int[6];
    public string m_trailerName;
    public bool m_fromFile;
    public static bool NetRespawnKeepsGroups;

    /// <summary>
    /// All 25 pools are created up front so indexes below m_poolCount never read null.
    /// </summary>
    public ConfigExt()
    {
        for (int t_i = 0; t_i < m_pools.Length; t_i++)
        {
            m_pools[t_i] = new AmmoPool();
        }
    }
}
