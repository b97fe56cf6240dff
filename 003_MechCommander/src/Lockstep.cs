using Demech2;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>Lockstep simulation (docs/gameplay-specs/lockstep-sim.md). Every pilot's input,
/// single player included, is captured, routed and applied in whole-microstep bundles through
/// SimLoop, in SimClock's time.  Which bundle a machine waits for is the mode's business, not
/// a one-size scheme: the host runs a step once every pilot still in the game has sent its
/// input for it, so a faster machine never runs ahead of a slower one's input; joiners and
/// replays run the bundles the host captured, in order.</summary>
public static class Lockstep
{
    /// <summary>
    /// Off runs nothing here; Host and Record build bundles from captured input, Joiner runs the
    /// host's queued bundles, Replay runs a loaded movie's.
    /// </summary>
    public enum Mode { Off, Host, Joiner, Record, Replay }

    public static Mode Current { get; private set; } = Mode.Off;
    public static bool Active => Current != Mode.Off;

    /// <summary>True inside deterministic timing: online, or a recorded game being played
    /// back (its remote pilots are ghost mechs only the recorded bundles move).</summary>
    public static bool Deterministic => NetMatch.Active || Active;

    /// <summary>True while playing a net match back.</summary>
    public static bool ReplayNetRules => Current == Mode.Replay && s_replay != null && s_replay.NetRules;

    /// <summary>Whether a session to come is worth recording as a movie.</summary>
    public static bool RecordWanted => GameplayOptions.RecordMovies;

    /// <summary>Pilot controlling each slot (size of arrays indexed by slot).</summary>
    public static int[] SlotPlayers { get; private set; } = Array.Empty<int>();

    /// <summary>Slot the local human pilots, or -1 when spectating.</summary>
    public static int LocalSlot { get; private set; } = -1;

    /// <summary>
    /// Steps ahead a captured input is aimed at, kept within 0..3 by Begin and SetDelay; with 2,
    /// input captured at step 10 is filed for step 12.
    /// </summary>
    public static int Delay { get; private set; }
    /// <summary>
    /// Step the next executed bundle must carry; Execute sets it to that bundle's step plus one,
    /// LoadSnapshot to the snapshot's step.
    /// </summary>
    public static int NextStep { get; private set; }

    /// <summary>Number of bundles waiting to run.</summary>
    public static int QueuedBundles => s_queue.Count;

    /// <summary>Mission simulation has built: bundles may be applied, input captured.  Raised
    /// by MissionCoroutine once every pilot exists.</summary>
    public static bool Running;

    /// <summary>
    /// Joiners run no queued bundle until this is raised, by MarkSynced or a loaded snapshot; Reset
    /// lowers it.
    /// </summary>
    static bool s_synced;

    /// <summary>The joiner is in sync: from here on its queued bundles may run.</summary>
    public static void MarkSynced() => s_synced = true;

    /// <summary>Host fired a bundle; a Record client is its own host and must echo them.</summary>
    public static Action<Bundle> BundleBuilt;

    /// <summary>A local Joiner's pilot input and the step it is meant for, for the join port.</summary>
    public static Action<int, PilotInput> LocalInput;

    /// <summary>Each executed step's hash, paired with the port's own (7.2's Desync port).</summary>
    public static Action<int, ulong, ulong[]> StepChecksum;

    /// <summary>
    /// With 15, a frame that falls 40 steps behind runs 15 and DropBacklog discards the rest of the
    /// debt instead of carrying it into the next frame.
    /// </summary>
    const int MaxStepsPerFrame = 15;    // catch-up ceiling (performance-budget.md inputs)

    /// <summary>
    /// Clears every per-session queue, the pending commands and the step counter; Begin, End and
    /// BeginReplay all start from here.
    /// </summary>
    static void Reset()
    {
        s_pending.Clear();
        s_last.Clear();
        s_queue.Clear();
        s_leftNow.Clear();
        s_leftDone.Clear();
        PilotCommands.Clear();
        NextStep = 0;
        Running = false;
        s_synced = false;
        SimState.ResetOrders();
    }

