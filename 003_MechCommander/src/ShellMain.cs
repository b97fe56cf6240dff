using System;
using System.Collections;
using System.Collections.Generic;
using MWImporter;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The root of the shell, the menus of every edition, and the MainMenu scene's one object. It
/// sets up its view, has a game picked (or takes the one picked before), opens that game's
/// database, and runs its screens: every frame the current screen (or the pads over it) gets
/// its Frame, then the messages the screens posted go to the edition's dispatcher, which opens
/// the next screen. Quit it handles itself. A level, a replay or a mission ends back here
/// through the ReturnFrom* entry points, which reload this scene.
/// </summary>
public sealed class ShellMain : MonoBehaviour
{
    public const string Scene = "MainMenu";

    /// <summary>The shell's original passes a second: its loop ran once a VGA frame (70 Hz). No
    /// file in the tree records the rate; the screens count their waits in these passes.</summary>
    const float PassRate = 70f;

    enum Return { None, Sim, Movie, I76World }

    /// <summary>What the scene is reloaded for, from the ReturnFrom* entry points.</summary>
    static Return returning;
    /// <summary>The screen that launched the mission.</summary>
    static ShellMessage simFrom;
    /// <summary>Kept across the mission's scene, as the screens set them before it.</summary>
    static string scenario;
    static int selectedCampaign;
    static bool quickTips = true;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        returning = Return.None;
        simFrom = ShellMessage.None;
        scenario = null;
        selectedCampaign = 0;
        quickTips = true;
    }

    public static ShellMain Instance { get; private set; }

    public MW2Database Database { get; private set; }
    public ShellView View { get; private set; }
    public ShellMouse Mouse { get; private set; }
    public IShellScreen CurrentScreen { get; private set; }
    /// <summary>Original-rate passes to run this frame.</summary>
    public int Passes { get; private set; }
    public bool QuickTips => quickTips;
    public string Scenario { get { return scenario; } set { scenario = value; } }
    /// <summary>The campaign: 0 Wolf, 1 Jade Falcon, 2 the Ghost Bears.</summary>
    public int SelectedCampaign { get { return selectedCampaign; } set { selectedCampaign = value; } }

    /// <summary>The game's catalogue (MW2.PRJ), opened on first use.</summary>
    public PrjFile Prj
    {
        get
        {
            if (MWArchive.Instance.Prj == null) MWArchive.Instance.Open(GameFiles.Prj);
            return MWArchive.Instance.Prj;
        }
    }

    public VfxFont BodyFont { get { ReadFonts(); return bodyFont; } }
    public VfxFont ButtonFont { get { ReadFonts(); return buttonFont; } }

    readonly Queue<(ShellMessage message, ShellMessage wParam)> messages = new Queue<(ShellMessage, ShellMessage)>();
    readonly List<Action<bool>> menuFunctions = new List<Action<bool>>();
    Func<bool> blockWhile;
    Action blockThen;
    float passTime;
    bool running, leaving;
    ShellCursor cursor;
    ShellContextMenu contextMenu;
    IShellSong music;
    VfxFont bodyFont, buttonFont;
    bool fontsRead;

    static bool IsI76 => MechWarriorGames.Current == MechWarriorGame.Interstate76;
    static bool IsMercs => MechWarriorGames.Current == MechWarriorGame.Mercs;

    void Awake()
    {
        Instance = this;
        var eye = gameObject.AddComponent<Camera>();
        eye.clearFlags = CameraClearFlags.SolidColor;
        eye.backgroundColor = Color.black;
        View = ShellView.Create(transform);
        Mouse = new ShellMouse();
    }

    void Start()
    {
        // A mission given on the command line goes straight to the sim.
        if (SimCommandLine.Active)
        {
            Leave(WorldScene.Scene);
            return;
        }
        if (GameFiles.EditionChosen)
        {
            StartGame();
            return;
        }
        var picker = ShellGamePicker.Open(this);
        Register(picker);
        // gamefolder.txt naming one install: that game, without asking.
        if (picker.Choices.Count == 1) picker.Choose(picker.Choices[0]);
    }

    // --- The game in use ------------------------------------------------------------------

    /// <summary>The picked game's shell: its database, pointer and right-click menu, then where
    /// it begins: after a level or mission, or at its start.</summary>
    internal void StartGame() { StartCoroutine(StartEdition()); }

    IEnumerator StartEdition()
    {
        Database = new MW2Database(MechWarriorGames.IsInterstate76(MechWarriorGames.Current) ? I76Files.Database : GameFiles.Database);
        yield return SoundMods.Preload();
        cursor = ShellCursor.Create(View, Database, IsMercs);
        if (BodyFont != null)
        {
            if (MechWarriorGames.IsInterstate76(MechWarriorGames.Current))
                contextMenu = ShellContextMenu.CreateI76(View, BodyFont, OnCommand);
            else
            {
                contextMenu = ShellContextMenu.Create(View, BodyFont, OnCommand, IsMercs);
                contextMenu.SetShellEnabled(true, QuickTips);
            }
        }
        running = true;
        var from = returning;
        returning = Return.None;
        switch (from)
        {
            case Return.Sim: AfterSim(); break;
            case Return.I76World: AfterI76World(); break;
            // A replay ends at the main menu: the shell has no Movie Playback screen.
            case Return.Movie: PostMessage(MainMenuMessage, ShellMessage.None); break;
            default: Boot(); break;
        }
    }

    void Boot()
    {
        if (IsI76) I76Shell.Boot(this);
        else if (MechWarriorGames.IsNitro) NitroShell.Boot(this);
        else
        {
            StartMusic();
            if (IsMercs) MercsShell.Boot(this);
            else PostMessage(ShellMessage.MainMenu, ShellMessage.None);
        }
    }

    /// <summary>The edition's main menu, where a shell with nothing on it goes.</summary>
    ShellMessage MainMenuMessage => MechWarriorGames.IsInterstate76(MechWarriorGames.Current)
        ? I76Shell.Message(I76Shell.MainMenu) : ShellMessage.MainMenu;

    /// <summary>The way back from a mission: Mercenaries' to its shell's start, MechWarrior 2's
    /// and Ghost Bears' Legacy's training to training, a match to its results and lobby, a
    /// campaign mission to its debrief (after the movies it earned).</summary>
    void AfterSim()
    {
        StartMusic();
        if (IsMercs)
        {
            MercsShell.Boot(this);
            return;
        }
        if (NetMatch.Lobby != null || NetMatch.Results != null)
        {
            NetLobbyScreen.AfterMatch(this);
            return;
        }
        if (simFrom == ShellMessage.CadetTraining)
        {
            PostMessage(ShellMessage.CadetTraining, ShellMessage.ClanHall);
            return;
        }
        string[] movies;
        GblDebriefScreen.Prepare(this, false, out movies);
        if (movies != null && movies.Length > 0) GblShell.PlayMovies(this, movies, ShellMessage.Debrief, ShellMessage.Debrief);
        else PostMessage(ShellMessage.Debrief, ShellMessage.LaunchSim);
    }

    /// <summary>An Interstate '76 or Nitro Riders level's way back: a trip's mission to the trip,
    /// the others by their shell mode.</summary>
    void AfterI76World()
    {
        if (I76WorldHandoff.ShellResult == I76WorldHandoff.ShellTrip)
            I76Trip.AfterMission(this, I76WorldHandoff.Outcome, I76WorldHandoff.Mission);
        else if (MechWarriorGames.IsNitro)
            NitroShell.AfterMission(this, I76WorldHandoff.ShellResult, I76WorldHandoff.Mission, I76WorldHandoff.ExitGame, I76WorldHandoff.Won);
        else
            I76Shell.AfterMission(this, I76WorldHandoff.ShellResult, I76WorldHandoff.Mission, I76WorldHandoff.ExitGame);
    }

    /// <summary>The shell's fonts: Interstate '76's and Nitro Riders' from their font tables; the
    /// other games' are the fonts their database holds, the first for text, the second for
    /// buttons (nothing in the tree names the items).</summary>
    void ReadFonts()
    {
        if (fontsRead || Database == null) return;
        fontsRead = true;
        if (IsI76)
        {
            bodyFont = I76Shell.Font(0);
            buttonFont = I76Shell.Font(1);
        }
        else if (MechWarriorGames.IsNitro)
        {
            bodyFont = NitroShell.Font(0);
            buttonFont = NitroShell.Font(1);
        }
        else
        {
            var fonts = FindFonts(Database, 2);
            bodyFont = fonts.Count > 0 ? fonts[0] : null;
            buttonFont = fonts.Count > 1 ? fonts[1] : bodyFont;
        }
    }

    /// <summary>The database's first fonts: items laid out as a bitmap font (a height at 8, 256
    /// glyph offsets from 16, each glyph a width and its rows inside the item).</summary>
    internal static List<VfxFont> FindFonts(MW2Database database, int wanted)
    {
        var fonts = new List<VfxFont>();
        for (int item = 1; item <= database.Count && fonts.Count < wanted; item++)
        {
            var data = database.GetItem(item);
            if (IsFont(data)) fonts.Add(new VfxFont(data));
        }
        return fonts;
    }

    static bool IsFont(byte[] data)
    {
        const int table = 16, glyphsFrom = table + 256 * 4;
        if (data == null || data.Length < glyphsFrom) return false;
        int height = BitConverter.ToInt32(data, 8);
        if (height < 4 || height > 64) return false;
        int glyphs = 0;
        for (int c = 0; c < 256; c++)
        {
            int at = BitConverter.ToInt32(data, table + c * 4);
            if (at == 0) continue;
            if (at < glyphsFrom || at + 4 > data.Length) return false;
            int width = BitConverter.ToInt32(data, at);
            if (width < 0 || width > 64 || at + 4 + width * height > data.Length) return false;
            glyphs++;
        }
        // At least the letters and digits.
        return glyphs >= 36;
    }

    // --- Screens and messages -------------------------------------------------------------

    public void Register(IShellScreen screen) { CurrentScreen = screen; }

    public void Unregister(IShellScreen screen)
    {
        if (CurrentScreen == screen) CurrentScreen = null;
    }

    /// <summary>Queues a message for the dispatcher; wParam is the sender, or where to go back to.</summary>
    public void PostMessage(ShellMessage message, ShellMessage wParam) { messages.Enqueue((message, wParam)); }

    /// <summary>A pad's frame: run each frame instead of the screen under it, with false when the
    /// shell stops running menus.</summary>
    public void RegisterMenuFunction(Action<bool> frame) { menuFunctions.Add(frame); }

    public void UnregisterMenuFunction(Action<bool> frame) { menuFunctions.Remove(frame); }

    /// <summary>Holds the screens while whileTrue holds, then runs then.</summary>
    public void Block(Func<bool> whileTrue, Action then)
    {
        blockWhile = whileTrue;
        blockThen = then;
    }

    void Update()
    {
        if (leaving) return;
        float deltaTime = Time.deltaTime;
        Mouse.Read(View);
        ShellKeyboard.Read();
        ShellMidiSequence.Tick(Time.unscaledDeltaTime);
        ShellVideo.Tick(Time.unscaledDeltaTime);
        passTime += deltaTime * PassRate;
        Passes = (int)passTime;
        passTime -= Passes;

        bool menuOpen = contextMenu != null && contextMenu.IsOpen;
        if (ShellDialog.Current == null && !menuOpen && !ShellFullscreenVideo.Playing)
        {
            if (contextMenu != null && Mouse.RightPressed) contextMenu.Show(Mouse.X, Mouse.Y);
            else RunScreens(deltaTime);
        }
        Pump();

        // A shell with nothing on it and nothing coming (a movie that wasn't there, say) goes to
        // its main menu.
        if (running && !leaving && CurrentScreen == null && messages.Count == 0 && menuFunctions.Count == 0 && blockWhile == null
            && !ShellFullscreenVideo.Playing && ShellDialog.Current == null)
            PostMessage(MainMenuMessage, ShellMessage.None);
    }

    void RunScreens(float deltaTime)
    {
        if (blockWhile != null)
        {
            if (blockWhile()) return;
            var then = blockThen;
            blockWhile = null;
            blockThen = null;
            then?.Invoke();
            return;
        }
        if (menuFunctions.Count > 0)
        {
            foreach (var frame in menuFunctions.ToArray()) frame(true);
            return;
        }
        CurrentScreen?.Frame(deltaTime);
    }

    /// <summary>Hands on the messages queued so far; those they post wait for the next frame.</summary>
    void Pump()
    {
        for (int count = messages.Count; count > 0 && !leaving; count--)
        {
            var (message, wParam) = messages.Dequeue();
            if (message == ShellMessage.Quit) Quit();
            else if (message == ShellMessage.None || message == ShellMessage.ScreenFrame || !running) continue;
            else if (IsI76) I76Shell.Dispatch(this, message, wParam);
            else if (MechWarriorGames.IsNitro) NitroShell.Dispatch(this, message, wParam);
            else if (IsMercs) MercsShell.Dispatch(this, message, wParam);
            else Dispatch(message, wParam);
        }
    }

    /// <summary>MechWarrior 2's and Ghost Bears' Legacy's screens by their messages.</summary>
    void Dispatch(ShellMessage message, ShellMessage wParam)
    {
        switch (message)
        {
            case ShellMessage.MainMenu:
            case ShellMessage.ClanHall:
            case ShellMessage.ReadyRoom:
                Register(ShellRoom.Open(this, message));
                break;
            case ShellMessage.CadetTraining:
                Register(CadetTrainingScreen.Draw(this, SelectedCampaign, wParam));
                break;
            case ShellMessage.Archive:
                Register(ArchiveScreen.Draw(this, SelectedCampaign, wParam));
                break;
            case ShellMessage.Briefing:
                if (string.IsNullOrEmpty(Scenario))
                {
                    Debug.Log("ShellMain: no mission is known for the pilot (none in the table, or retired); nothing is launched");
                    PostMessage(ShellMessage.ReadyRoom, message);
                    break;
                }
                // A briefing with no text launches the mission itself and opens no screen.
                var briefing = CampaignBriefingScreen.Draw(this, Scenario, SelectedCampaign);
                if (briefing != null) Register(briefing);
                break;
            case ShellMessage.Debrief:
                Register(GblDebriefScreen.Draw(this));
                break;
            case ShellMessage.LaunchSim:
                simFrom = wParam;
                SimHandoff.Write(Scenario ?? "");
                Leave(WorldScene.Scene);
                break;
            default:
                Debug.Log("ShellMain: " + message + " has no screen; back to the main menu");
                PostMessage(ShellMessage.MainMenu, message);
                break;
        }
    }

    void Quit()
    {
        StopShell();
        leaving = true;
        Application.Quit();
    }

    /// <summary>Off to another scene: nothing more is run here.</summary>
    void Leave(string scene)
    {
        leaving = true;
        SceneManager.LoadScene(scene);
    }

    // --- Music ----------------------------------------------------------------------------

    /// <summary>The database's MIDI songs.</summary>
    public static List<int> SongItems()
    {
        var items = new List<int>();
        var database = Instance != null ? Instance.Database : null;
        if (database == null) return items;
        for (int item = 1; item <= database.Count; item++)
            if (ShellMidiSequence.IsMidi(database.GetItem(item))) items.Add(item);
        return items;
    }

    public IShellSong CreateSong(int item)
    {
        return new ShellMidiSequence(Database.GetItem(item));
    }

    /// <summary>The shell's own music: one of the database's songs, from the main menu on.</summary>
    void StartMusic()
    {
        if (music != null) return;
        var songs = SongItems();
        if (songs.Count == 0) return;
        music = CreateSong(songs[UnityEngine.Random.Range(0, songs.Count)]);
        music.Start();
        (music as ShellMidiSequence)?.ApplyCurrentVolume();
    }

    /// <summary>Pauses the shell's music while something else plays, and resumes it after.</summary>
    public void HoldBackgroundMusic(bool hold)
    {
        if (music == null) return;
        if (hold) music.Stop();
        else music.Resume();
    }

    // --- The right-click menu ---------------------------------------------------------------

    void OnCommand(int id)
    {
        switch (id)
        {
            case ShellContextMenu.ChangeGame:
                ChangeGame();
                break;
            case ShellContextMenu.FleeToWindows:
            case ShellContextMenu.I76Exit:
                PostMessage(ShellMessage.Quit, ShellMessage.None);
                break;
            case ShellContextMenu.Audio:
                AudioDialog.Open();
                break;
            case ShellContextMenu.VoiceSettings:
                VoiceDialog.Open();
                break;
            case ShellContextMenu.I76Gameplay:
                I76GameplayDialog.Open();
                break;
            case ShellContextMenu.Gameplay:
                GameplayDialog();
                break;
            case ShellContextMenu.QuickTips:
                quickTips = !quickTips;
                contextMenu.SetChecked(id, quickTips);
                break;
            case ShellContextMenu.VoiceEnabled:
                VoiceConfig.Live.enabled = !VoiceConfig.Live.enabled;
                contextMenu.SetChecked(id, VoiceConfig.Live.enabled);
                VoiceConfig.Save();
                break;
            case ShellContextMenu.VoiceRadioFilter:
                VoiceConfig.Live.radioFilter = !VoiceConfig.Live.radioFilter;
                contextMenu.SetChecked(id, VoiceConfig.Live.radioFilter);
                VoiceConfig.Save();
                break;
            case ShellContextMenu.MoviePlayback:
                MoviePlaybackDialog();
                break;
            case ShellContextMenu.Graphics:
                GraphicsDialog.Open();
                break;
            case ShellContextMenu.CockpitControls:
                CockpitControlsDialog.Open();
                break;
            default:
                if (id >= ShellContextMenu.VoiceMic && id < ShellContextMenu.VoiceMic + ShellContextMenu.MicNames.Count) PickMicrophone(id);
                else Debug.Log("ShellMain: menu command " + id + " isn't ported yet");
                break;
        }
    }

    /// <summary>A Microphone row: its device is the one voice uses, the only row ticked.</summary>
    void PickMicrophone(int id)
    {
        VoiceConfig.Live.inputDevice = ShellContextMenu.MicNames[id - ShellContextMenu.VoiceMic];
        for (int i = 0; i < ShellContextMenu.MicNames.Count; i++) contextMenu.SetChecked(ShellContextMenu.VoiceMic + i, ShellContextMenu.VoiceMic + i == id);
        VoiceConfig.Save();
    }

    /// <summary>The recorded movies, newest first, a button each: the one picked plays in the
    /// World scene, which comes back to the shell when it ends.</summary>
    void MoviePlaybackDialog()
    {
        const int idCancel = 2, idFirst = 10, most = 12;
        var movies = Lockstep.Movies();
        if (movies.Count > most) movies.RemoveRange(most, movies.Count - most);
        int rows = Math.Max(1, movies.Count);
        var template = new ShellDialog.Template { caption = "MOVIE PLAYBACK", x = 73, y = 40, width = 280, height = 32f + rows * 15f };
        if (movies.Count == 0) template.Text(-1, "No movies recorded yet.", 10f, 8f, 260f, 12f);
        for (int i = 0; i < movies.Count; i++)
            template.Button(idFirst + i, System.IO.Path.GetFileNameWithoutExtension(movies[i].Name), 10f, 8f + i * 15f, 260f, 12f, false);
        template.Button(idCancel, "&Cancel", 115f, 12f + rows * 15f, 50f, 14f, true);
        ShellDialog.Open(template, null,
            (dialog, id) =>
            {
                if (id < idFirst)
                {
                    dialog.End(1);
                    return true;
                }
                dialog.End(0);
                string problem;
                if (Lockstep.LoadMovie(movies[id - idFirst].FullName, out problem)) Leave(WorldScene.Scene);
                else ShellDialog.ShowMessage(problem, null);
                return true;
            }, result => { });
    }

    static readonly string[] GameplayLabels =
        { "&Automatic weapon groups", "&Borrowed dolls", "&Moon bunny edition", "&Physics hit detection", "&Record movies" };

    /// <summary>The gameplay toggles, one check box each; OK keeps them.</summary>
    static void GameplayDialog()
    {
        const int idOk = 1, idCancel = 2, idFirst = 10;
        var template = new ShellDialog.Template { caption = "GAMEPLAY", x = 93, y = 70, width = 240, height = 112 };
        for (int i = 0; i < GameplayLabels.Length; i++) template.Check(idFirst + i, GameplayLabels[i], 10f, 8f + i * 15f, 220f, 12f);
        template.Button(idOk, "OK", 62f, 90f, 50f, 14f, true).Button(idCancel, "&Cancel", 128f, 90f, 50f, 14f, false);
        ShellDialog.Open(template,
            dialog =>
            {
                bool[] on = { GameplayOptions.AutoWeaponGroups, GameplayOptions.BorrowedDolls, GameplayOptions.MoonBunnyEdition,
                    GameplayOptions.UnityPhysicsHitDetection, GameplayOptions.RecordMovies };
                for (int i = 0; i < on.Length; i++) dialog.SetChecked(idFirst + i, on[i]);
            },
            (dialog, id) =>
            {
                if (id == idOk)
                {
                    GameplayOptions.AutoWeaponGroups = dialog.IsChecked(idFirst);
                    GameplayOptions.BorrowedDolls = dialog.IsChecked(idFirst + 1);
                    GameplayOptions.MoonBunnyEdition = dialog.IsChecked(idFirst + 2);
                    GameplayOptions.UnityPhysicsHitDetection = dialog.IsChecked(idFirst + 3);
                    GameplayOptions.RecordMovies = dialog.IsChecked(idFirst + 4);
                    dialog.End(0);
                }
                else if (id == idCancel) dialog.End(1);
                return true;
            }, result => { });
    }

    /// <summary>Puts the game down and asks for another.</summary>
    void ChangeGame()
    {
        StopShell();
        GameReset.ForgetGame();
        View.Clear();
        Register(ShellGamePicker.Open(this));
    }

    /// <summary>Closes everything of the game in use: its pads, screen, dialogs, clips, music,
    /// pointer, menu and database.</summary>
    void StopShell()
    {
        running = false;
        foreach (var frame in menuFunctions.ToArray()) frame(false);
        menuFunctions.Clear();
        CurrentScreen?.Interrupt(ShellMessage.None);
        CurrentScreen = null;
        messages.Clear();
        blockWhile = null;
        blockThen = null;
        while (ShellDialog.Current != null) ShellDialog.Current.End(-1);
        ShellFullscreenVideo.Stop();
        ShellVideo.CloseAll();
        music?.Dispose();
        music = null;
        I76Music.Stop();
        if (cursor != null) Destroy(cursor.gameObject);
        if (contextMenu != null) Destroy(contextMenu.gameObject);
        cursor = null;
        contextMenu = null;
        Database?.Dispose();
        Database = null;
        fontsRead = false;
        bodyFont = buttonFont = null;
    }

    // --- The ways back ----------------------------------------------------------------------

    /// <summary>A MechWarrior 2, Ghost Bears' Legacy or Mercenaries mission has ended.</summary>
    public static void ReturnFromSim() { Reload(Return.Sim); }

    /// <summary>A replay has ended.</summary>
    public static void ReturnFromMovie() { Reload(Return.Movie); }

    /// <summary>An Interstate '76 or Nitro Riders level has ended; its result is in I76WorldHandoff.</summary>
    public static void ReturnFromI76World() { Reload(Return.I76World); }

    static void Reload(Return from)
    {
        returning = from;
        SceneManager.LoadScene(Scene);
    }

    void OnDestroy()
    {
        // The pads close without a screen to redraw under them.
        CurrentScreen = null;
        foreach (var frame in menuFunctions.ToArray()) frame(false);
        menuFunctions.Clear();
        music?.Dispose();
        ShellVideo.CloseAll();
        Database?.Dispose();
        if (Instance == this) Instance = null;
    }
}
