using System.Collections.Generic;
using UnityEngine;

// Wiring for the shell's page IDs and media items. IDs that route to a screen
// that doesn't exist yet log their ID and bounce back.
// §4.5, §4.6, §4.7, §4.11.
public static class I76Shell
{
    public const int Quit = 0xc002;
    public const int MainMenu = 0xc00e;
    public const int TripWon = 0xc008;
    public const int Garage = 0xc00f;
    public const int ChooseVehicle = 0xc00d;
    public const int NextMission = 0xc015;
    public const int Salvage = 0xc017;
    public const int ApplyBookmark = 0xc01d;
    public const int LaunchMission = 0xc010;
    public const int PartsCatalog = 0xc01f;
    public const int MissionSelect = 0xc020;
    public const int MeleeScores = 0xc025;
    public const int InstantMelee = 0xc021;
    public const int NewTrip = 0xc022;
    public const int Scenario = 0xc024;
    public const int MultiMelee = 0xc026;
    // Posted after the intro movie: plays the credits movie.
    public const int CreditsMovie = 0xc0f0;
    // The intro and outro movies' wind-down messages. §4.10.
    public const int IntroMovieDone = 0xc0f1;
    public const int OutroMovieDone = 0xc0f2;
    public const int MainMenuBackground = 26;
    public const int MainMenuSprites = 62;
    public const int ClickSound = 81;
    public const int PopupShapes = 36;