    // ---- start / stop ----
    public static void Begin(Mode p_mode, int[] p_slotPlayers, int p_localSlot = 0, int p_delay = 0)
    {
        // Reset runs before Current changes, so bundles or input left from the previous session
        // never reach the new one.
        Reset();
        Current = p_mode;
        SlotPlayers = p_slotPlayers ?? Array.Empty<int>();
        LocalSlot = p_localSlot;
        Delay = Mathf.Clamp(p_delay, 0, 3);
        // Pilots are set up and the random stream seeded to 0 the same way on every machine and in
        // replays; a different seed or order diverges from step 0.
        SimMain.SetPilots(SlotPlayers);
        SimRandom.InitRandom(0);
        // A replay is never recorded again.
        if (p_mode != Mode.Replay && RecordWanted) StartRecording();
    }

    public static void End()
    {
        // Replays save nothing; SaveMovie itself skips a null, already saved or empty recording.
        if (Current != Mode.Replay) SaveMovie(s_recording);
        Current = Mode.Off;
        s_movie = false;
        Reset();
        // Callbacks are dropped so a later session doesn't fire the previous session's port
        // handlers.
        BundleBuilt = null;
        LocalInput = null;
        StepChecksum = null;
    }

    public static void SetDelay(int p_delay) => Delay = Mathf.Clamp(p_delay, 0, 3);

    /// <summary>Local side eliminated: input stops being sent, displays free-run.</summary>
    public static void Spectate() => LocalSlot = -1;

    /// <summary>One frame's microsteps, driven from MissionCoroutine's loop.</summary>
    public static void Frame()
    {
        SimClock.Advance();
        int steps = 0;
        switch (Current)
        {
            case Mode.Host:
            case Mode.Record:
                // Until the mission has built, no step runs and the clock follows the step count
                // so no debt builds up before the first step.
                if (!Running) { SimClock.FollowSteps(); break; }
                while (SimClock.StepDue && steps++ < MaxStepsPerFrame && InputsArrived(NextStep))
                    HostStep();
                // Debt past the cap is dropped rather than caught up later.
                SimClock.DropBacklog();
                break;
            case Mode.Joiner:
                while (s_synced && s_queue.Count > 0 && steps++ < MaxStepsPerFrame)
                {
                    Bundle bundle = s_queue.Dequeue();
                    // Bundles for steps already run are discarded without executing.
                    if (bundle.Step < NextStep) continue;       // pre snapshot, or from a hot join
                    // A gap means bundles were missed; it is skipped without running, and the sim
                    // only moves on once a snapshot or the matching step arrives.
                    if (bundle.Step > NextStep)
                    {
                        Debug.LogWarning($"Lockstep: bundle {bundle.Step} while at {NextStep}; waiting for a snapshot");
                        continue;
                    }
                    // The joiner captures and sends its own input for a later step before running
                    // this one, so the host receives it about Delay steps ahead.
                    CaptureAndSend(NextStep);
                    Execute(bundle);
                }
                // A joiner's clock follows the steps it has run; with an empty queue its display
                // time does not run ahead of the sim.
                SimClock.FollowSteps();
                break;
            case Mode.Replay:
                if (s_movie) MovieFrame(ref steps);
                break;
        }
    }

    /// <summary>
    /// Host's step: one input per occupied slot, taken in order from the exact input for this step,
    /// then the pilot's last input, then Empty.
    /// </summary>
    static void HostStep()
    {
        // The host's own input goes through ReceiveInput as well, so the local pilot is filed and
        // chosen the same way as remote ones.
        int step = NextStep;
        CaptureAndSend(step);
        Bundle bundle = new Bundle { Step = step, Inputs = new PilotInput[SlotPlayers.Length] };
        for (int s = 0; s < SlotPlayers.Length; s++)
        {
            // Negative slot players are empty slots; their input stays null, and Bundle.Write
            // leaves null inputs out through its mask.
            if (SlotPlayers[s] < 0) continue;
            // A pilot that has already left gets Empty from then on, never a repeat of its last
            // input.
            if (s_leftDone.Contains(s)) { bundle.Inputs[s] = PilotInput.Empty; continue; }
            var pending = s_pending.GetValueOrDefault(s);
            if (pending != null)
            {
                // Inputs for steps already past can no longer be used and are dropped, so the
                // pending set stays within the step window.
                var stale = new List<int>();
                foreach (var k in pending.Keys) if (k < step) stale.Add(k);
                foreach (var k in stale) pending.Remove(k);
                if (pending.TryGetValue(step, out var exact))
                {
                    pending.Remove(step);
                    s_last[s] = exact.WithoutCommands();
                    bundle.Inputs[s] = exact;
                    continue;
                }
            }
            bundle.Inputs[s] = s_last.GetValueOrDefault(s) ?? PilotInput.Empty;
        }
        // A departure is marked in exactly one bundle; from then on the slot counts as done and
        // gets Empty.
        foreach (int s in s_leftNow) { bundle.LeftMask |= 1 << s; s_leftDone.Add(s); }
        s_leftNow.Clear();
        // Record clients are told before the bundle runs, so they echo it exactly as executed.
        BundleBuilt?.Invoke(bundle);
        Execute(bundle);
    }

