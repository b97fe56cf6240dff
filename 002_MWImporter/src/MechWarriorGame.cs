/// <summary>
/// The values are fixed because they are compared by number.
/// </summary>
public enum MechWarriorGame
{
    ThirtyFirstCentury = 0,
    GhostBearsLegacy = 1,
    Mercenaries = 2,
    Interstate76 = 3,
    Interstate76Nitro = 4
}
