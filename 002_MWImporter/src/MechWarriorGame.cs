/// <summary>
/// The values are fixed because they are compared by number.
/// A second name for a value is how other files spell the same game.
/// </summary>
public enum MechWarriorGame
{
    ThirtyFirstCentury = 0,
    GhostBearsLegacy = 1,
    Mercenaries = 2,
    Interstate76 = 3,
    Interstate76Nitro = 4,

    MW2 = ThirtyFirstCentury,
    Mw2 = ThirtyFirstCentury,
    MechWarrior2 = ThirtyFirstCentury,
    GBL = GhostBearsLegacy,
    GhostBear = GhostBearsLegacy,
    Mercs = Mercenaries,
    MERCS = Mercenaries,
    Mw2Merc = Mercenaries,
    MW3Mercenaries = Mercenaries,

    // Other games of the series, known only for their mechs; nothing stored says their values.
    MW1 = 5,
    MW3 = 6,
    MW4 = 7
}
