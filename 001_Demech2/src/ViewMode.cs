namespace Demech2
{
    /// <summary>Eyepoint view modes by the names the game keys use.</summary>
    public static class ViewMode
    {
        public const int InsideOwnCockpit = Eyepoint.c_viewCockpit;
        public const int FixedWatchingTarget = Eyepoint.c_viewTrack;
        public const int FreeWatchingTarget = Eyepoint.c_viewFreeEye;
        public const int WatchingLastMissile = Eyepoint.c_viewOrdinance;
    }
}