    /// <summary>
    /// Every remote pilot still in the game has sent its input for p_step; the first Delay steps
    /// have none to wait for.
    /// </summary>
    static bool InputsArrived(int p_step)
    {
        if (p_step < Delay) return true;
        for (int s = 0; s < SlotPlayers.Length; s++)
        {
            if (SlotPlayers[s] < 0 || s == LocalSlot || s_leftDone.Contains(s) || s_leftNow.Contains(s)) continue;
            if (!s_pending.TryGetValue(s, out var steps) || !steps.ContainsKey(p_step)) return false;
        }
        return true;
    }

    /// <summary>
    /// Queues the local pilot's input for p_step plus Delay; a joiner sends it out through
    /// LocalInput, the host files it itself.
    /// </summary>
    static void CaptureAndSend(int p_step)
    {
        // Tick the input map first: Capture reads it.
        InputMap.Tick();
        // Spectators and out-of-range slots send nothing, but the input map is still ticked before
        // this check.
        if (LocalSlot < 0 || LocalSlot >= SlotPlayers.Length) return;
        int slotPlayer = SlotPlayers[LocalSlot];
        int targetStep = p_step + Delay;
        MechPilot local = CombatSession.MechOf(slotPlayer);
        PilotInput input = PilotInput.Capture(local);
        if (Current == Mode.Joiner) LocalInput?.Invoke(targetStep, input);
        else ReceiveInput(LocalSlot, targetStep, input);
    }

    static void Execute(Bundle p_bundle)
    {
        // All of the bundle's input is applied inside SimLoop's step.
        SimLoop.RunStep(() => ApplyBundle(p_bundle));
        // Hash now, before stepping on, and every step: a divergence must be caught at the
        // step it happens, repeats included (perf/determinism tests, 7.2's Desync port).
        ulong[] p_parts = new ulong[9];
        ulong p_hash = SimState.Hash(p_bundle.Step, p_parts);
        // Recording comes after the step runs, so the movie holds only bundles that were actually
        // executed.
        Record(p_bundle);
        if (Current == Mode.Replay && s_replay != null) s_replayIndex++;
        StepChecksum?.Invoke(p_bundle.Step, p_hash, p_parts);
        // Steps come from the bundle, not a counter, so a joiner's step picks up after a snapshot.
        NextStep = p_bundle.Step + 1;
    }

    static void ApplyBundle(Bundle p_bundle)
    {
        // Only slots present in both the pilot list and the bundle are applied; a shorter bundle
        // leaves the remaining slots as they were.
        for (int s = 0; s < SlotPlayers.Length && s < p_bundle.Inputs.Length; s++)
        {
            MechPilot mech = CombatSession.MechOf(SlotPlayers[s]);
            if (mech == null) continue;
            // Self-destruct is forced before that step's input is applied.
            if ((p_bundle.LeftMask & (1 << s)) != 0) mech.Sim.ForceSelfDestruct();
            PilotInput input = p_bundle.Inputs[s];
            input?.ApplyTo(mech);
        }
    }

    // ---- joiner / host input flow ----
    static readonly Dictionary<int, SortedDictionary<int, PilotInput>> s_pending = new Dictionary<int, SortedDictionary<int, PilotInput>>();
    static readonly Dictionary<int, PilotInput> s_last = new Dictionary<int, PilotInput>();
    static readonly List<int> s_leftNow = new List<int>();
    static readonly HashSet<int> s_leftDone = new HashSet<int>();
    static readonly Queue<Bundle> s_queue = new Queue<Bundle>();

