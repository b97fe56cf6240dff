/*
 * Attaches per-object extension state to mechs, weapon slots, ammo bins, configs and shots,
 * creating it on the first X() call. Weapon definition flags and animation slot read 0 when no
 * WeaponExt is attached. The ammo helpers check a slot's pool index against the config's pool
 * count.
 */
using Demech2;

/* The extension slots on the simulation classes, created on first use. */
public static class SimExt
{
    public static MechExt X(this Mech p_mech)
    {
        return (MechExt)(p_mech.m_ext ?? (p_mech.m_ext = new MechExt()));
    }

    public static SlotExt X(this WeaponSlot p_slot)
    {
        return (SlotExt)(p_slot.m_ext ?? (p_slot.m_ext = new SlotExt()));
    }

    public static BinExt X(this AmmoBin p_bin)
    {
        return (BinExt)(p_bin.m_ext ?? (p_bin.m_ext = new BinExt()));
    }

    public static ConfigExt X(this MechConfig p_config)
    {
        return (ConfigExt)(p_config.m_ext ?? (p_config.m_ext = new ConfigExt()));
    }

    public static ShotExt X(this Shot p_shot)
    {
        return (ShotExt)(p_shot.m_ext ?? (p_shot.m_ext = new ShotExt()));
    }

    public static int Flags(this WeaponDef p_def)
    {
        // Unlike X(), these only read and never attach an extension.
        return p_def.m_ext is WeaponExt t_ext ? t_ext.m_flags : 0;
    }

    public static int AnimSlot(this WeaponDef p_def)
    {
        return p_def.m_ext is WeaponExt t_ext ? t_ext.m_animSlot : 0;
    }

    /* A weapon's ammo: Titanium counts from its bank's shot pool. */
    public static int AmmoOfEdition(this MechConfig p_config, WeaponSlot p_slot)
    {
        // Outside Titanium this is the slot's own ammo field. In Titanium it is the pool's shot
        // count, or -1 for a pool index outside the config's pool count.
        if (!EditionWeapons.Titanium)
        {
            return p_slot.m_ammo;
        }
        int t_pool = p_slot.X().m_pool;
        if (t_pool < 0 || t_pool >= p_config.X().m_poolCount)
        {
            return -1;
        }
        return p_config.X().m_pools[t_pool].m_shots;
    }

    public static bool TitaniumHasAmmo(this MechConfig p_config, WeaponSlot p_slot)
    {
        int t_pool = p_slot.X().m_pool;
        // True for a valid pool with non-zero shots, negative counts included, or for slot types
        // 20..27 and 51..60 whatever their pool.
        return (t_pool >= 0 && t_pool < p_config.X().m_poolCount && p_config.X().m_pools[t_pool].m_shots != 0)
            /* The ammo-free kinds. */
            || p_slot.m_type > 19 && p_slot.m_type < 28
            || p_slot.m_type > 50 && p_slot.m_type < 61;
    }
}
