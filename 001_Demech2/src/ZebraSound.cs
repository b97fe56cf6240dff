namespace Demech2
{
    /// <summary>Cockpit voice lines (MissionSpeech.PlayCockpitSound) played by name.</summary>
    public static class ZebraSound
    {
        // The line SystemSettings plays when enhanced vision is switched on.
        public const int EnhancedVisionActivated = 27;
    }
}