    /// <summary>Input for <p_step>: own slot from LocalInput, remote slots from the port.</summary>
    public static void ReceiveInput(int p_slot, int p_step, PilotInput p_input)
    {
        // Input is kept only for steps from NextStep to NextStep + 64; with NextStep 100, step 99
        // and step 165 are both dropped.
        if (p_step < NextStep || p_step > NextStep + 64) return;   // stale, or implausibly far ahead
        if (p_slot < 0 || p_slot >= SlotPlayers.Length) return;
        if (!s_pending.TryGetValue(p_slot, out var steps)) s_pending[p_slot] = steps = new SortedDictionary<int, PilotInput>();
        // The first input filed for a step stays; later copies for the same step never replace it.
        if (!steps.ContainsKey(p_step)) steps[p_step] = p_input;    // a client's retransmit, first one counts
    }

    /// <summary>Slot's pilot is logically gone on the host from now on.</summary>
    public static void SlotLeft(int p_slot)
    {
        // Bad slots and repeat notices are ignored, so a departure reaches only one bundle.
        if (p_slot < 0 || p_slot >= SlotPlayers.Length || s_leftDone.Contains(p_slot) || s_leftNow.Contains(p_slot)) return;
        s_leftNow.Add(p_slot);
    }

    public static void ReceiveBundle(Bundle p_bundle) => s_queue.Enqueue(p_bundle);

    /// <summary>Joiner: loads the host's snapshot of a step, drops the queued bundles before
    /// it and carries on from there.</summary>
    public static bool LoadSnapshot(int p_step, byte[] p_snapshot)
    {
        // On a failed read the queue and step counter are left as they were and false is returned.
        if (!SimState.Read(p_snapshot, out string problem))
        {
            Debug.LogError($"Lockstep: snapshot of step {p_step} not loaded: {problem}");
            return false;
        }
        var keep = new List<Bundle>();
        // Bundles older than the snapshot are dropped while the queue's order is kept.
        foreach (Bundle bundle in s_queue) if (bundle.Step >= p_step) keep.Add(bundle);
        s_queue.Clear();
        foreach (Bundle bundle in keep) s_queue.Enqueue(bundle);
        NextStep = p_step;
        s_synced = true;
        // Interpolation history from before the jump is cleared so displays don't blend across the
        // snapshot.
        SimInterpolation.Clear();
        Debug.Log($"Lockstep: snapshot of step {p_step} loaded ({p_snapshot.Length} bytes)");
        return true;
    }

    // ---- recording ----
    public static bool IsRecording => s_recording != null;

    static void StartRecording()
    {
        // The slot list is cloned so later changes to SlotPlayers do not alter the recorded one.
        s_recording = new Recording
        {
            CmdLine = RecordCmdLine, Mission = RecordMission, NetRules = NetMatch.Active, LocalSlot = LocalSlot,
            Delay = Delay, SlotPlayers = (int[])SlotPlayers.Clone(),
            MatchCode = RecordMatchCode, TeamMode = RecordTeamMode,
        };
        if (RecordMatch != null)
            foreach (var slot in RecordMatch)
                s_recording.Match.Add(new NetLobby.MatchSlot
                {
                    NetId = slot.NetId, Name = slot.Name, ChassisKey = slot.ChassisKey,
                    Variant = slot.Variant, Team = slot.Team, Faction = slot.Faction,
                });
        Debug.Log($"Lockstep: recording ({(s_recording.NetRules ? "match" : "single player")}, {SlotPlayers.Length} slots)");
    }

    static void Record(Bundle p_bundle)
    {
        if (s_recording == null || Current == Mode.Replay) return;
        // Bundles are stored already serialised.
        s_recording.Bundles.Add(p_bundle.ToArray());
    }

    public static void SaveRecording()
    {
        SaveMovie(s_recording);
        s_recording = null;
    }

    // ---- replay: the bundles *are* the whole game (docs/gameplay-specs/lockstep-sim.md §
    // "Replay: bundle playback", §5.20).  Same MissionCoroutine, same bundles, so mechs,
    // meteors, the bots, the score: all identical to the recorded run.

    public static bool Replaying => Current == Mode.Replay && s_replay != null;

