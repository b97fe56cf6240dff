using System;
using System.Collections.Generic;

using UnityEngine;

using Demech2;

/// <summary>
/// Drives the simulation at a fixed step rate, independent of the rate at
/// which frames are drawn.
///
/// <para>
/// Each frame the clock is advanced and as many steps as are due are run, up
/// to <see cref="MaxStepsPerFrame"/>. Rendered poses are then drawn between
/// the last two steps by <see cref="SimInterpolation"/>.
/// </para>
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed class SimLoop : MonoBehaviour
{
    /// <summary>
    /// The single instance, created by <see cref="Ensure"/>.
    /// </summary>
    private static SimLoop s_instance;

    /// <summary>
    /// Whether the last thing done with the audio listener and the music was
    /// pausing or resuming, so they are written on transitions rather than
    /// every frame.
    /// </summary>
    private static bool s_paused;

    /// <summary>Runs time eight times as fast while not paused.</summary>
    public static bool TimeCompression;

    /// <summary>Runs time at a quarter speed while not paused.</summary>
    public static bool TimeExpansion;

    /// <summary>While set, nothing is stepped.</summary>
    public static bool Loading;

    /// <summary>
    /// The motion players advanced each step, unless they are driven elsewhere.
    /// </summary>
    public static IReadOnlyList<MotionPlayer> Players
    {
        get
        {
            return s_players;
        }
    }

    private static readonly List<MotionPlayer> s_players = new List<MotionPlayer>();

    /// <summary>
    /// Pauses audio and music on a change, and sets the time scale for the
    /// pause and the speed modes.
    /// </summary>
    private static void SetPaused(bool p_paused)
    {
        // Audio and music are switched only on a change; the time scale is written every call so
        // that a change of speed mode takes effect while already unpaused.
        if (s_paused != p_paused)
        {
            s_paused = p_paused;

            AudioListener.pause = p_paused;

            MissionMusic.HoldForMenu(p_paused);
        }

        // While paused the scale is 0 even if a speed mode is set.
        Time.timeScale = p_paused ? 0.0f
                       : SimLoop.TimeCompression ? 8.0f
                       : SimLoop.TimeExpansion ? 0.25f
                       : 1.0f;
    }

    /// <summary>
    /// Creates the singleton's host if there is none.
    /// </summary>
    public static void Ensure()
    {
        if (s_instance != null)
        {
            return;
        }

        s_instance = new GameObject("SimLoop").AddComponent<SimLoop>();
    }

    /// <summary>Registers a player with the loop.</summary>
    public static void AddPlayer(MotionPlayer p_player)
    {
        Ensure();

        if (!s_players.Contains(p_player))
        {
            s_players.Add(p_player);
        }
    }

    /// <summary>Unregisters a player.</summary>
    public static void RemovePlayer(MotionPlayer p_player)
    {
        s_players.Remove(p_player);
    }

    /// <summary>
    /// The lowest index in 0..59 no registered player has taken. Falls back to
    /// the top of the range when all of them are taken.
    /// </summary>
    public static int NextPlayerIndex()
    {
        // Each candidate is a linear scan over all players, so the worst case is 60 times the
        // player count.
        for (int index = 0; index < 60; index++)
        {
            if (!s_players.Exists(p => p.m_index == index))
            {
                return index;
            }
        }

        // When all sixty are in use 59 is returned, which shares an index with the player that
        // already has it.
        return 59;
    }

    /// <summary>
    /// Polls input, runs the steps that are due and draws the frame between
    /// the last two of them.
    /// </summary>
    private void Update()
    {
        if (Loading)
        {
            return;
        }

        // A menu or the console pauses only a local match with mechs; a network match or a replay
        // keeps running under them.
        bool paused =
            (SimMenus.Paused || DevConsole.Open) &&
            CombatSession.Mechs.Count > 0 &&
            !NetMatch.Active &&
            !Lockstep.Replaying;

        SetPaused(paused);

        ControlPoller.PollFrame();

        // While paused, input is still polled so the menu can be closed, but no step runs and no
        // pose is drawn between steps.
        if (paused)
        {
            SimMenus.UpdateMenuKey();
            InputMap.Tick();
            ControlPoller.PollGameKeys();
            return;
        }

        if (CombatSession.Mechs.Count > 0 && !ControlPoller.DeadInMatch)
        {
            SimMenus.UpdateMenuKey();
        }

        ControlPoller.PollGameKeys();

        // The first step of this frame restores the recorded poses first.
        s_restored = false;

        if (Lockstep.Active)
        {
            Lockstep.Frame();
        }
        else
        {
            SimClock.Advance();

            // Something run during a step may change SimClock's Generation; when it does, the
            // remaining steps of this frame are not run.
            int generation = SimClock.Generation;

            for (int i = 0; i < MaxStepsPerFrame && SimClock.StepDue; i++)
            {
                RunStep(BeforeStep);
                AfterStep?.Invoke();

                if (SimClock.Generation != generation)
                {
                    break;
                }
            }

            // Steps beyond MaxStepsPerFrame are discarded here, so after a stall the game goes on
            // instead of replaying the backlog.
            SimClock.DropBacklog();
        }

        // Drawn after the steps, between the last two step poses, so only the drawn frame holds
        // in-between poses and the next step's Restore removes them.
        SimInterpolation.Apply(SimClock.Alpha);

        foreach (MechPilot pilot in CombatSession.Mechs)
        {
            if (pilot != null)
            {
                pilot.UpdateRenderTorso();
            }
        }

        AnimatedTextures.AdvanceAnimations();
        AnimatedFaceTexture.ShowFrames();
    }

    /// <summary>
    /// One simulation step, with p_before run inside it ahead of the step's
    /// own work.
    /// </summary>
    public static void RunStep(Action p_before)
    {
        // Once a frame, before its first step: puts back the poses the last
        // frame drew between, and syncs the physics transforms to them.
        if (!s_restored)
        {
            s_restored = true;
            SimInterpolation.Restore();
            // Physics queries made during the step would otherwise use the poses drawn last frame
            // instead of the restored ones.
            Physics.SyncTransforms();
        }

        SimClock.Step();

        foreach (MechPilot pilot in CombatSession.Mechs)
        {
            if (pilot != null)
            {
                pilot.BeginStep();
            }
        }

        SimInterpolation.BeginStep();

        // EndStep runs even if the step throws, so Stepping is cleared and later Touch calls
        // record nothing outside a step.
        try
        {
            if (p_before != null)
            {
                p_before();
            }

            Step();
        }
        finally
        {
            SimInterpolation.EndStep();
        }
    }

    /// <summary>
    /// Advances everything the clock drives, once.
    /// </summary>
    private static void Step()
    {
        DetachedTasks.RunTimedCallbacks();

        MechPilots mechs = CombatSession.Mechs;
        bool hasMechs = mechs.Count > 0;

        if (hasMechs)
        {
            MissionEnd.Update();

            // Local input is read only when the step is not being driven by
            // recorded or remote input.
            if (!Lockstep.Active && !NetMatchDriver.FollowsHost)
            {
                // A step that follows the host or Lockstep takes its input from there, and reading
                // local input here would make machines differ.
                InputMap.Tick();
            }

            foreach (MechPilot pilot in mechs)
            {
                if (pilot != null)
                {
                    pilot.Sim.UpdatePlayer();
                }
            }
        }

        // Runs only the players that nothing else drives, on every step.
        foreach (MotionPlayer player in s_players)
        {
            if (!player.m_driven)
            {
                GPAnim.UpdateMotion(player);
            }
        }

        Shots.UpdateAllShots();
        Effects.UpdateEffects();
        SoccerMatch.Step();

        if (hasMechs)
        {
            foreach (MechPilot pilot in mechs)
            {
                if (pilot != null)
                {
                    if (pilot.Sim.IsPilot)
                    {
                        pilot.Sim.UpdateLocalMech();
                    }
                }
            }

            foreach (MechPilot pilot in mechs)
            {
                if (pilot != null)
                {
                    pilot.Sim.LateUpdatePlayer();
                }
            }
        }

        Debris.UpdateDebris();

        SceneModel.UpdateGeoCache();

        if (hasMechs && !SoccerMatch.Active)
        {
            CombatSession.World?.UpdateObjectives();
        }
    }

    /// <summary>
    /// Puts the loop back the way it was before this component existed, but
    /// only when it is the instance.
    /// </summary>
    private void OnDestroy()
    {
        if (s_instance != this)
        {
            return;
        }

        s_instance = null;
        SetPaused(false);
        // SetPaused sets the scale only from the current mode flags, so it is set to 1 again here.
        Time.timeScale = 1.0f;

        DetachedTasks.Clear();
        SimInterpolation.Clear();
        AfterStep = null;
        BeforeStep = null;

        s_players.Clear();
    }

    /// <summary>
    /// Timed callbacks run at the start of every step.
    /// </summary>
    public static readonly TimedCallbackList DetachedTasks = new TimedCallbackList();

    /// <summary>
    /// At most this many steps run in one frame, so a long stall resumes
    /// rather than replays.
    /// </summary>
    private const int MaxStepsPerFrame = 15;

    public static Action BeforeStep;
    public static Action AfterStep;

    /// <summary>
    /// Whether the recorded poses have already been restored this frame.
    /// </summary>
    private static bool s_restored;
}
