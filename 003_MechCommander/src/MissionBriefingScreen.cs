/// <summary>
/// The mission picked at a shell screen, as the shell shows it until the sim takes over.
/// </summary>
public static class MissionBriefingScreen
{
    /// <summary>Makes the scenario the shell's mission, and enables or greys the right-click
    /// menu's shell items (quickTips the Quick Tips check when enabling). A mission picked for
    /// launch greys them; the shell enables them again when it starts over.</summary>
    public static void ShellApplyMissionUiInfo(string scenario, bool shellEnabled, bool quickTips)
    {
        if (ShellMain.Instance != null) ShellMain.Instance.Scenario = scenario;
        ShellContextMenu.Current?.SetShellEnabled(shellEnabled, quickTips);
    }
}
