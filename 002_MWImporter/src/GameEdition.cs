/// <summary>
/// The numeric values are cast from stored data, so they must stay fixed.
/// A second name for a value is how other files spell the same edition.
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
    Mercs3DEnhanced = 11,

    // The first edition, on DOS and Windows 95.
    Classic = Original,
    DOS = Original,
    DOSWin95 = Original,
    // The 3Dfx build, its sky drawn through Glide 2.02.
    Win3Dfx = ThreeDfx,
    Glide202 = ThreeDfx,
    // The PowerVR build draws its own sky.
    TRIBE = PowerVR,
    GOLD = Gold,
    BattlePack2025 = BattlePack,
    Titanium8Bit = Titanium8,
    // A plain "Titanium" means the 16-bit edition.
    Titanium16Bit = Titanium16,
    Titanium = Titanium16,
    Mercenaries = Mercs3DEnhanced,

    // Nothing stored says the values of these; they follow the known ones.
    TitaniumNoAdvTac = 12,
    TitaniumUs = 13,
    Mw2MwiiTitaniumEdition = 14,
    MASTERS = 15,
    WINDOWS = 16,
    POWERPC = 17,
    PLAYSTATION = 18,
    SiMW = 19,
    Final131 = 20,
    Platinum = 21
}
