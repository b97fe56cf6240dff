/// <summary>
/// The numeric values are cast from stored data, so they must stay fixed.
/// </summary>
public enum GameEdition
{
    Original = 0,
    Pentium = 1,
    ThreeDfx = 2,
    S3Virge = 3,
    AtiRage = 4,
    MatroxMystique = 5,
    PowerVR = 6,
    Gold = 7,
    BattlePack = 8,
    Titanium8 = 9,
    Titanium16 = 10,
    Mercs3DEnhanced = 11
}
