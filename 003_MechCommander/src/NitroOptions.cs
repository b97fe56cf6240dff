using UnityEngine;

/// <summary>NOPTION: the options screens; only one is open at a time.</summary>
public static class NitroOptions
{
    public const int OptionsMenu = 0, ExitConfirm = 1, ModemSetup = 2, PlayOptions = 3,
        GraphicDetail = 4, AudioControl = 5, ControlConfig = 6, Exit = 7, Credits = 8,
        ToMainMenu = 9;

    /// <summary>
    /// Clears the static between play sessions when domain reload is off, so a stale screen is not
    /// closed.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { Open = null; }

    /// <summary>The options screen currently open, if any.</summary>
    internal static NitroPad Open { get; set; }

    /// <summary>Closes the open options screen and opens the given menu. Exit and the return to
    /// the main menu post shell messages; an unported menu reopens the options menu or redraws
    /// the current screen.</summary>
    public static void Go(ShellMain shell, int menu)
    {
        var wasOpen = Open != null;
        // The current screen is closed before any branch, so at most one options screen is ever
        // open.
        Open?.Close(false);
        switch (menu)
        {
            case OptionsMenu: new NitroOptionsMenu(shell).Show(); break;
            case ExitConfirm: new NitroExitConfirm(shell).Show(); break;
            case PlayOptions: new NitroPlayOptions(shell).Show(); break;
            case GraphicDetail: new NitroGraphicDetail(shell).Show(); break;
            case AudioControl: new NitroAudioControl(shell).Show(); break;
            case ControlConfig: new NitroControlConfig(shell).Show(); break;
            case Exit: shell.PostMessage(NitroShell.Message(49154), NitroShell.Message(49166)); break;
            case Credits: new NitroCredits(shell).Show(); break;
            case ToMainMenu: shell.PostMessage(NitroShell.Message(49166), NitroShell.Message(49166)); break;
            default:
                Debug.Log(string.Format("NitroOptions: menu {0} isn't ported yet", menu));
                // ModemSetup and unknown values land here, going back to the options menu only if
                // one was already open.
                if (wasOpen) new NitroOptionsMenu(shell).Show(); else RedrawScreen(shell);
                break;
        }
    }

    /// <summary>Redraws the main menu when it is the current screen.</summary>
    internal static void RedrawScreen(ShellMain shell)
    {
        if (shell.CurrentScreen is NitroMainMenu mainMenu) mainMenu.Redraw();
    }
}
