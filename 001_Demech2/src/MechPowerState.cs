namespace Demech2
{
    /// <summary>Mech.PowerState values the power key compares against.</summary>
    public static class MechPowerState
    {
        // Shut down: the only state a power-up request acts on.
        public const int Off = 3;
        // Not fixed by the code (shutting down is immediate): 4, destroyed, so the key does not
        // ask a wreck to power down.
        public const int Powerdown = 4;
    }
}
