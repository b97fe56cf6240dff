/*
 * Builds a mission from its command line and starts play. Start is a coroutine that picks the
 * command line (network match, simulator command line, replay, or the mw2prm.cfg handoff), parses
 * it, shows the loading screen, waits for a host's map if one is still arriving, and runs the
 * world build steps. It then places the camera. Only when the local player's mech model exists
 * does it set up the sim, pilots, network driver and cockpit. OnDestroy undoes the static sim,
 * input, audio and cursor state that Start sets, and OnGUI draws the mission name and any load
 * error.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Demech2;
using MWImporter;
using UnityEngine;

/// <summary>
/// Loads a mission's world from the launcher's handoff, then the mechs,
/// and starts the sim in the local player's cockpit.
/// </summary>
public sealed class WorldScene : MonoBehaviour
{
    public const string Scene = "World";

    /// <summary>The baked sky/fog and any scene skybox.</summary>
    [SerializeField] private WorldEnvironment environment;

    /// <summary>The camera, placed at the cockpit or the mission's start.</summary>
    [SerializeField] private FreeCamera freeCamera;

    /// <summary>
    /// The legacy holders from MechViewer.CreateLegacyHolders, handed to the world build steps.
    /// </summary>
    private SceneLoad textures;
    private SceneModel world;
    private string mission;
    /// <summary>
    /// Set only on the early exits of Start. While it is non-null, OnGUI prints it in the top-left
    /// corner.
    /// </summary>
    private string error;

    /// <summary>Whether the sim behind the scene is live.</summary>
    private bool loaded;

    /// <summary>Whether the local driver owns its cockpit's camera.</summary>
    private bool cockpit;

    /// <summary>
    /// Each early exit sets error and stops, leaving the scene empty with only the message shown.
    /// </summary>
    private IEnumerator Start()
    {
        Cursor.visible = true;
        if (!GameFiles.Valid)
        {
            error = "No game folder (gamefolder.txt): start from the MainMenu scene.";
            yield break;
        }

        // The command line comes from the network match, the simulator
        // command line, a replay, or the launcher's mw2prm.cfg.
        string o_cmd = NetMatch.Active ? NetMatch.CmdLine : null;
        // A network match's command line takes priority over the simulator's; a replay overrides
        // both below.
        if (o_cmd == null && SimCommandLine.Active)
        {
            o_cmd = SimCommandLine.CmdLine;
        }
        // Only a live match that isn't a replay uses the match's map; everything else passes null.
        AssetSource.UseMap(NetMatch.Active && !Lockstep.Replaying ? NetMatch.Map : null);
        if (Lockstep.Replaying)
        {
            // A replay rebuilds its command line from the recorded match roster when there is one,
            // and otherwise reuses the recorded command line.
            o_cmd = Lockstep.ReplayMatch != null && Lockstep.ReplayMatch.Count > 0
                ? NetHandoff.Write(Lockstep.ReplayMatch, Lockstep.ReplayLocalSlot, Lockstep.ReplayMatchCode,
                    Lockstep.ReplayTeamMode)
                : Lockstep.ReplayCmdLine;
        }
        if (o_cmd == null)
        {
            try
            {
                // The nested conditional runs MercsSim's reader when it is active; otherwise
                // SimHandoff must parse the file. A missing file, a failed parse, or an I/O or
                // permission error all leave o_cmd null.
                string t_cfg = GameFiles.SimFile("mw2prm.cfg");
                o_cmd = File.Exists(t_cfg) && MercsSim.Active
                    ? MercsSim.CommandLine(File.ReadAllBytes(t_cfg))
                    : File.Exists(t_cfg) && SimHandoff.Parse(File.ReadAllBytes(t_cfg))
                        ? SimHandoff.CmdLine : null;
            }
            catch (Exception e_read) when (e_read is IOException || e_read is UnauthorizedAccessException)
            {
                // No handoff: the error screen below.
            }
        }
        if (o_cmd == null)
        {
            error = "No mw2prm.cfg: launch a mission from the shell.";
            yield break;
        }
        // What to replay needs the mission that ran this time.
        Lockstep.RecordCmdLine = o_cmd;
        if (!NetMatch.Active)
        {
            // Outside a network match, any match roster recorded earlier is cleared.
            Lockstep.RecordMatch = null;
        }
        string t_player;
        string t_other;

        WorldBuilder.ParseCommandLine(o_cmd, out mission, out t_player, out t_other,
            out string t_playerFormation, out string t_otherFormation);
        Lockstep.RecordMission = mission;
        LoadingScreen loading = LoadingScreen.Begin(t_playerFormation, t_otherFormation, true);
        // If LoadingScreen.Begin returns null, this wait is skipped entirely.
        while (loading != null && !loading.Shown)
        {
            yield return null;
        }
        NetLobby lobby = NetMatch.Active && !Lockstep.Replaying ? NetMatch.Lobby : null;
        if (lobby != null && lobby.MapPending)
        {
            // The loop ends when the map arrives or the lobby leaves InMatch. The MatchMap check
            // below then tells the two cases apart.
            while (lobby.MapPending && lobby.State == NetLobby.Phase.InMatch)
            {
                if (loading != null)
                {
                    loading.SetStatus(string.Format("Receiving the host's map {0:F0}%",
                        lobby.MapProgress * 100f));
                }
                yield return null;
            }
            if (lobby.MatchMap == null)
            {
                error = "The host's map didn't arrive.";
                NetMatch.Return();
                yield break;
            }
            NetMatch.MapReceived();
            // The received map replaces the null map chosen before the wait.
            AssetSource.UseMap(NetMatch.Map);
        }

        // Status updates go nowhere when there is no loading screen.
        Action<string> t_status = t_text =>
        {
            if (loading != null)
            {
                loading.SetStatus(t_text);
            }
        };
        // Stays true until the end of Start or OnDestroy.
        SimLoop.Loading = true;
        textures = MechViewer.CreateLegacyHolders();

        SimClock.Restart();
        SimInterpolation.Clear();

        Demech2.Audio.Load();
        yield return SoundMods.Preload(t_status);
        DisplayBrightness.Load();

        // Each mission starts from the default options.
        Demech2.SystemSettings.Reset(false);

        // The built world comes back through the callback and is stored in world, which every
        // later step reads.
        yield return LoadSteps.Run(WorldBuilder.BuildSteps(mission, -1, textures, environment,
            p_world => world = p_world, t_status, t_player, t_other));

        t_status("Preparing mechs");
        yield return null;

        // In a match, or in a replay under network rules, the local player id comes from the match
        // rather than the build.
        if (NetMatch.Active || Lockstep.ReplayNetRules)
        {
            // The match's own view: its local player and its side teams.
            Demech2.SimMain.g_localPlayerId = NetMatch.LocalPlayerIndex(world);
            world.SideTeamsByLocalStar();
        }
        MissionMusic.Reset(world.Settings.MusicResource);
        foreach (Player o_player in world.Players)
        {
            // The check keeps a model from getting a second LegacyMechAnimation.
            if (o_player.m_model != null && o_player.m_model.GetComponent<LegacyMechAnimation>() == null)
            {
                o_player.m_model.AddComponent<LegacyMechAnimation>();
            }
        }

        // This is true only when the local player's model is built. Otherwise the camera goes to
        // the world's start and the whole sim block below is skipped.
        cockpit = PlaceAtEye(world, freeCamera);
        if (!cockpit)
        {
            PlaceAtStart(world, freeCamera);
        }
        loaded = true;

        yield return null;
        yield return null;

        for (int i_view = 0; i_view < world.Players.Count; i_view++)
        {
            LegacyMechAnimation o_anim = world.Players[i_view].m_model != null
                ? world.Players[i_view].m_model.GetComponent<LegacyMechAnimation>() : null;
            if (o_anim != null && o_anim.Player != null)
            {
                // Exactly the animations whose player index equals SimMain.g_localPlayerId are
                // marked local.
                o_anim.Player.m_isLocal = world.Players[i_view].m_index == SimMain.g_localPlayerId;
            }
        }

        NetMatchDriver t_driver = null;

        if (cockpit)
        {
            t_status("Starting mission");
            yield return null;
            SimNodes.Reset();
            MapGround t_ground = new MapGround(world);
            InputMap.Load();
            CombatSession.Begin(world);
            SimMain.g_terrain = t_ground;
            PlayerSteering.Local = new PlayerSteering(true);
            Debris.g_localMechLost = false;
            MissionEnd.Begin();

            // The AI scripts, out of the sim data's project.
            PrjFile t_scriptPrj = MWArchive.Instance != null ? MWArchive.Instance.Prj : null;
            // With no archive project, the loader returns null for every script id.
            AiScripts.LoadAIScripts(t_id => t_scriptPrj == null
                ? null : PrjCache.Resource(t_scriptPrj, "AIT", t_id));

            if (GameplayOptions.NonStandard)
            {
                Debug.Log("WorldScene: non-standard gameplay: "
                   + string.Join(", ", GameplayOptions.NonStandardOptions()));
            }
            // A replay takes precedence over a live match and over recording.
            if (Lockstep.Replaying)
            {
                Lockstep.BeginReplay();
                // The mechs that recorded players drove replay their input, not the AI.
                foreach (int i_slot in Lockstep.SlotPlayers)
                {
                    // Slots outside the player list are ignored. Setting m_aiMode to 0 lets the
                    // recorded input drive those mechs instead of the AI.
                    if (i_slot >= 0 && i_slot < world.Players.Count)
                    {
                        world.Players[i_slot].m_aiMode = 0;
                    }
                }
            }
            else if (NetMatch.Active)
            {
                NetMatchDriver.Prepare(world);
            }
            else if (Lockstep.RecordWanted)
            {
                // A fresh recording lists only the local player's slot.
                Lockstep.Begin(Lockstep.Mode.Record, new[] { SimMain.g_localPlayerId });
                Lockstep.Running = true;
            }
            MechPilot t_flier = null;
            foreach (Player o_player in world.Players)
            {
                if (o_player.m_model == null)
                {
                    continue;
                }
                // A pilot is attached for each player with a model. t_flier keeps the one whose
                // index is the local player's.
                MechPilot t_mech = MechPilot.Attach(world, o_player, t_ground);
                if (o_player.m_index == SimMain.g_localPlayerId)
                {
                    t_flier = t_mech;
                }
            }
            // The driver comes after the pilots.
            if (NetMatch.Active)
            {
                t_driver = NetMatchDriver.Begin(gameObject, world);
            }
            StarOrders.FirstAI();
            // The command pages are prepared once the star's slots are filled.
            SimMenus.FirstMenu();
            List<Transform> t_targets = new List<Transform>();
            foreach (Player o_player in world.Players)
            {
                if (o_player.m_model != null)
                {
                    t_targets.Add(o_player.m_model.transform);
                }
            }
            SimNodes.Build(world.transform, t_targets);
            MissionMusic.Start();
            CockpitDriver.Attach(world, t_flier, freeCamera.GetComponent<CockpitCamera>());
            // The cursor is locked and hidden only for a cockpit start; OnDestroy restores it.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        // A networked mission holds on the loading screen until the match
        // begins; everyone else drops it at once.
        if (t_driver != null && loading != null)
        {
            // The loop ends when the driver reports Begun or the network match stops being active.
            t_driver.LoadingScreenWaits = true;
            t_status("Waiting for players");
            while (t_driver != null && !t_driver.Begun && NetMatch.Active)
            {
                yield return null;
            }
            if (t_driver != null)
            {
                t_driver.LoadingScreenWaits = false;
            }
        }
        // Loading is cleared before the screen is dropped, on every path that reaches here.
        SimLoop.Loading = false;
        if (loading != null)
        {
            loading.Stop();
        }
    }

    /// <summary>
    /// OnDestroy runs whether or not Start finished, so each reset here must tolerate a half-built
    /// or never-started sim.
    /// </summary>
    private void OnDestroy()
    {
        SimLoop.Loading = false;
        SimMenus.FreeMenus();
        InputMap.GameplayInputEnabled = true;
        Demech2.SystemSettings.Reset(false);
        MissionMusic.Reset(-1);
        // Audio settings are saved only after a load got as far as placing the camera.
        if (loaded && GameFiles.Valid)
        {
            Demech2.Audio.Save();
        }
        Lockstep.End();
        CombatSession.End();
        SimMain.g_terrain = null;
        SimNodes.Reset();

        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Places the camera at the world record's start, or just above the
    /// origin when the record has none.
    /// </summary>
    public static void PlaceAtStart(SceneModel p_world, FreeCamera p_camera)
    {
        if (p_camera == null || p_world == null)
        {
            return;
        }
        SceneModel.WorldSettings o_settings = p_world.Settings;
        // The start position is in sim units, scaled down by 100. For example, (1500, 200, -3000)
        // places the camera at (15, 2, -30).
        if (o_settings.HasStart)
        {
            p_camera.Place(o_settings.StartPosition / 100f,
                o_settings.StartAngles.x, o_settings.StartAngles.y);
        }
        else
        {
            // With no recorded start, the camera sits 10 units above the origin with zero angles.
            p_camera.Place(new Vector3(0f, 10f, 0f), 0f, 0f);
        }
    }

    /// <summary>
    /// Parks the camera at the local player's mech, at its eye object with
    /// the cockpit shape, or at the mech's root when the eye isn't built.
    /// Returns whether the local player's model is built.
    /// </summary>
    public static bool PlaceAtEye(SceneModel p_world, FreeCamera p_camera)
    {
        if (p_camera == null || p_world == null || p_world.Players.Count == 0)
        {
            return false;
        }
        // The first player whose index matches the local id is used.
        Player o_player = p_world.Players.Find(p => p.m_index == SimMain.g_localPlayerId);
        if (o_player == null || o_player.m_model == null)
        {
            return false;
        }

        // Two values come from the chassis record: the EYEO eye object, and
        // the seat offset in the MGDF's MGEO resource.
        PrjFile t_prj = MWArchive.Instance.Prj;
        // With no chassis record, i_bwd is negative, so the eye stays -1 and the seat 0.
        int i_bwd = MechModel.FindBwd(t_prj, o_player.m_chassis);
        int i_eye = -1;
        int i_seat = 0;
        if (i_bwd >= 0)
        {
            foreach (BwdRecord t_record in BwdStream.Read(t_prj, i_bwd))
            {
                if (t_record.Tag == "EYEO")
                {
                    i_eye = t_record.S16(8);
                }
                else if (t_record.Tag == "MGDF")
                {
                    byte[] o_gunner = PrjCache.Resource(t_prj, "MGEO", t_record.Ref(8).Resolve(t_prj, 5));
                    // The seat is read as a 32-bit integer from bytes 4 to 7, so the resource must
                    // hold at least 8 bytes.
                    if (o_gunner != null && o_gunner.Length >= 8)
                    {
                        i_seat = BitConverter.ToInt32(o_gunner, 4);
                    }
                }
            }
        }
        Transform t_eyeObject = null;
        if (i_eye >= 0)
        {
            // The eye is the object under the model with that number.
            foreach (ObjectParams t_object in o_player.m_model.GetComponentsInChildren<ObjectParams>(true))
            {
                // The model's own root is skipped, and the first matching object wins.
                if (t_object.transform != o_player.m_model.transform && t_object.objID == i_eye)
                {
                    t_eyeObject = t_object.transform;
                    break;
                }
            }
            if (t_eyeObject == null)
            {
                Debug.LogWarning(string.Format("WorldScene: {0}'s eye object {1} wasn't built",
                    o_player.m_chassis, i_eye));
            }
        }
        // The cockpit's own shape, added under the mech's model.
        Transform t_cockpit = MechViewer.AddCockpit(o_player.m_model, o_player.m_chassis);
        if (t_cockpit == null)
        {
            Debug.LogWarning("WorldScene: " + o_player.m_chassis + " has no cockpit shape");
        }
        // The window is the cockpit's parent, but only if that parent has a UseMesh.
        Transform t_window = t_cockpit != null && t_cockpit.parent != null
            && t_cockpit.parent.GetComponent<UseMesh>() != null ? t_cockpit.parent : null;
        // Without an eye object, the camera follows the model root with no cockpit shape and a
        // seat of 0.
        CockpitCamera.Attach(p_camera.GetComponent<Camera>(),
            t_eyeObject != null ? t_eyeObject : o_player.m_model.transform,
            o_player.m_model.transform, t_window,
            t_eyeObject != null ? t_cockpit : null, t_eyeObject != null ? i_seat : 0);
        // This returns true even when the eye or cockpit is missing, because only the model has to
        // exist.
        return true;
    }

    private void OnGUI()
    {
        Camera o_main = Camera.main;
        if (!string.IsNullOrEmpty(mission) && o_main != null)
        {
            // pixelRect counts from the bottom, but GUI counts from the top, so the top is
            // Screen.height minus yMax. On a 1080-pixel screen with a full viewport, the top is 0.
            Rect o_pixels = o_main.pixelRect;
            GUIStyle o_style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerRight };
            // The lower-right alignment and the 10-pixel trim on width and height keep the name 10
            // pixels in from the viewport's right and bottom edges.
            GUI.Label(new Rect(o_pixels.xMin, Screen.height - o_pixels.yMax,
                o_pixels.width - 10f, o_pixels.height - 10f), Path.GetFileName(mission), o_style);
        }
        if (error == null)
        {
            return;
        }
        GUI.Label(new Rect(10f, 10f, 900f, 22f), error);
    }
}