    public static string ReplayCmdLine => s_replay?.CmdLine;
    public static IList<NetLobby.MatchSlot> ReplayMatch => s_replay?.Match;
    public static string ReplayMatchCode => s_replay?.MatchCode;
    public static bool ReplayTeamMode => s_replay != null && s_replay.TeamMode;
    public static int ReplayLocalSlot => s_replay?.LocalSlot ?? -1;
    /// <summary>
    /// Expects LoadMovie to have set s_replay; the replay is set up with the recorded pilot list
    /// and delay, and the same seed as Begin.
    /// </summary>
    public static void BeginReplay()
    {
        Reset();
        SlotPlayers = (int[])s_replay.SlotPlayers.Clone();
        // A replay has no local pilot, so it neither captures nor sends input.
        LocalSlot = -1;                                      // display clock while following
        Delay = s_replay.Delay;
        SimMain.SetPilots(SlotPlayers);
        SimRandom.InitRandom(0);
        Running = true;                                      // bundles need no other sync
    }

    // ---- movies ----
    // The file holds the session's setup and its bundles, nothing more.

    /// <summary>Folder the finished games live in, beside the executable.</summary>
    public const string MovieFolderName = "GameRecordings";
    /// <summary>Extension of a saved game.</summary>
    public const string MovieExtension = ".mekmovie";

    /// <summary>
    /// The first four bytes of every movie; LoadMovie rejects a file that doesn't start with them.
    /// </summary>
    const uint MovieMagic = 0x564F4D4D;              // "MMOV" on disk
    /// <summary>
    /// Any other version is refused at load, since a changed sim would play the bundles into a
    /// different game.
    /// </summary>
    public const int SimVersion = 1;    // bump when bundle pacing, content or order changes (movie compatibility)

    /// <summary>One session's setup and bundles, being recorded or loaded for playback.</summary>
    sealed class Recording
    {
        public string CmdLine, Mission;
        public bool NetRules, Saved;
        public int LocalSlot, Delay;
        public int[] SlotPlayers;
        public string MatchCode;
        public bool TeamMode;
        public readonly List<NetLobby.MatchSlot> Match = new List<NetLobby.MatchSlot>();
        public readonly List<byte[]> Bundles = new List<byte[]>();
    }

    static Recording s_recording;

