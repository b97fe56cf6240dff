using System.Collections.Generic;
using Demech2;
using static Demech2.Effects;

/// <summary>PARITY: per-slot effect behaviour beyond the base BAK effect table.</summary>
public sealed class EffectExt
{
    /// <summary>Per-slot damage rate.</summary>
    public readonly float m_damageRate;
    /// <summary>Per-slot heat rate.</summary>
    public readonly float m_heatRate;
    /// <summary><see cref="m_damageRate"/> as fixed-point, cached at table build.</summary>
    public readonly int m_damageRateFx;
    /// <summary><see cref="m_heatRate"/> as fixed-point, cached at table build.</summary>
    public readonly int m_heatRateFx;
    /// <summary>PARITY: per-slot flags.</summary>
    public readonly int m_flags;
    public EffectExt(float p_damageRate, float p_heatRate, int p_flags)
    {
        m_damageRate = p_damageRate;
        m_heatRate = p_heatRate;
        // Rates are cached as 16.16 fixed point; for example, 1/256 becomes 256, and 1/64 becomes
        // 1024.
        m_damageRateFx = (int)(p_damageRate * 65536f);
        m_heatRateFx = (int)(p_heatRate * 65536f);
        m_flags = p_flags;
    }

    /// <summary>BAK default belt entry: 1/256 damage rate, no heat, no flags.</summary>
    public static readonly EffectExt Classic = new EffectExt(1f / 256, 0, 0);
}

/// <summary>PARITY: per-slot live state beyond Shape/EffectInfo, kept on the slot instance rather than on the shared info rows.</summary>
public sealed class EffectSlotExt
{
    /// <summary>The shape this effect follows, or null.</summary>
    public Shape m_follow;
}

/// <summary>Extension accessors for effect rows and live effect slots.</summary>
public static class EffectExtensions
{
    /// <summary>The <see cref="EffectExt"/> for this table row, or <see cref="EffectExt.Classic"/> when it has none.</summary>
    public static EffectExt X(this EffectInfo p_info) => p_info.m_ext as EffectExt ?? EffectExt.Classic;

    /// <summary>The <see cref="EffectSlotExt"/> for this live slot, created on first use.</summary>
    public static EffectSlotExt X(this Effect p_effect) => (EffectSlotExt)(p_effect.m_ext ?? (p_effect.m_ext = new EffectSlotExt()));
}

/// <summary>The non-BAK effect tables and the edition-resolved <see cref="Info"/>, which falls back to the base table.</summary>
public static class EditionEffects
{
    /// <summary>Titanium effect table, one row per effect slot, with per-slot damage and heat rates.</summary>
    public static readonly EffectInfo[] TitaniumEffectInfo;

    /// <summary>GBL effect table, one row per effect slot, with per-slot damage and heat rates.</summary>
    public static readonly EffectInfo[] GblEffectInfo;

    /// <summary>Mercs: the titanium table with its own row 10.</summary>
    public static readonly EffectInfo[] MercsEffectInfo;

    /// <summary>Titanium per-slot effect radius, keyed by effect slot.</summary>
    public static readonly Dictionary<int, float> TitaniumEffectRadius;

    /// <summary>
    /// Wraps the base row together with an EffectExt that carries the rates and flags.
    /// </summary>
    private static EffectInfo E(int p_duration, int p_flash, int p_sound, int p_soundChance, int p_camera, int p_needsObject, int p_damages, float p_damageRate, float p_heatRate, int p_flags)
        => new EffectInfo(new EffectInfo(p_duration, p_flash, p_sound, p_soundChance, p_camera, p_needsObject, p_damages), true, new EffectExt(p_damageRate, p_heatRate, p_flags));

    /// <summary>PARITY(MERCS): a clone of the titanium table with row 10 replaced. Called from the static constructor once TitaniumEffectInfo is built.</summary>
    private static EffectInfo[] BuildMercsEffectInfo()
    {
        // Clone is shallow: the rows are shared with the titanium table, and only slot 10 is
        // replaced.
        EffectInfo[] infos = (EffectInfo[])TitaniumEffectInfo.Clone();
        // Same as titanium row 10 except for a nonzero damage rate (1/512).
        infos[10] = E(905, -1, 95, -1, 1, 1, 1, 0.001953125f, 0.015625f, 3);
        return infos;
    }

    /// <summary>PARITY: Titanium weapons pack.</summary>
    public static bool Titanium => EditionWeapons.Titanium;

