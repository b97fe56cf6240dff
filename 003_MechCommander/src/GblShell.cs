using System;
using UnityEngine;

/// <summary>
/// The Ghost Bears' Legacy campaign as the shell runs it: its missions (read once from
/// Tables/Gbl.json beside the other mission tables), the ranks a trial promotes to, the
/// debrief's results as shell messages, and the movies between missions.
/// </summary>
public static class GblShell
{
    [Serializable]
    public sealed class Mission
    {
        /// <summary>The world launched, e.g. "gb01SCN1".</summary>
        public string Scenario = "";
        /// <summary>The first four letters of its debrief movie, "dbfs" following.</summary>
        public string Prefix = "";
        /// <summary>The stage a pilot who wins it reaches.</summary>
        public int Stage;
        /// <summary>A trial of position: winning it promotes.</summary>
        public bool Trial;
        /// <summary>A trial that counts as won without a kill.</summary>
        public bool WonWithoutKills;
        /// <summary>Movies after a win, and when leaving the debrief for the next mission.</summary>
        public string[] Win = new string[0];
        public string[] Leave = new string[0];
        /// <summary>The debrief voice in DBSOUND.MW2; -1 for none.</summary>
        public int DebriefVoice = -1;
    }

    [Serializable]
    sealed class TableFile
    {
        public Mission[] Missions = new Mission[0];
    }

    static TableFile s_table;
    static MW2Database s_sounds;
    static bool s_soundsRead;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        s_table = null;
        s_sounds?.Dispose();
        s_sounds = null;
        s_soundsRead = false;
    }

    static TableFile Table => s_table ?? (s_table = Demech2.SimTables.Load<TableFile>("Gbl"));

    /// <summary>By the pilot's mission number.</summary>
    public static Mission[] Missions => Table.Missions;

    /// <summary>The campaign's ranks: the roster's.</summary>
    public static string[] RankNames => PilotRoster.RankNames;

    /// <summary>Ranks below this have a name to announce (Mechwarrior to Khan).</summary>
    public const int RankShown = 9;

    public static bool IsTrial(int mission) => mission >= 0 && mission < Missions.Length && Missions[mission].Trial;

    public static bool TrialWonWithoutKills(int mission) =>
        mission >= 0 && mission < Missions.Length && Missions[mission].WonWithoutKills;

    /// <summary>The debrief's results: 1 on to the ready room and the next mission, 3 the debrief
    /// itself (as the sender), 5 the mission again, 16 the campaign won; any other the main menu.</summary>
    public static ShellMessage Message(int result)
    {
        switch (result)
        {
            case 1: return ShellMessage.ReadyRoom;
            case 3: return ShellMessage.Debrief;
            case 5: return ShellMessage.LaunchSim;
            default: return ShellMessage.MainMenu;
        }
    }

    /// <summary>DBSOUND.MW2, the campaign's voices; null when the install has none.</summary>
    public static MW2Database SoundDatabase
    {
        get
        {
            if (!s_soundsRead)
            {
                s_soundsRead = true;
                string path = GameFiles.Locate(GameFilesManifest.GblSoundDatabase);
                s_sounds = path != null && GameFs.FileExists(path) ? new MW2Database(path) : null;
            }
            return s_sounds;
        }
    }

    /// <summary>Plays the movies one after another over the shell (a click skips one), then
    /// posts the message with the sender given.</summary>
    public static void PlayMovies(ShellMain shell, string[] movies, ShellMessage then, ShellMessage from)
    {
        shell.Register(new Movies(shell, movies ?? new string[0], then, from));
    }

    /// <summary>The shell runs it only while no movie plays, so each frame it runs starts the next.</summary>
    sealed class Movies : IShellScreen
    {
        readonly ShellMain shell;
        readonly string[] names;
        readonly ShellMessage then, from;
        int next;

        public Movies(ShellMain shell, string[] names, ShellMessage then, ShellMessage from)
        {
            this.shell = shell;
            this.names = names;
            this.then = then;
            this.from = from;
        }

        public void Frame(float deltaTime)
        {
            // A movie that isn't there is passed over.
            while (next < names.Length)
                if (ShellFullscreenVideo.Play(shell, names[next++], ShellMessage.None, ShellMessage.None)) return;
            Interrupt(then);
        }

        public void Interrupt(ShellMessage message)
        {
            shell.Unregister(this);
            shell.PostMessage(message, from);
        }
    }
}
