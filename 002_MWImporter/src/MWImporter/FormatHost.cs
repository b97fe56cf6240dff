namespace MWImporter
{
    /// <summary>
    /// Holds the engine's IFormatHost; the engine installs it at start-up.
    /// </summary>
    public static class FormatHost
    {
        public static IFormatHost Current { get; set; }
    }
}