    /// <summary>PARITY(GBL): Ghost Bears Legacy variant, outside network rules.</summary>
    public static bool Gbl => EditionHost.Variant.IsGhostBearsLegacy && !Host.Net.NetRules;

    /// <summary>PARITY(MERCS): Mercs weapons pack.</summary>
    public static bool Mercs => EditionWeapons.Mercs;

    /// <summary>True while either the titanium or the GBL table is active.</summary>
    public static bool TiFx => Titanium || Gbl;

    /// <summary>The edition-selected effect table: Mercs, then Titanium, then GBL, else the stock belt.</summary>
    public static EffectInfo[] Info => Mercs ? MercsEffectInfo : Titanium ? TitaniumEffectInfo : Gbl ? GblEffectInfo : Effects.BaseInfo;

    static EditionEffects()
    {
        TitaniumEffectInfo = new EffectInfo[]
        {
            E(271,  -1, 272,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(271,  -1, 272,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(271,  -1, 272,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(253,   1, 227,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(253,   1, 227,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E( 90,  -1, 271,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(579,   2, 256,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(398,   1, 205,  -1,   0, 1, 1, 1f / 256, 0, 0),
            E( 90,  -1, 269,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(162,  -1, 260,  10,   0, 1, 0, 1f / 256, 0, 0),
            E(905,  -1,  95,  -1,   1, 1, 1, 0,        1f / 64, 3),
            E(1810, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(398,   1, 227,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(579,   1, 267,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E( 72,  -1, 270,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E( 72,  -1, 270,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E( 72,  -1, 270,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(108,   1, 277,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(144,  -1, 273,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(362,   1, 227,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(362,   1, 227,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(579,   2, 256,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(1810, -1, 226,  -1,   1, 1, 1, 8f / 64, 1f / 64, 2),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  72, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(181,   1, 362,  -1,   1, 1, 1, 4f / 256, 0, 0),
            E(181,   1, 285,  -1,   1, 1, 1, 8f / 64, 0, 2),
        };

        GblEffectInfo = new EffectInfo[]
        {
            E(273,  -1, 251,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(273,  -1, 251,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(273,  -1, 251,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(254,   1, 210,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(254,   1, 210,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E( 91,  -1, 250,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(582,   2, 235,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(400,   1, 188,  -1,   0, 1, 1, 1f / 256, 0, 0),
            E( 91,  -1, 248,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(163,  -1, 239,  10,   0, 1, 0, 1f / 256, 0, 0),
            E(910,  -1, 467,  -1,   1, 1, 1, 1f / 512, 1f / 64, 3),
            E(1820, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(400,   1, 210,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(582,   1, 246,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E( 72,  -1, 249,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E( 72,  -1, 249,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E( 72,  -1, 249,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(109,   1, 255,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(145,  -1, 252,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(364,   1, 210,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(364,   1, 210,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(582,   2, 235,  -1,   1, 1, 1, 1f / 256, 0, 0),
            E(1820, -1, 209,  -1,   1, 1, 1, 8f / 64, 1f / 64, 2),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  72, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(  36, -1,  -1,  -1,   0, 1, 0, 1f / 256, 0, 0),
            E(254,   1, 457,  -1,   1, 1, 1, 4f / 256, 0, 0),
            E(254,   1, 465,  -1,   1, 1, 1, 32f / 256, 0, 2),
        };

        // Must run after TitaniumEffectInfo is assigned, because BuildMercsEffectInfo clones it.
        MercsEffectInfo = BuildMercsEffectInfo();

        // PARITY: per-slot effect radius for the titanium belt; slots not listed have no entry.
        TitaniumEffectRadius = new System.Collections.Generic.Dictionary<int, float>() { { 0, 282.1365f }, { 1, 282.1365f }, { 2, 282.1365f }, { 3, 564.273f }, { 4, 564.273f }, { 5, 141.06825f }, { 6, 1410.6825f }, { 7, 140.71425f }, { 8, 141.06825f }, { 9, 141.06825f }, { 10, 707.1068f }, { 11, 47.92703f }, { 12, 1410.6825f }, { 13, 1906.1377f }, { 14, 282.1365f }, { 15, 282.1365f }, { 16, 282.1365f }, { 17, 2116.0237f }, { 18, 141.06825f }, { 19, 1410.6825f }, { 20, 1410.6825f }, { 21, 1414.2136f }, { 22, 7071.068f }, { 23, 140.71425f }, { 25, 258.0097f }, { 34, 564.273f }, { 35, 1410.6825f } };
    }
}
