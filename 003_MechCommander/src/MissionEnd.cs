using Demech2;
using UnityEngine;

/// <summary>Mission-end state held across the frames the resolution is displayed, and the
/// return to the menu.</summary>
public static class MissionEnd
{
    public static bool RegenerateOffered { get; private set; }
    public static bool Resolved { get; private set; }
    public static bool Ended { get; private set; }

    private const string RegeneratePrompt = "Press SPACEBAR to regenerate, or CTRL-Q to exit.";
    private const string ExitPrompt = "Press CTRL-Q to exit...";

    private static int s_regenerateTime;
    private static int s_endTime;

    /// <summary>Time at which held mission speech is flushed.</summary>
    private static int s_speechFlushTime;

    public static bool TimerStopped;
    public static bool FledToWindows;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics() => Begin();

    /// <summary>Clears the resolution state and cancels a still-pending auto-exit or regenerate delay,
    /// and unlocks mission speech.</summary>
    public static void Begin()
    {
        // Clearing Ended and s_endTime here keeps a delay from an earlier mission from firing in
        // the next.
        Resolved = Ended = false;
        s_endTime = s_speechFlushTime = 0;
        TimerStopped = FledToWindows = s_quit = false;
        RegenerateOffered = false;
        s_regenerateTime = 0;
        Objectives.g_forceMissionSuccess = false;
        MissionSpeech.Locked = false;
    }

    /// <summary>Marks the mission as resolved and cancels a pending auto-exit.</summary>
    public static void Resolve()
    {
        Resolved = true;
        Ended = false;
        s_endTime = 0;
    }

    /// <summary>Reset mission state after the player regenerates (presses SPACEBAR from the end-of-mission prompt).</summary>
    public static void Regenerated()
    {
        // Undoes the wireframe, infrared and view changes that were made when the mech was lost.
        SystemSettings.SetWireframe(0);
        SystemSettings.SetInfrared(false);
        CockpitCamera.Regenerated();
        Eyepoint.SetViewMode(0);
        InputMap.Set("head.pitch.center", 1);
        InputMap.Set("head.yaw.center", 1);
        InputMap.Set("cam.zoom.center", 1);
        MissionSpeech.Locked = false;
        s_speechFlushTime = 0;
        if (RegenerateOffered)
        {
            // The prompt is shown with a long duration, so it has to be hidden when the player
            // acts on it.
            TimedOverlays.Hide(RegeneratePrompt);
        }
        RegenerateOffered = false;
        s_regenerateTime = 0;
        s_endTime = 0;
        Ended = false;
        Resolved = false;
        Eyepoint.g_spectating = false;
    }

    /// <summary>
    /// Advances end-of-mission state each frame: flushes held speech at its scheduled time,
    /// shows the regenerate prompt when its delay expires, and quits once the end delay
    /// has passed.
    /// </summary>
    public static void Update()
    {
        int t = SimClock.Current;

        // Flushing waits until the scheduled time has passed; zero means nothing is scheduled.
        if (s_speechFlushTime > 0 && t > s_speechFlushTime)
        {
            MissionSpeech.FlushSpeechQueue(true);
            s_speechFlushTime = 0;
        }

        if (s_regenerateTime > 0)
        {
            // While the regenerate delay runs, nothing else here is checked.
            if (t <= s_regenerateTime)
            {
                return;
            }
            s_regenerateTime = 0;
            Ended = true;
            // If the mission resolved or the player fled during the delay, the game quits instead
            // of offering a regenerate.
            if (Resolved || FledToWindows)
            {
                Quit();
            }
            else
            {
                RegenerateOffered = true;
                TimedOverlays.ShowInGameMessage(RegeneratePrompt, 1, 362000, 100);
            }
            return;
        }

        // Only runs before any end is scheduled, so the prompts are shown once.
        if (s_endTime == 0 && !Ended)
        {
            // Networked duels with regenerate: a lost mech waits out the delay and is then
            // offered to regenerate.
            if (NetMatch.Active && NetMatchDriver.Regenerate && !NetMatchDriver.Spectator && Debris.g_localMechLost && !Resolved && !FledToWindows)
            {
                Eyepoint.CycleTrackedPlayer(false, true);
                SystemSettings.SetWireframe(0);
                SystemSettings.SetInfrared(false);
                // Speech is flushed 264 ticks after the loss and the regenerate prompt follows at
                // 1086, so the flush comes first.
                s_speechFlushTime = t + 264;
                s_regenerateTime = t + 1086;
                return;
            }
            if (NetMatch.Active && Debris.g_localMechLost && !Resolved && !FledToWindows)
            {
                // No regenerate in a duel: the lost player spectates.
                Ended = true;
                Eyepoint.g_spectating = true;
                TimedOverlays.ShowInGameMessage(ExitPrompt, 1, 5430, 100);
                return;
            }
            // The view moves off the lost mech only when the mission has neither resolved nor been
            // fled.
            if (!Resolved && !FledToWindows && Debris.g_localMechLost)
            {
                Eyepoint.CycleTrackedPlayer(false, true);
            }
            if (Resolved || FledToWindows || Debris.g_localMechLost)
            {
                Ended = true;
                s_speechFlushTime = t + 264;
                // Quit follows 1820 ticks after the end, with held speech flushed at 264.
                s_endTime = t + 1820;
                TimedOverlays.ShowInGameMessage(ExitPrompt, 1, 5430, 100);
            }

            return;
        }

        if (s_endTime > 0 && t > s_endTime)
        {
            Ended = true;
            Quit();
        }
    }

    private static bool s_quit;

    /// <summary>Returns to the main menu, or exits the application when the player fled.
    /// Does nothing during a lockstep replay.</summary>
    public static void Quit()
    {
        // s_quit makes Quit run only once until Begin clears it.
        if (s_quit || Lockstep.Replaying)
        {
            return;
        }
        s_quit = true;
        if (NetMatch.Active)
        {
            // A networked duel ends straight back at the menu.
            NetMatch.Return();
            return;
        }
        if (CombatSession.World != null)
        {
            // The career is saved only when a world exists; salvage is written on every
            // non-networked exit.
            CombatSession.Career.Save();
        }
        CombatSession.World?.WriteMissionResult();
        MercsSalvageCapture.Write();
        // Fleeing the simulation quits the whole game, as does a command-line run.
        if (FledToWindows || SimCommandLine.Active)
        {
            Audio.Save();
            Application.Quit();
            return;
        }
        // The recording is saved only on a return to the menu, not when the application exits.
        Lockstep.SaveRecording();
        ShellMain.ReturnFromSim();
    }
}