    private static VfxFont[] fonts;
    private static ShellMain voiceShell;
    private static readonly Dictionary<int, ShellSample> voices = new Dictionary<int, ShellSample>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        fonts = null;
        voices.Clear();
        voiceShell = null;
    }

    public static ShellMessage Message(int message)
    {
        return (ShellMessage)message;
    }

    // One of the shell's fonts, parsed from the database on first use. §4.7.
    private static readonly int[] FontItems = { 68, 66, 69, 70, 71 };

    public static VfxFont Font(int index)
    {
        if (fonts == null)
        {
            fonts = new VfxFont[FontItems.Length];
            for (int i = 0; i < FontItems.Length; i++)
            {
                var data = ShellMain.Instance?.Database?.GetItem(FontItems[i]);
                if (data != null)
                {
                    fonts[i] = new VfxFont(data);
                }
            }
        }
        // An index out of range, or a font whose item is missing from the database, gives null.
        // The cache is built once, so it isn't retried if the database appears later.
        return index >= 0 && index < fonts.Length ? fonts[index] : null;
    }

    public static void Boot(ShellMain shell)
    {
        I76Settings.Load();
        // The intro movie posts the credits movie when it ends and also when it is skipped.
        ShellFullscreenVideo.Play(shell, "introf01", Message(CreditsMovie),
            Message(CreditsMovie));
    }

    // Voice item from the shell's database, with the item's sound mods. §4.13.
    public static void PlayVoice(int item)
    {
        var voice = Voice(item);
        if (voice == null)
        {
            return;
        }
        voice.SetVolume(127);
        voice.Start();
    }

    public static void StopVoice(int item)
    {
        // A voice is stopped only if it was cached for the current shell. Missing or null entries
        // do nothing.
        if (voiceShell == ShellMain.Instance && voices.TryGetValue(item, out ShellSample voice))
        {
            voice?.Stop();
        }
    }

    private static ShellSample Voice(int item)
    {
        var shell = ShellMain.Instance;
        if (shell == null || shell.Database == null)
        {
            return null;
        }
        // A new shell instance drops every cached voice made for the old one.
        if (voiceShell != shell)
        {
            voices.Clear();
            voiceShell = shell;
        }
        if (!voices.TryGetValue(item, out ShellSample voice))
        {
            var data = shell.Database.GetItem(item);
            voice = data != null
                ? new ShellSample(shell.gameObject, data, string.Format("I76 voice {0:x}", item),
                    SoundMods.Item(shell.Database, item))
                : null;
            // A missing item is cached as null too, so the database is asked only once per item.
            voices[item] = voice;
        }
        return voice;
    }

    // Where the shell goes once a mission comes back: an instant mission's result
    // goes to the scenario screen, a melee's to the melee scores; an exit, the
    // first mission and anything else land on the main menu. §4.5, §4.6, §4.7.
    public static void AfterMission(ShellMain shell, int p_shellResult, string p_mission,
        bool p_exitGame)
    {
        int next = MainMenu;
        // Mission names are matched without regard to case.
        if (!p_exitGame && !string.Equals(p_mission, "a01.msn",
            System.StringComparison.OrdinalIgnoreCase))
        {
            if (p_shellResult == 4)
            {
                // A won scenario is recorded before its screen opens again.
                if (I76WorldHandoff.Won) I76AutoMelee.RecordVictory(p_mission);
                next = Scenario;
            }
            else if (p_shellResult == 3)
            {
                next = MeleeScores;
            }
        }
        if (next != MainMenu)
        {
            // The melee screen starts over with its default picks. §4.5.
            I76InstantMelee.ResetDefaults();
        }
        // MainMenu is passed as the back page, so an unported target falls back to the menu.
        shell.PostMessage(Message(next), Message(MainMenu));
    }

    public static bool Dispatch(ShellMain shell, ShellMessage message, ShellMessage wParam)
    {
        int id = (int)message;
        int back = (int)wParam;
        switch (id)
        {
            case CreditsMovie:
                ShellFullscreenVideo.Play(shell, "credf01", Message(MainMenu), Message(MainMenu));
                return true;
            case MainMenu:
                // The shell music: track 15, unless something is already playing. §4.13.
                if (!I76Music.Playing)
                {
                    I76Music.Play(15);
                }
                // Whatever reaches the main menu clears a leftover running file. §4.7.
                I76Trip.DeleteRepairs();
                shell.Register(I76MainMenu.Open(shell));
                return true;
            case Garage:
                // The instant melee's garage when coming from it (or from the parts
                // catalog opened there); the scenario's garage outside a trip; the
                // trip's garage otherwise, back to the main menu if it can't open.
                // §4.5, §4.6, §4.7.
                if (back == InstantMelee || (back == PartsCatalog && I76InstantMelee.InGarage))
                {
                    shell.Register(I76InstantMelee.OpenGarage(shell));
                }
                else if (back == Scenario || !I76Trip.Active)
                {
                    shell.Register(I76AutoMelee.OpenGarage(shell));
                }
                else
                {
                    var garage = I76Garage.OpenTrip(shell);
                    if (garage != null)
                    {
                        shell.Register(garage);
                    }
                    else
                    {
                        // The failed message goes along as the back id.
                        shell.PostMessage(Message(MainMenu), message);
                    }
                }
                return true;
            case TripWon:
                I76Trip.TripCredits(shell);
                return true;
            case NewTrip:
                I76Trip.Start(shell);
                return true;
            case LaunchMission:
                // The garages' MISSION button. §4.5.
                I76Trip.ExitToGame();
                I76Trip.Launch(shell);
                return true;
            case IntroMovieDone:
                I76Trip.LaunchWorld();
                return true;
            case OutroMovieDone:
                I76Trip.Route(shell, 1);
                return true;
            case Salvage:
                shell.Register(I76Salvage.Open(shell));
                return true;
            case NextMission:
                shell.Register(I76NextMission.Open(shell));
                return true;
            case ChooseVehicle:
                // Behind the garage's ARSENAL button. §4.5, §4.7.
                shell.Register(I76ChooseVehicle.Open(shell));
                return true;
            case ApplyBookmark:
                // Behind the load-game dialog's Load button. §4.5, §4.7.
                if (I76LoadBookmark.Chosen != null)
                {
                    I76Trip.Load(shell, I76LoadBookmark.Chosen);
                }
                else
                {
                    shell.PostMessage(Message(MainMenu), message);
                }
                return true;
            case Scenario:
                I76MainMenu.NetMode = 1;
                shell.Register(I76AutoMelee.Open(shell));
                return true;
            case InstantMelee:
                I76MainMenu.NetMode = 0;
                shell.Register(I76InstantMelee.Open(shell));
                return true;
            case PartsCatalog:
                shell.Register(I76PartsCatalog.Open(shell));
                return true;
            case MeleeScores:
                shell.Register(I76MeleeScores.Open(shell));
                return true;
            case MultiMelee:
                if (I76MainMenu.NetMode == 0)
                {
                    shell.Register(I76InstantMelee.Open(shell));
                }
                else if (I76MainMenu.NetMode == 1)
                {
                    shell.Register(I76AutoMelee.Open(shell));
                }
                else
                {
                    // Any other NetMode falls through to the unported path below.
                    break;
                }
                return true;
            case Quit:
                shell.PostMessage(ShellMessage.Quit, message);
                return true;
        }
        Debug.Log(string.Format("I76Shell: 0x{0:x} isn't ported yet; back to 0x{1:x}", id, back));
        // The message goes back to the sender's page. An id of 0, or one equal to the message
        // itself, goes to the main menu instead, so the message can't repost itself forever.
        shell.PostMessage(Message(back != 0 && back != id ? back : MainMenu), message);
        return true;
    }
}
