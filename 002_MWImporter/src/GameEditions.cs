using System.Collections.Generic;

/// <summary>
/// The editions one by one (a second name of a value is not listed again), with the key each is
/// remembered under in the setting file.
/// </summary>
public static class GameEditions
{
    private static readonly (GameEdition Edition, string Key)[] s_editions =
    {
        (GameEdition.Classic, "Classic"),
        (GameEdition.Pentium, "Pentium"),
        (GameEdition.ThreeDfx, "3Dfx"),
        (GameEdition.S3Virge, "S3Virge"),
        (GameEdition.AtiRage, "AtiRage"),
        (GameEdition.MatroxMystique, "MatroxMystique"),
        (GameEdition.PowerVR, "PowerVR"),
        (GameEdition.Gold, "Gold"),
        (GameEdition.BattlePack, "BattlePack"),
        (GameEdition.Titanium8Bit, "Titanium8Bit"),
        (GameEdition.Titanium16Bit, "Titanium16Bit"),
        (GameEdition.Mercs3DEnhanced, "Mercs3DEnhanced"),
        (GameEdition.TitaniumNoAdvTac, "TitaniumNoAdvTac"),
        (GameEdition.TitaniumUs, "TitaniumUs"),
        (GameEdition.Mw2MwiiTitaniumEdition, "Mw2MwiiTitaniumEdition"),
        (GameEdition.MASTERS, "Masters"),
        (GameEdition.WINDOWS, "Windows"),
        (GameEdition.POWERPC, "PowerPC"),
        (GameEdition.PLAYSTATION, "PlayStation"),
        (GameEdition.SiMW, "SiMW"),
        (GameEdition.Final131, "Final131"),
        (GameEdition.Platinum, "Platinum")
    };

    /// <summary>In this order ties between equally close editions are broken.</summary>
    public static IEnumerable<GameEdition> All
    {
        get
        {
            foreach (var e in s_editions)
                yield return e.Edition;
        }
    }

    public static string Key(GameEdition p_edition)
    {
        foreach (var e in s_editions)
            if (e.Edition == p_edition)
                return e.Key;
        return ((int)p_edition).ToString();
    }

    /// <summary>The two editions whose 256-slot texture bank and folder layout differ from the rest.</summary>
    public static bool IsTitanium(GameEdition p_edition)
    {
        return p_edition == GameEdition.Titanium8Bit || p_edition == GameEdition.Titanium16Bit;
    }

    /// <summary>0 for the same edition, 1 within the Titanium or the older family, 2 across them.</summary>
    public static int Closeness(GameEdition p_a, GameEdition p_b)
    {
        if (p_a == p_b)
            return 0;
        return IsTitanium(p_a) == IsTitanium(p_b) ? 1 : 2;
    }
}
