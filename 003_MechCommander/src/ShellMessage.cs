/// <summary>
/// A message of the shell: the screen to go to next, or the screen that sent it. The named values
/// are the MechWarrior 2 shell's; Interstate '76, Nitro Riders and Mercenaries post their own raw
/// ids (0xC002 and up) through the same type, so the named values stay clear of that range. No
/// file in the tree records the named values' original numbers; they are only compared.
/// </summary>
public enum ShellMessage
{
    None = 0,
    Quit = 1,
    MainMenu = 2,
    ClanHall = 3,
    ReadyRoom = 4,
    Briefing = 5,
    Debrief = 6,
    CadetTraining = 7,
    Archive = 8,
    LaunchSim = 9,
    ReaderBack = 10,
    ReaderExit = 11,
    /// <summary>Not a message: a screen's "nothing this frame".</summary>
    ScreenFrame = 12,
}