    /// <summary>
    /// Each recording is saved at most once, even if both End and SaveRecording reach it.
    /// </summary>
    static void SaveMovie(Recording p_recording)
    {
        if (p_recording == null || p_recording.Saved) return;
        // Nothing is written without bundles or while movie recording is switched off in the
        // options.
        if (p_recording.Bundles.Count == 0 || !GameplayOptions.RecordMovies) return;
        // Marked saved before writing, so a failed write is not tried again.
        p_recording.Saved = true;
        try
        {
            Directory.CreateDirectory(MovieFolder);
            string stem = SafeFileName(string.IsNullOrEmpty(p_recording.Mission) ? "Mission" : p_recording.Mission)
                        + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
            string path = Path.Combine(MovieFolder, stem + MovieExtension);
            // An existing name gets " (2)", " (3)" and so on until a free name is found.
            for (int dup = 2; File.Exists(path); dup++) path = Path.Combine(MovieFolder, $"{stem} ({dup}){MovieExtension}");
            using var w = new BinaryWriter(File.Create(path));
            // LoadMovie reads the fields back in exactly this order and with these types; change
            // both together.
            w.Write(MovieMagic);
            w.Write(SimVersion);
            w.Write(p_recording.Mission ?? string.Empty);
            w.Write(p_recording.CmdLine ?? string.Empty);
            w.Write(p_recording.NetRules);
            w.Write(p_recording.LocalSlot);
            w.Write(p_recording.Delay);
            w.Write(p_recording.SlotPlayers.Length);
            foreach (int p in p_recording.SlotPlayers) w.Write(p);
            // The lobby records that built the pilot rows: without them a replay's master
            // store is empty and every slot falls back to a default sprite.
            w.Write(p_recording.MatchCode ?? string.Empty);
            w.Write(p_recording.TeamMode);
            w.Write(p_recording.Match.Count);
            foreach (var src in p_recording.Match)
            {
                w.Write(src.NetId);
                w.Write(src.Name ?? string.Empty);
                w.Write(src.ChassisKey ?? string.Empty);
                w.Write(src.Variant ?? string.Empty);
                w.Write(src.Team);
                w.Write(src.Faction);
            }
            w.Write(p_recording.Bundles.Count);
            // Each bundle is written with its length first, so the reader can read them back one
            // by one.
            foreach (var bytes in p_recording.Bundles) { w.Write(bytes.Length); w.Write(bytes); }
            Debug.Log($"Lockstep: movie of {p_recording.Bundles.Count} steps written to {path}");
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        { Debug.LogWarning("Lockstep: the movie wasn't written: " + e.Message); }
    }

    static string SafeFileName(string p_name)
    {
        char[] bad = Path.GetInvalidFileNameChars();
        char[] clean = p_name.Trim().ToCharArray();
        // Characters the file system rejects become underscores; a name that ends up empty falls
        // back to "Mission".
        for (int i = 0; i < clean.Length; i++) if (Array.IndexOf(bad, clean[i]) >= 0) clean[i] = '_';
        string result = new string(clean);
        return result.Length > 0 ? result : "Mission";
    }

    /// <summary>Loads a movie and starts playing it; a false carries a problem note.</summary>
    public static bool LoadMovie(string p_path, out string p_problem)
    {
        p_problem = null;
        var rec = new Recording();
        try
        {
            using var r = new BinaryReader(File.OpenRead(p_path));
            // Files under 8 bytes cannot hold the magic number and the version and are turned away
            // before any read.
            if (r.BaseStream.Length < 8 || r.ReadUInt32() != MovieMagic) { p_problem = "That isn't a MekEngine movie.#OK"; return false; }
            int version = r.ReadInt32();
            if (version != SimVersion) { Debug.LogWarning($"Lockstep: {p_path} is sim version {version}, this is {SimVersion}"); p_problem = "This movie was recorded by|another version of MekEngine|and can't be played.#OK"; return false; }
            rec.Mission = r.ReadString();
            rec.CmdLine = r.ReadString();
            rec.NetRules = r.ReadBoolean();
            rec.LocalSlot = r.ReadInt32();
            rec.Delay = r.ReadInt32();
            rec.SlotPlayers = new int[r.ReadInt32()];
            for (int i = 0; i < rec.SlotPlayers.Length; i++) rec.SlotPlayers[i] = r.ReadInt32();
            rec.MatchCode = r.ReadString();
            rec.TeamMode = r.ReadBoolean();
            int matchCount = r.ReadInt32();
            for (int i = 0; i < matchCount; i++)
                rec.Match.Add(new NetLobby.MatchSlot
                {
                    NetId = r.ReadUInt64(), Name = r.ReadString(), ChassisKey = r.ReadString(),
                    Variant = r.ReadString(), Team = r.ReadInt32(), Faction = r.ReadInt32(),
                });
            int bundleCount = r.ReadInt32();
            // A file that runs out early throws an IOException, which the catch below turns into
            // an unreadable-movie note.
            for (int i = 0; i < bundleCount; i++) rec.Bundles.Add(r.ReadBytes(r.ReadInt32()));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is OverflowException || e is ArgumentException)
        { Debug.LogWarning($"Lockstep: {p_path} wasn't read: {e.Message}"); p_problem = "The movie couldn't be read.#OK"; return false; }
        // Nothing replaces the current state until the file has fully loaded, holds bundles and a
        // command line.
        if (rec.Bundles.Count == 0 || string.IsNullOrEmpty(rec.CmdLine)) { p_problem = "The movie is empty.#OK"; return false; }
        // Any recording in progress is dropped without being saved.
        s_recording = null;
        s_replay = rec;
        s_movie = true;
        s_movieOver = s_movieFree = false;
        s_replayIndex = 0;
        Current = Mode.Replay;
        Debug.Log($"Lockstep: playing {p_path} ({rec.Mission}, {rec.Bundles.Count} steps, {(rec.NetRules ? "match" : "single player")})");
        return true;
    }

    /// <summary>True while playing a movie (tape deck enabled, Stop key, end button).</summary>
    public static bool Movie => Current == Mode.Replay && s_movie && s_replay != null;
    static bool s_movie;
    /// <summary>True once the last step is simmed and the end banner shown; true while the free camera is on.</summary>
    static bool s_movieOver, s_movieFree;

    /// <summary>Keys first; then re-simulate at most a few bundles a frame while
    /// playback stays on the presentation clock's pace.</summary>
    static void MovieFrame(ref int p_steps)
    {
        MovieKeys();
        // Esc may have stopped the movie in MovieKeys; stepping on would then read a cleared
        // replay.
        if (!Movie) return;
        while (SimClock.StepDue && p_steps++ < MaxStepsPerFrame && s_replayIndex < s_replay.Bundles.Count)
        {
            // The input map is ticked for each replayed step, as in live capture.
            Demech2.InputMap.Tick();
            Execute(Bundle.Read(s_replay.Bundles[s_replayIndex]));
        }
        SimClock.DropBacklog();
        // The end banner is shown once; the movie stays open until Esc.
        if (s_replayIndex >= s_replay.Bundles.Count && !s_movieOver)
        {
            s_movieOver = true;
            TimedOverlays.ShowInGameMessage("End of movie: press ESC to exit", 1, 5430, 100);
        }
    }

    /// <summary>Esc stops; V toggles the free camera; Space cycles the tracked pilot.</summary>
    static void MovieKeys()
    {
        Keyboard kb = CheatCodes.GameKeyboard;
        if (kb == null) return;
        if (kb.escapeKey.wasPressedThisFrame) { StopMovie(); return; }
        if (kb.vKey.wasPressedThisFrame)
        {
            // Spectating stays on so the camera keeps the pilot it was tracking when the view
            // changes.
            Eyepoint.g_spectating = true;     // keep tracking whoever was watched
            s_movieFree = !s_movieFree;
            if (s_movieFree) Eyepoint.SetViewMode(2);
            else FollowView();
        }
        else if (kb.spaceKey.wasPressedThisFrame)
        {
            Eyepoint.g_spectating = true;
            Eyepoint.CycleTrackedPlayer(true, false);
            s_movieFree = false;
            FollowView();
        }
    }

    /// <summary>The tracked pilot's view: the cockpit while it is the local pilot's running
    /// mech, an external one otherwise.</summary>
    static void FollowView()
    {
        Eyepoint.SetViewMode(Eyepoint.g_trackedPlayer == SimMain.g_localPlayerId && !Debris.g_localMechLost
            ? 0 : 1);
    }

    /// <summary>True for actions a movie also honours (the external view keys the replay uses).</summary>
    public static bool MovieKey(int p_action)
    {
        // Actions 9 to 13, 19 and 21 to 23 are the ones honoured during a movie.
        return (p_action >= 9 && p_action <= 13)
            || p_action == 19
            || (p_action >= 21 && p_action <= 23);
    }

    /// <summary>
    /// Stops without Reset; ShellMain takes over from here.
    /// </summary>
    static void StopMovie()
    {
        s_replay = null;
        s_movie = false;
        Current = Mode.Off;
        ShellMain.ReturnFromMovie();
    }

    /// <summary>Saved games, newest first (shell's watch replay list).</summary>
    public static List<FileInfo> Movies()
    {
        var result = new List<FileInfo>();
        try
        {
            var dir = new DirectoryInfo(MovieFolder);
            if (dir.Exists) result.AddRange(dir.GetFiles("*" + MovieExtension));
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        { Debug.LogWarning("Lockstep: GameRecordings wasn't listed: " + e.Message); }
        // Newest first by last write time; an unreadable folder gives an empty list rather than an
        // error.
        result.Sort((a, b) => b.LastWriteTime.CompareTo(a.LastWriteTime));
        return result;
    }

    /// <summary>Folder the movies live in, beside the executable.</summary>
    public static string MovieFolder
    {
        get
        {
            // The folder sits beside the data folder, falling back to the working folder when
            // there is no parent directory.
            string basePath = Path.GetDirectoryName(Application.dataPath) ?? ".";
            return Path.Combine(basePath, MovieFolderName);
        }
    }
    static Recording s_replay;
    static int s_replayIndex;

    /// <summary>Command line and mission name the recorded session ran under.</summary>
    public static string RecordCmdLine, RecordMission;
    /// <summary>The lobby the movie's players occupy: names, chassis and variants.</summary>
    public static IList<NetLobby.MatchSlot> RecordMatch;
    /// <summary>The session's lobby code and team mode, restored with the movie's pilot rows.</summary>
    public static string RecordMatchCode;
    public static bool RecordTeamMode;
}
