namespace MWImporter
{
    /// <summary>
    /// A catalog's name tables by number. Others seen as plain numbers: 1 POLY, 2 ANIM, 3 CPIT,
    /// 4 HUD, 5 MGEO, 6 MEK, 14 BWD.
    /// </summary>
    public enum MWPackagedResourceType
    {
        MW2_T_WavFX = 11
    }
}
