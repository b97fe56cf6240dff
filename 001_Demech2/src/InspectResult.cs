namespace Demech2
{
    /// <summary>Result of the last inspect (Targeting.g_inspectResult).</summary>
    public enum InspectResult
    {
        // NoTarget is the starting 0; the order of the others is not fixed by the code.
        NoTarget = 0,
        OK = 1,
        TooFar = 2,
        AlreadyDone = 3
    }
}
