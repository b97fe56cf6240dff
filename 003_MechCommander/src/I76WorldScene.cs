using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

/// <summary>
/// The rebuilt world: one captured mission built from .DAT geometry, with a captured car
/// for the player (WHEELS.DLL's DrawAll is the blit that walks the same world). This is
/// also the first place the reader's .laf/.dfx pairs meet something to attach to.
/// </summary>
public sealed class I76WorldScene : MonoBehaviour
{
    public const string Scene = "I76World";

    /// <summary>The main camera: left on the scene by InterstateJazz.unity, documented rather
    /// than found at runtime.</summary>
    [SerializeField] private Camera view;

    /// <summary>Object type 0x01 (object.h ObjectType_NORMAL): the object-record kind; the
    /// world's own word for a vehicle, which its own flag bits read against.</summary>
    private const int VehicleClass = 1;

    /// <summary>Object flag bit 4 (object.h ObjectFlag_PLAYER): the player's start.</summary>
    private const int PlayerFlag = 0x10;

    /// <summary>The cockpit eye's fixed downward pitch, in degrees.</summary>
    private const float EyePitch = -13f;

    /// <summary>The cockpit view's horizontal field of view, in degrees.</summary>
    private const float HorizontalFov = 90f;

    /// <summary>The cockpit's vertical field of view: the horizontal one over a 4:3 screen.</summary>
    private static float VerticalFov =>
        Camera.HorizontalToVerticalFieldOfView(HorizontalFov, 4f / 3f);

    private I76Resources resources;
    private I76WorldBuilder builder;
    private I76VehicleWorld vehicles;
    private I76VehicleBody playerBody;
    private I76CombatWorld combat;
    private I76AiWorld ai;
    private I76MissionScript script;
    private I76DriveInput input;
    /// <summary>UIMgr_GetSwayCoords(): the cockpit's head-turn and sway quaternion, set only
    /// by the cockpit view's own update; the eye node composes it after the eye's pitch.</summary>
    private UnityEngine.Transform sway;
    private UnityEngine.Transform eyeNode;
    /// <summary>VEH_AnimInit / _data_8037c: the wheel.dfx steering wheel in the cockpit art,
    /// its target angle set where the car's steering is read; null without one.</summary>
    private I76SteeringWheel steeringWheel;
    /// <summary>CHAD_eSelfTarget / CHAD_RADAR: the captured radar set, drawn into its own
    /// viewport in the cockpit view; null when the .VDF's radar part names nothing we hold.</summary>
    private I76Radar radar;
    private I76Binoculars binoculars;
    private I76GunLamps lamps;
    private I76MeleeScoreboard scoreboard;

    /// <summary>the INVOKE synchronization, on the scene side: a teleporting move (mission
    /// restart, respawn) rebases the pair before the next copy instead of blending it.</summary>
    private bool rigSnap;

    /// <summary>uisound.c _string_0801e (UISOUND_WIND, "adwind.wav"): the rush held every
    /// sim frame while the view is outside the cockpit or scripted.</summary>
    private const string WindSound = "adwind.wav";

    /// <summary>The keyboard self-destruct request: serviced with the other player keys
    /// in the next sim frame.</summary>
    private bool selfDestruct;

    /// <summary>The rear view's mirror mode at menu open, to put a changed SET MIRROR back.</summary>
    private int menuMirror;

    private UnityEngine.Transform rig;

    private UnityEngine.Vector3 rigPrevPosition;
    private UnityEngine.Vector3 rigCurPosition;
    private Quaternion rigPrevRotation = Quaternion.identity;
    private Quaternion rigCurRotation = Quaternion.identity;
    private Quaternion swayPrev = Quaternion.identity;
    private Quaternion swayCur = Quaternion.identity;
    /// <summary>The current cockpit set: rebuilt on a respawn, while the rig parent survives
    /// (the mission's music and score run straight through the death).</summary>
    private UnityEngine.GameObject cockpitSet;

    private bool dash2D;

    /// <summary>The inside view is on: saves and restores must book the same view state
    /// ShowCockpit set, or the gauge and mirror panels sit components from their views.</summary>
    private bool insideView;
    private I76CockpitLook eyeLook;
    /// <summary>UIODAGETPIT (291x118): both ghost-finger hide toggles off for a clean pit photo.</summary>
    private bool ghostPit;
    /// <summary>UIODAGETPIT: the pit box's package-2 hide toggle (extInstruments).</summary>
    private bool extInstruments;
    private I76Dash2D dash;
    private I76DamageLook playerLook;

    /// <summary>The mission script's camera callbacks (MissionFuncData.source 0x0A..0x0F):
    /// vantage markers, frame picks, the introduction pans; null until the world is built.</summary>
    private I76ScriptCamera scriptCamera;

    private string error;

    /// <summary>SPO_MP/SPO_ME (assault.c): an open car stands a spawn point back up when
    /// not driving, after 30 seconds; a regen pays 400.</summary>
    private const float RegenRange = 10f;
    private const float RegenWait = 30f;
    private const float SpawnClear = 20f;
    private const int RegenScore = 400;

    private float lastRegen;
    private bool regenLeft;

    /// <summary>each opponent's own VCF, in spawn order: a kill hands back this file's
    /// pre-MeleeRespawn read (REREADME.md, nvcl_%x.vcf), and a restart builds from it.</summary>
    private List<byte[]> meleeOpponents;
    /// <summary>opponents present (GWN_Count_0x14 turned into the living set): the wave respawns
    /// when this reaches zero (assault.c meleecar_remove, _data_b6f68).</summary>
    private int meleeLeft;
    private int meleeAggression = 3;
    private int meleeMaxAttackers = 8;

    private const int CamStackSize = 8;

    /// <summary>The developer scenes' sim loops switched off while the world runs.</summary>
    private readonly List<SimLoop> suspendedLoops = new List<SimLoop>();
    /// <summary>The mission script let the player's keys through this sim frame.</summary>
    private bool driveRead = true;
    private readonly I76ExternalCamera external = new I76ExternalCamera();
    /// <summary>The last external view chosen, for the combat-view toggle.</summary>
    private int lastPreset = 16;
    /// <summary>The cockpit is the current view.</summary>
    private bool cockpitNow = true;
    private readonly List<I76VehicleSound> sounds = new List<I76VehicleSound>();
    private readonly Dictionary<string, AudioClip> soundClips = new Dictionary<string, AudioClip>();
    private readonly List<I76Part> spawnPoints = new List<I76Part>();
    private readonly List<I76Part> regenPoints = new List<I76Part>();
    /// <summary>The saved views: was it the cockpit, and the external camera's state.</summary>
    private readonly List<(bool, I76ExternalCamera.State)> camStack = new List<(bool, I76ExternalCamera.State)>();

    public Camera View => view;

    /// <summary>The live cockpit set, for the editing placer's physical-part view switch.</summary>
    public GameObject CockpitSet => cockpitSet;

    /// <summary>
    /// Asks Unity to create the I76 world scene.
    /// </summary>
    /// <param name="p_shellResult">Encoded shell outcome to return to.</param>
    /// <param name="p_mission">Mission file name.</param>
    /// <param name="p_vcf">Player vehicle setup bytes.</param>
    /// <param name="p_vcfName">Player vehicle setup name.</param>
    /// <param name="p_driver">Player driver or pilot name.</param>
    /// <param name="p_startParts">Melee part starting HP.</param>
    /// <param name="p_startWeapons">Melee weapon starting ammo.</param>
    public static void Launch(int p_shellResult, string p_mission, byte[] p_vcf,
                              string p_vcfName, string p_driver,
                              int[] p_startParts = null, Dictionary<int, int> p_startWeapons = null)
    {
        I76WorldHandoff.ShellResult = p_shellResult;
        I76WorldHandoff.Mission = p_mission;
        I76WorldHandoff.Vcf = p_vcf;
        I76WorldHandoff.VcfName = p_vcfName;
        I76WorldHandoff.Driver = p_driver;
        I76WorldHandoff.Outcome = 0;
        I76WorldHandoff.ExitGame = false;
        I76WorldHandoff.Won = false;
        I76WorldHandoff.PartHealth = null;        // TA's carry-over (criteriapanel.c): null here,
        I76WorldHandoff.WeaponHealth.Clear();     // so neither shell reads the last mission's left-over
        I76WorldHandoff.StartPartHealth = p_startParts;   // SPO: pristine parts, empty weapons
        I76WorldHandoff.StartWeaponHealth.Clear();
        if (p_startWeapons != null)
            foreach (var entry in p_startWeapons) I76WorldHandoff.StartWeaponHealth[entry.Key] = entry.Value;

        I76Settings.Load();
        I76Settings.NoteCheats();
        I76Music.Stop();            // the shell's score ends with its scene
        SceneManager.LoadScene(Scene);
    }

    /// <summary>SPO_ME/SPO_MP (assault.c SpawnOpponents): every opponent gets its own
    /// spawn point, SpawnLoc_GetOngoing's cyclic search (_code_27120): L3-3/I76_melee_3.lua
    /// lists two spawns for its three surviving packs, and the way up drives past the third.
    /// Scene loaders both: the shell front-end loads pristine, and the world build can draw
    /// two clips -- a crowded spawn row wrecks its opponents before Start (I76BrWrecked).
    /// A point already taken is skipped (taken_spawn_placement).</summary>
    private static void PlaceOpponents(I76Mission p_mission, I76Part p_player, int p_count,
                                       Dictionary<I76Part, int> p_at)
    {
        // The builder places after the objects are read, so one
        // pass collects the spawn points and a second places them.
        var l_spawns = new List<I76Part>();
        foreach (var (l_part, l_type) in p_mission.Objects)
            if (l_type == VehicleClass && string.Equals(l_part.Name, "spawn", StringComparison.OrdinalIgnoreCase))
                l_spawns.Add(l_part);
        // With no spawn at all, no opponent is placed. The callback then finds no entry and leaves
        // every vehicle as a prop.
        if (l_spawns.Count == 0) { Debug.LogError("I76WorldScene: SpawnLoc_GetLocation(): no spawn points"); return; }

        var l_random = new System.Random();
        for (int l_index = 0; l_index < p_count; l_index++)
        {
            // Picks a random starting spawn, then walks forward cyclically past the player's start
            // and spawns already given an opponent. For example, with 4 spawns and a pick of 3,
            // the walk tries 3, 0, 1 and 2, so every spawn is looked at once at most.
            int l_pick = l_random.Next() % l_spawns.Count;
            for (int l_walk = 0;
                 l_walk < l_spawns.Count && (l_spawns[l_pick] == p_player || p_at.ContainsKey(l_spawns[l_pick]));
                 l_pick = (l_pick + 1) % l_spawns.Count, l_walk++) { }
            // The walk can end after checking every spawn while still resting on a taken one, so
            // this check is made again. When it fails, this opponent stays unplaced and the later
            // ones are still tried.
            if (l_spawns[l_pick] == p_player || p_at.ContainsKey(l_spawns[l_pick]))
            { Debug.LogWarning(string.Format("I76WorldScene: opponent {0} has no spawn point of its own; not placed", l_index)); continue; }
            // The dictionary maps a spawn to an opponent index, and it is filled only here. The
            // builder's callback reads it to decide which spawn builds which opponent.
            p_at[l_spawns[l_pick]] = l_index;
        }
    }

    /// <summary>whreborn.c WhereBornInitialize, fusion TA's SPO_NORMAL branch: the first
    /// spawn holding the player's start flag, then the first bare 'spawn'; the flag's place
    /// purpose state (0 = respawn point, 1 = spawn) ignored, the unfiltered branch only.</summary>
    public static I76Part PlayerStart(I76Mission p_mission)
    {
        // The first pass gives a flagged spawn priority over any bare 'spawn', whatever order the
        // objects come in. Null is returned only when neither pass finds a match.
        foreach (var (l_part, l_type) in p_mission.Objects)
            if (l_type == VehicleClass && (l_part.Flags & PlayerFlag) != 0) return l_part;
        foreach (var (l_part, l_type) in p_mission.Objects)
            if (l_type == VehicleClass && string.Equals(l_part.Name, "spawn", StringComparison.OrdinalIgnoreCase))
                return l_part;
        return null;
    }

    private void Start()
    {
        Cursor.visible = true;      // Unity's player hides the pointer when it locks it
        I76Cheats.Reset();
        // The order matters here. Reset runs after Active is set, so the fresh activation starts
        // with every cheat cleared.
        I76Cheats.Active = true;    // cdmonthly (16); Reset after Active so the new cheat
                                    // starts opted out (the shell's DEBUG screen opts in)

        // A developer scene that ticks the car could be left loaded beside this one
        // (the model viewer, VehicleFidelityTest.Scene: disabling is nearly free);
        // a second physics owner on the player's VehicleSim would run the car twice
        // per FixedUpdate and make a triple sim that knows nothing of the world.
        foreach (SimLoop l_loop in FindObjectsByType<SimLoop>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            Debug.LogWarning("I76WorldScene: MW2's SimLoop was running beside the world: disabled while it runs");
            // Disabled loops are kept in a list so that OnDestroy can enable them again. Nothing
            // here destroys them.
            l_loop.enabled = false;
            suspendedLoops.Add(l_loop);
        }

        // With no mission named, the scene only shows the error through OnGUI. Every later field
        // stays null, and Update and LateUpdate return early on those nulls.
        if (string.IsNullOrEmpty(I76WorldHandoff.Mission))
        {
            // No mission named: the old per-mission scenes baked one in, so their
            // relaunch still works; this one has nothing to build.
            error = $"No mission: launch one from the I76 shell."; 
            return;
        }

        try { resources = new I76Resources(I76Files.Zfs); }
        catch (Exception l_exception)
        {
            error = $"{I76Files.Zfs} could not be opened: {l_exception.Message}";
            return;
        }

        builder = new I76WorldBuilder(resources);

        I76Part l_player = null;
        bool l_looked = false;
        GameObject l_car = null;
        Transform l_eye = null;
        GameObject l_cockpit = null;

        // Instant melee (SPO_ME, Load_Melee_Opponent_CarFile): the opponents are
        // nvcl_N.vcf in the mission zip's root (REREADME.md), distributed one per
        // placed spawn by the builder's delegate below, in the zip's own order.
        var l_opponents = I76WorldHandoff.Melee ? MechWarriorGames.IsNitro ? NitroInstantMelee.ReadMulticar() : I76InstantMelee.ReadMulticar() : null;
        meleeOpponents = l_opponents;
        var l_opponentAt = new Dictionary<I76Part, int>();   // spawn -> opponent index
        var l_opponentVcf = new Dictionary<GameObject, byte[]>();

        string l_path = I76Files.Mission(I76WorldHandoff.Mission);
        if (builder.Load(l_path, out Vector3? l_at, (part, kind) =>
        {
            // The player's start and the opponents' spawns are resolved once, on the first
            // callback. This happens after the builder has read the whole object list, which
            // PlaceOpponents needs.
            if (!l_looked)
            {
                l_player = PlayerStart(builder.Mission);
                l_looked = true;
                if (l_player == null) Debug.LogError("I76WorldScene: " + I76WorldHandoff.Mission + " has no player start");
                if (l_opponents != null) PlaceOpponents(builder.Mission, l_player, l_opponents.Count, l_opponentAt);
            }
            // An opponent spawn hands the opponent its build; every other vehicle
            // (a prop, a door like eqptdoor) stays the prop it always was.
            if (l_opponentAt.TryGetValue(part, out int l_index))
            {
                GameObject l_built = builder.BuildVehicle(l_opponents[l_index],
                    $"nvcl_{l_index:x}.vcf", 0, out _);
                if (l_built != null) l_opponentVcf[l_built] = l_opponents[l_index];
                return l_built;
            }
            // Only the player's start builds a car, and it builds only one. A second callback for
            // the same part, or any other vehicle object, returns null.
            if (part != l_player || l_car != null) return null;   // one vehicle per run
            l_car = builder.BuildVehicle(I76WorldHandoff.Vcf, I76WorldHandoff.VcfName ?? "player", 0, out l_eye, true, out l_cockpit);
            if (l_car == null) Debug.LogError("I76WorldScene: " + I76WorldHandoff.VcfName + " could not be built");
            return l_car;
        }) == null)
        {
            error = builder.Error;
            Debug.LogError("I76WorldScene: " + error);
            return;
        }

        // The builder can't see the melee's opponents (the car build is its own,
        // inside the callback): each opponent's placement joins the respawn list
        // with the vcf its melee_1.laf names.
        foreach (I76WorldBuilder.Placed l_placed in builder.Built)
            if (l_placed.Object != null && l_opponentVcf.TryGetValue(l_placed.Object, out byte[] l_vcf))
                l_placed.Vcf = l_vcf;

        // Without a player car or a camera, the world stays built but nothing is simulated. Update
        // skips the simulation because vehicles is still null.
        if (l_car == null || view == null)
            return;

        // The world's floor is h = 0 (I76_DUMP.md, the SimAlt wall), and BuildVehicle's
        // at is the .vcf's xyz verbatim, zero in every .vcf on file -- every car was
        // dropped whole into the floor. The player's car
        // stands on the ground height at its placement; a trip mission's car stays on
        // the floor.
        Vector3 l_placedAt = l_car.transform.position;
        // The car is lifted onto the terrain height at its x and z. A trip mission then puts it
        // back down to y = 0.
        l_car.transform.position = new Vector3(l_placedAt.x, builder.HeightAt(l_placedAt.x, l_placedAt.z), l_placedAt.z);
        if (IsTripMission)
            l_car.transform.position = new Vector3(l_placedAt.x, 0f, l_placedAt.z);

        // The clock restarts and the stale interpolated poses are cleared before any body
        // registers, so the first sim step measures from now and not from the load.
        I76SimClock.Restart();                  // the clip decode's own frames are not
        SimInterpolation.Clear();
        input = new I76DriveInput();
        vehicles = gameObject.AddComponent<I76VehicleWorld>();
        vehicles.Build(builder, resources, l_car, I76WorldHandoff.Vcf,
            (sim, dt) =>
            {
                // ScriptDriven is refreshed on every drive step. Keys reach the car only when the
                // script let them through (driveRead) and the AI is not steering the player.
                sim.ScriptDriven = ai != null && ai.PlayerScripted;
                if (driveRead && (ai == null || !ai.PlayerScripted))
                    input.Apply(sim, dt);
            }, I76WorldHandoff.Melee);
        playerBody = l_car.GetComponent<I76VehicleBody>();
        if (playerBody != null) playerBody.Sim.IsPlayer = true;     // outcome-7
        // Bit 0 of PlayOptions sets sim flag 0x10000. ArcadePhysics turns the same flag on and off
        // from the menu.
        if (playerBody != null && (I76Settings.PlayOptions & 1) != 0)
            playerBody.Sim.Flags |= 0x10000u;   // copycar -- GRAPHCST.md
        // The 2D dash: off until a view asks for it; its gauges read the player's engine.
        dash = gameObject.AddComponent<I76Dash2D>();
        dash.Init(builder, resources);
        dash.enabled = false;
        // dash2D starts as the opposite of the 3D cockpit setting. F1 in the cockpit can flip it
        // later.
        dash2D = !I76Settings.Cockpit3D;
        if (l_cockpit != null && playerBody != null && playerBody.Sim != null)
            l_cockpit.GetComponent<I76CockpitGauges>()?.Bind(playerBody.Sim.Engine);
        if (playerBody != null && playerBody.Sim != null)
            dash.Bind(playerBody.Sim.Engine);
        // The car's own sound bank (CreateCarSound): engine off its rpm, engine1/engine3
        // by setup, skids off the player's tyres, gun rebuilt on a rearm.
        foreach (I76VehicleBody l_body in vehicles.Bodies)
            sounds.Add(I76VehicleSound.Add(l_body, l_body == playerBody, resources, soundClips));
        // UIODPLAY: the mission's play list starts with the mission; Esc's SELECT MUSIC
        // reaches the other tracks (I76Music). The option fires after the load frame's
        // blocking decodes, not inside the scene transition.
        I76Music.PlayMission(builder.Mission.MusicTrack);
        I76Brightness.Apply(I76Settings.Graphics[12]);   // .aff's Brightness option (type 0x0C)
        combat = gameObject.AddComponent<I76CombatWorld>();
        combat.Build(builder, resources, vehicles, playerBody, input);

        // The dash's weapon panel reads the player's guns.
        if (combat.Player != null && playerBody != null && playerBody.Sim != null)
            dash.BindWeapons(combat.Player, resources.Read(playerBody.Sim.Setup.Vdf));
        if (IsTripMission)
        {
            // Trip travel: the arriving car wears the leaving car's wounds.
            I76WorldHandoff.ApplyStart(combat.Player);
        }
        ai = gameObject.AddComponent<I76AiWorld>();
        ai.Build(builder, combat, builder.Mission, I76WorldHandoff.Melee);   // MissionScript wakes its cars

        script = gameObject.AddComponent<I76MissionScript>();
        script.Build(ai, combat, builder, resources, input);
        script.Trip = IsTripMission;            // trip goals never raise TripSuccess; the timer does this
        script.Finished += OnFinished;
        // The radio lamp is read through a lambda, so it stays false if the script is ever null.
        dash.BindRadio(() => script != null && script.RadioPlaying);

        // SPO_ME (assault.c program 0x069): _data_b6f68, how many opponents are in the world.
        if (I76WorldHandoff.Melee)
        {
            foreach (var (part, type) in builder.Mission.Objects)
                if (type == VehicleClass)
                {
                    if (string.Equals(part.Name, "spawn", StringComparison.OrdinalIgnoreCase)) spawnPoints.Add(part);
                    else if (string.Equals(part.Name, "regen", StringComparison.OrdinalIgnoreCase)) regenPoints.Add(part);
                }
            // The opponents that are alive start out as the full melee list. OnWreckRemoved counts
            // this down and starts a new wave when it reaches zero.
            meleeLeft = l_opponents != null ? l_opponents.Count : 0;
            I76AiDriver.PlayerMaxAttackers = meleeMaxAttackers;     // _data_b70a4 (OppAttackers)
            ai.SetAllAggression(meleeAggression);                   // _code_288de (SetAllAggression)
            combat.WreckRemoved += OnWreckRemoved;                  // meleecar_remove
            // the scoreboard panel (dialog.lua Scoreboard_new, scoreboard.c update): Cockpit2D,
            // always drawn while the melee runs, carried end to end when the melee ends
            scoreboard = gameObject.AddComponent<I76MeleeScoreboard>();
            scoreboard.Input = input;
            scoreboard.Refresh(I76WorldHandoff.Driver, combat.MeleeScore, combat.MeleeKills);
            // The scoreboard is redrawn on each score change rather than every frame.
            combat.ScoreChanged += () => scoreboard.Refresh(I76WorldHandoff.Driver, combat.MeleeScore, combat.MeleeKills);
        }

        if (l_eye == null)
            Debug.LogWarning("I76WorldScene: " + I76WorldHandoff.VcfName + "'s .vdf has no VLOC eye; the camera at the car's origin");

        // Its own root (supercede-in-co): the wheel
        // reads a Vec3d the handling SVG may shear, and the sway must survive the
        // player's car being torn down and rebuilt on a respawn.
        rig = new GameObject("Cockpit rig").transform;
        if (playerBody != null)
        {
            // The previous and current poses both start at the car's pose, so the first LateUpdate
            // lerp has no distance to cover.
            rigPrevPosition = rigCurPosition = playerBody.Sim.Position;  // INVOKE_Cockpit: v7.x/a14.x
            rigPrevRotation = rigCurRotation = playerBody.Sim.Rotation;
        }
        rig.SetPositionAndRotation(I76Origin.ToScene(rigCurPosition), rigCurRotation);

        // The cockpit content joins the rig and NOT above the eye inside an
        // upright node: the .VDF cockpit's units return offset and pitch 0.0
        // (CUSTOM.md 'The .VDF gadget loaders'), so the art is baked upright
        // in the eye's own frame and the node stands for the camera this
        // scene had before that save existed.
        if (l_eye != null)
            l_eye.SetParent(rig, false);

        // UIMgr_GetSwayCoords: the 2D cockpit's viewport shifts with the
        // flight model's head sway (case 0x34f -> vehicle_get_sway); the view
        // takes this node's local rotation, set in cockpit mode only.
        sway = new GameObject("Sway").transform;
        // Sway hangs under the eye when there is one, and otherwise directly under the rig.
        // eyeNode is the sway node, so the camera picks up the sway on top of the eye's pitch.
        sway.SetParent(l_eye != null ? l_eye : rig, false);
        eyeNode = sway;

        cockpitSet = l_cockpit;
        if (cockpitSet != null)
            cockpitSet.transform.SetParent(rig, false);     // cockpit-local, upright
        playerLook = l_car.GetComponent<I76DamageLook>();
        // The shell's bounds anchor and radius set once per car (uicode.c,
        // key 0x3c), read into the panel-style target square and the X/D/A
        // facing sets; only the player's car sets anchors, so a car swap
        // re-points them.
        external.SetBounds(CarBounds(l_car.transform, l_cockpit, out float l_radius), l_radius);
        // These are delegates, so the external camera reads the live combat state each time and
        // never a copy taken at Init.
        external.LastRound = () => combat.PlayerLastRound;      // uicode.c UIMgr_BuildPlayerOrdnance's tail
        external.RoundPose = combat.RoundPose;                  // position %3x: module.c, the nose of the round
        external.RadarTarget = RadarTargetAt;                   // context 0x1d
        AttachToEye();

        // The vertical FOV comes from 90 degrees horizontal over a 4:3 aspect, which gives about
        // 73.7 degrees.
        view.fieldOfView = VerticalFov;                       // UIMKEYS_INSIDEVIEW's tail fov reset
        view.nearClipPlane = 0.01f;

        if (l_cockpit != null)
        {
            I76CockpitLook l_look = null;
            // A failed cockpit-look setup is logged and the rest of the build goes on. eyeLook
            // then stays null, and the gun lamps are skipped later.
            try
            {
                l_look = gameObject.AddComponent<I76CockpitLook>();
                l_look.Init(view.transform, input,
                    () => cockpitSet != null && cockpitSet.activeSelf,
                    () => (cockpitSet != null && cockpitSet.activeSelf)
                          || (external.Active && external.Current == I76ExternalCamera.Kind.Hood));
                l_look.Player = combat.Player;                 // PanAndTilt_Exit's tilt test reads VEH_UPSIDEDOWN
                eyeLook = l_look;
            }
            catch (Exception l_exception) { Debug.LogException(l_exception); }
            BindCockpit(l_cockpit);
        }
        dash.BindMirror(view, rig, l_eye, I76Settings.RearMirror);     // UIODSETMIR: UIODMIRROR2 at startup
        if (playerBody != null && playerBody.Sim != null)
            dash.BindGear(() => playerBody.Sim.GearMode);
        external.Far = Mathf.Clamp(builder.Mission.ViewDistance, 100f, 100000f);
        extInstruments = I76Settings.ExtInstruments;
        FindStructBounds();
        // The script camera's leave callback turns off the binoculars and the external view and
        // hides the cockpit before the script takes the view.
        scriptCamera = new I76ScriptCamera(view, builder, ai, ReturnToCockpit, () =>
        {
            SetBinoculars(false);                               // the script's own views leave binocs too
            external.Leave();
            ShowCockpit(false);
        });
        script.Camera = scriptCamera;

        // The origin is anchored at the car's placed position, after the car has been moved onto
        // the ground.
        if (builder.Root != null) I76Origin.Begin(builder.Root.transform, l_car.transform.position);
    }

    /// <summary>UIODGETPIT's set: the captured dash panels and the radar, once per bind —
    /// at Init and again when a respawn rebuilds the current cockpit set.</summary>
    private void BindCockpit(GameObject p_cockpit)
    {
        // Each part is bound inside its own try. A part that fails is logged and leaves its field
        // null, and the others are still bound.
        try
        {
            radar = gameObject.AddComponent<I76Radar>();
            radar.Init(builder, resources, p_cockpit, combat, input,
                       () => script != null && script.UserRadarOff,     // RADAR_UIOVERRIDE's 'off'
                       ai);                                             // CHAD_DRAWREADY's target dot
            // the set's only unconditional path (uicode.c _code_ccc4, execute: the inside view only)
            radar.Visible = () => cockpitNow &&
                (scriptCamera == null || !scriptCamera.Scripted) || extInstruments;
            dash.BindRadar(radar);
        }
        catch (Exception l_exception) { Debug.LogException(l_exception); }
        try
        {
            if (playerBody != null)
            {
                steeringWheel = gameObject.AddComponent<I76SteeringWheel>();
                steeringWheel.Init(builder, p_cockpit, playerBody.Sim);
            }
        }
        catch (Exception l_exception) { Debug.LogException(l_exception); }
        try
        {
            // die2OvlClr: both gun-lamp pads (steer.dlg's LMDie/RMDie, the red and green
            // light_deselect graphics over the NOS lights), lit while the trigger button
            // is down with its gun selected.
            if (eyeLook != null)
            {
                var l_made = gameObject.AddComponent<I76GunLamps>();
                lamps = l_made;
                l_made.Init(builder, p_cockpit, eyeLook, combat.Player);
                dash.BindLamps(() => l_made.BothDown);
            }
        }
        catch (Exception l_exception) { Debug.LogException(l_exception); }
        try
        {
            // UIODGETPITtp: the rear-mirror node (sim_m_{def_name}.dfa's rearview) and the rear
            // view's camera pipeline (sim_mi_{def_name}.dfa): last frame's rear render rasters here.
            dash.BindMirrorPart(p_cockpit.transform, FindNode(p_cockpit.transform, builder.CockpitMirror), builder.CockpitMirrorTexture);
        }
        catch (Exception l_exception) { Debug.LogException(l_exception); }
        try
        {
            binoculars = gameObject.AddComponent<I76Binoculars>();
            binoculars.Init(resources,
                            FindNode(p_cockpit.transform, builder.CockpitReticle),
                            FindNode(p_cockpit.transform, builder.CockpitBinocularReticle));
        }
        catch (Exception l_exception) { Debug.LogException(l_exception); }
    }

    /// <summary>whbino.c WeaponBin_Aquisition: matching lens and zoom factors make the binoculars optically transparent.</summary>
    private bool binocularFov => binoculars != null && binoculars.On;

    /// <summary>The cockpit's frustum: UIMAKETAGTABLES_INSIDEVIEW's own 4/3 aspect over the
    /// binoculars' 8x zoom (_code_8ce32 = 8.0), vertical-FOV domain throughout.</summary>
    private float CockpitFov()
        => binocularFov ? 2f * Mathf.Atan(Mathf.Tan(VerticalFov * 0.5f * Mathf.Deg2Rad) / 8f) * Mathf.Rad2Deg
                        : VerticalFov;

    /// <summary>UIMKEYS_TOGGLE_BINOCULARS, whbino.c dispatch: on or off, shared with the
    /// in-game menu's buttons; the view's FOV follows at once, as at the menu's entry.</summary>
    private void SetBinoculars(bool p_on)
    {
        if (binoculars == null) return;
        binoculars.Set(p_on);
        // The FOV is reset only in the cockpit. External views manage their own projection.
        if (view != null && cockpitNow) view.fieldOfView = CockpitFov();
    }

    /// <summary>First Transform named p_name under p_root, null when absent.</summary>
    private static Transform FindNode(Transform p_root, string p_name)
    {
        // An empty name matches nothing, so an unnamed part is never bound to the root.
        if (string.IsNullOrEmpty(p_name)) return null;
        // This is a depth-first, pre-order search with a case-insensitive match. The first hit in
        // child order wins.
        if (p_root.name.Equals(p_name, StringComparison.OrdinalIgnoreCase)) return p_root;
        foreach (Transform l_child in p_root)
        {
            Transform l_found = FindNode(l_child, p_name);
            if (l_found != null) return l_found;
        }
        return null;
    }

    /// <summary>
    /// SPO_ME regen (assault.c): thirty seconds loitering at a regen point with the wave
    /// still alive (_data_8b65c), then SpawnLoc_GetOngoing and RegenCharacter. We stand
    /// the player's car back up at a spawn point; the keyed horn is player_carhorn.wav
    /// (SpoPlayerCarHorn, RegenCharacter capt. c 405).
    /// </summary>
    private void Regen()
    {
        I76Combat l_player = combat.Player;
        if (l_player == null) return;

        // Leaving every regen point arms the next regen; until then the wait keeps restarting.
        Vector3 l_position = l_player.Body.Sim.Position;
        bool l_inRegenPoint = false;
        foreach (I76Part l_regen in regenPoints)
        {
            // The test compares squared distances, so any point within 10 units counts as inside
            // the regen point.
            if ((l_position - l_regen.Position).sqrMagnitude < RegenRange * RegenRange)
            {
                l_inRegenPoint = true;
                break;
            }
        }
        // Standing outside every regen point arms the next regen.
        if (!l_inRegenPoint)
        {
            regenLeft = true;
            return;
        }

        float l_now = I76SimClock.MissionClock;
        // The regen fires only after 30 seconds of mission clock since lastRegen. While the next
        // regen is not armed (regenLeft false), lastRegen keeps moving to now, so the 30 seconds
        // are counted from when the wait began.
        if (l_now - lastRegen < RegenWait) { if (!regenLeft) lastRegen = l_now; return; }
        lastRegen = l_now;
        regenLeft = false;

        // The score is paid and the horn played before the respawn, while combat.Player is still
        // the old car.
        combat.AddMeleeScore(RegenScore);   // regen.c _data_e11ce: +400, before the respawn
        combat.PlayHorn(l_player);          // player_carhorn.wav, at the place you stood

        I76Part l_spawn = PickSpawnPoint();
        // With no spawn point, the player keeps the current car, but the timer has already
        // restarted.
        if (l_spawn != null) RespawnPlayer(l_spawn);
    }

    /// <summary>
    /// meleecar_remove's wave rule (assault.c _data_b6f68, game/17.32): when the last
    /// surviving opponent's wreck goes, all opponents are placed again and the wave's
    /// aggression steps down (floor 1) and its attacker limit steps up, one tick per wave.
    /// </summary>
    private void OnWreckRemoved(I76Combat p_car)
    {
        if (!I76WorldHandoff.Melee || p_car == null || p_car.IsPlayer) return;
        // The count only drops for non-player wrecks during a melee, and the wave restarts exactly
        // when it reaches zero.
        if (--meleeLeft != 0) return;

        if (meleeOpponents != null)                      // _data_b6f68 != 0 => Load_Melee_Opponent
            for (int l_index = 0; l_index < meleeOpponents.Count; l_index++)
                SpawnOpponent(meleeOpponents[l_index], l_index);
        // The counter is reset to the full list even when some opponents could not be placed. Any
        // opponent missing from that wave is then never removed, so the count cannot reach zero
        // again.
        meleeLeft = meleeOpponents != null ? meleeOpponents.Count : 0;
        // Aggression steps down to a floor of 1: 3 becomes 2, then 1, and stays at 1. The attacker
        // limit grows by one each wave: 8, 9, 10, and so on.
        if (--meleeAggression == 0) meleeAggression = 1;           // min1(aggression - 1, 1)
        ai.SetAllAggression(meleeAggression);
        I76AiDriver.PlayerMaxAttackers = ++meleeMaxAttackers;
    }

    /// <summary>Random start + cyclic search for a free spawn point, as SpawnLoc_GetOngoing does.</summary>
    private I76Part PickSpawnPoint()
    {
        if (spawnPoints.Count == 0)
        {
            // SpawnLoc_GetLocation (spawnloc.c _code_b353) guards p_startingLoc_node != 0 and
            // merely primes SpawnLoc_Random when there is none: no spawn point to pick, no
            // crash (Interstate76.exe 21.64, 'Can't find Initial Spawn Location').
            Debug.LogError("I76WorldScene: SpawnLoc_GetLocation(): no spawn points");
            return null;
        }
        // A random start in the range 0 to 32767, then a cyclic walk. If every spawn is taken, the
        // walk ends where it began and still returns a spawn that is occupied.
        int l_pick = UnityEngine.Random.Range(0, 32768) % spawnPoints.Count;   // Rand_Next()
        for (int l_walk = 0; l_walk < spawnPoints.Count && SpawnTaken(spawnPoints[l_pick].Position);
             l_pick = (l_pick + 1) % spawnPoints.Count, l_walk++) { }
        return spawnPoints[l_pick];
    }

    /// <summary>
    /// Instant melee: place one opponent at a free spawn (SpawnLoc_GetOngoing, ascending
    /// from a random point) from its own VCF, the .laf's 'car' label path at cashload.c 0x140.
    /// </summary>
    private void SpawnOpponent(byte[] p_vcf, int p_index)
    {
        I76Part l_spawn = PickSpawnPoint();
        if (l_spawn == null) return;

        // UIMgr_BuildModel: an empty handle is a 'Cannot load vehicle xxx.laf' ZNO.
        GameObject l_car = builder.BuildVehicle(p_vcf, $"nvcl_{p_index:x}.vcf", 0, out _);
        // An opponent that fails to build only costs that one opponent. The melee count still
        // includes it.
        if (l_car == null) { Debug.LogError(string.Format("I76WorldScene: Interstate '76 cannot load vehicle nvcl_{0:x}.vcf", p_index)); return; }
        // The car is parented to the world root with worldPositionStays false, so the spawn's
        // coordinates are used as local ones, lifted to the terrain height.
        l_car.transform.SetParent(builder.Root.transform, false);
        Vector3 l_at = l_spawn.Position;
        l_car.transform.localPosition = new Vector3(l_at.x, builder.HeightAt(l_at.x, l_at.z), l_at.z);
        l_car.transform.localRotation = l_spawn.Orientation(builder.Transpose);
        var l_body = vehicles.AddVehicle(l_car, builder, resources, p_vcf, true);
        sounds.Add(I76VehicleSound.Add(l_body, false, resources, soundClips));
        var l_opponent = combat.AddCar(l_body, p_vcf);
        // Type 2 registers the car with the AI as a vehicle driver.
        ai.AddCar(l_opponent, 2);                               // CTYPE_VEH_DRIVER
    }

    /// <summary>SpawnLoc_CheckSpawn's fit test: no live car within the first collision radius.</summary>
    private bool SpawnTaken(Vector3 p_at)
    {
        foreach (I76VehicleBody l_body in vehicles.Bodies)
        {
            // Cars no longer registered in the simulation do not block a spawn.
            if (l_body.Sim.Unregistered) continue;
            // Each body blocks a circle of its own collider radius plus 20. A car of radius 3
            // keeps a spawn taken within 23 units.
            float l_clear = l_body.Sim.ColliderRadius + SpawnClear;
            if ((p_at - l_body.Sim.Position).sqrMagnitude < l_clear * l_clear) return true;
        }
        return false;
    }

    /// <summary>Fresh player car at a spawn point, same path as the initial build (WHT_SetHandle + WhereBornUpdateObject).</summary>
    private void RespawnPlayer(I76Part p_spawn)
    {
        GameObject l_car = builder.BuildVehicle(I76WorldHandoff.Vcf,
            I76WorldHandoff.VcfName ?? "player", 0, out Transform l_eye, true, out GameObject l_cockpit);
        if (l_car == null) { Debug.LogError("I76WorldScene: Interstate '76 cannot load vehicle " + I76WorldHandoff.VcfName); return; }
        l_car.transform.SetParent(builder.Root.transform, false);
        Vector3 l_at = p_spawn.Position;
        l_car.transform.localPosition = new Vector3(l_at.x, builder.HeightAt(l_at.x, l_at.z), l_at.z);
        l_car.transform.localRotation = p_spawn.Orientation(builder.Transpose);

        // The old body, combat entry and sound are captured before ReplacePlayer. The old
        // GameObject is destroyed only at the end, after everything has moved to the new car.
        I76VehicleBody l_old = playerBody;                      // replace the player's ECS car in place
        I76Combat l_oldCombat = combat.Player;
        GameObject oldObject = l_old != null ? l_old.gameObject : null;
        I76VehicleSound oldSound = sounds.Find(s => s != null && oldObject != null && s.gameObject == oldObject);
        if (oldSound != null) sounds.Remove(oldSound);
        foreach (I76WorldBuilder.Placed l_placed in builder.Built)
            if (l_placed.Object != null && l_placed.Object == oldObject) l_placed.Object = l_car;

        playerBody = vehicles.ReplacePlayer(l_old, l_car, builder, resources, I76WorldHandoff.Vcf, I76WorldHandoff.Melee);
        playerBody.Sim.IsPlayer = true;
        if ((I76Settings.PlayOptions & 1) != 0)
            playerBody.Sim.Flags |= 0x10000u;
        sounds.Add(I76VehicleSound.Add(playerBody, true, resources, soundClips));
        var l_newCombat = combat.ReplacePlayer(playerBody, I76WorldHandoff.Vcf);
        ai.ReplacePlayer(l_oldCombat, l_newCombat);

        // The old eye is found through sway's parent before sway moves. It is destroyed only when
        // it is a real eye and not the rig itself.
        Transform l_oldEye = sway != null ? sway.parent : null;
        if (l_eye != null) l_eye.SetParent(rig, false);
        if (sway != null) sway.SetParent(l_eye != null ? l_eye : rig, false);
        if (l_oldEye != null && l_oldEye != rig) Destroy(l_oldEye.gameObject);
        if (cockpitSet != null) Destroy(cockpitSet);
        cockpitSet = l_cockpit;
        if (cockpitSet != null)
            cockpitSet.transform.SetParent(rig, false);
        playerLook = l_car.GetComponent<I76DamageLook>();
        external.SetBounds(CarBounds(l_car.transform, l_cockpit, out float l_radius), l_radius);
        // Destroy only happens at the end of the frame, so the fields are nulled at once and
        // BindCockpit adds fresh components.
        if (radar != null) Destroy(radar);          // the old rasters and panel dots
        if (steeringWheel != null) Destroy(steeringWheel);   // the old cockpit's Sim is gone
        if (lamps != null) Destroy(lamps);
        if (binoculars != null) Destroy(binoculars);         // weapon pivot-local state dies with the weapon
        radar = null;
        steeringWheel = null;
        lamps = null;
        binoculars = null;
        if (l_cockpit != null)
            l_cockpit.GetComponent<I76CockpitGauges>()?.Bind(playerBody.Sim.Engine);
        dash.Bind(playerBody.Sim.Engine);
        dash.BindWeapons(l_newCombat, resources.Read(playerBody.Sim.Setup.Vdf));
        dash.BindMirror(view, rig, l_eye, I76Settings.RearMirror);
        if (eyeLook != null) eyeLook.Player = l_newCombat;
        if (l_cockpit != null) BindCockpit(l_cockpit);   // radar rasters and panel dots; the old set's Sim is gone
        // The inside or outside state from before the death is applied again to the new cockpit
        // set.
        ShowCockpit(insideView);
        // The eye itself snaps with the rebuild: one
        // frame's prev-to-cur slerp off the respawn rotation was the whole kick.
        rigPrevPosition = rigCurPosition = playerBody.Sim.Position;
        rigPrevRotation = rigCurRotation = playerBody.Sim.Rotation;
        // rigSnap makes the next SimFrame rebase the previous pose onto the current one, so the
        // eye does not slerp from the death spot.
        rigSnap = true;
        if (oldObject != null) Destroy(oldObject);
        // Input is switched back on, in case it was turned off while the old car was destroyed.
        input.Enabled = true;
        // lastRegen is set to now with regenLeft false, so a respawn at a regen point has to wait
        // the full 30 seconds again.
        lastRegen = I76SimClock.MissionClock;       // restart the regen timer (assault.c _code_276bc)
        regenLeft = false;
    }

    /// <summary>The placed car's bounding sphere in its own frame, over its mesh children:
    /// centred on the bounding box, radius the largest vertex distance from that centre.
    /// The cockpit subtree and unreadable meshes are skipped.</summary>
    private static Vector3 CarBounds(Transform p_car, GameObject p_cockpit, out float p_radius)
    {
        p_radius = 0f;
        var l_points = new List<Vector3>();
        foreach (MeshFilter l_filter in p_car.GetComponentsInChildren<MeshFilter>(true))
        {
            if (l_filter.sharedMesh == null || !l_filter.sharedMesh.isReadable) continue;
            if (p_cockpit != null && l_filter.transform.IsChildOf(p_cockpit.transform)) continue;
            // Each vertex is mapped from its mesh's local space into the car's local space. This
            // keeps the bounds independent of where the car is placed.
            Matrix4x4 l_to = p_car.worldToLocalMatrix * l_filter.transform.localToWorldMatrix;
            foreach (Vector3 l_vertex in l_filter.sharedMesh.vertices)
                l_points.Add(l_to.MultiplyPoint3x4(l_vertex));
        }
        // With no readable mesh, the centre is the origin and the radius is 0.
        if (l_points.Count == 0) return Vector3.zero;
        Vector3 l_min = l_points[0], l_max = l_points[0];
        foreach (Vector3 l_point in l_points) { l_min = Vector3.Min(l_min, l_point); l_max = Vector3.Max(l_max, l_point); }
        // Panel-store/mod_overallsizemed (OverallRadius, uicode.c 0x3c): a
        // bounding sphere, centred on the bounding box and reaching its
        // farthest vertex.
        Vector3 l_center = (l_min + l_max) * 0.5f;
        // The radius is measured from the box centre, not the mean of the vertices. A box from -2
        // to 4 on x has its centre at 1, and its farthest corner sets the radius.
        foreach (Vector3 l_point in l_points)
            p_radius = Mathf.Max(p_radius, (l_point - l_center).magnitude);
        return l_center;
    }

    /// <summary>Puts the camera on the cockpit eye (CUSTOM.md 'The 3rd-person inside
    /// camera') at the eye's fixed pitch, and shows the cockpit.</summary>
    private void AttachToEye()
    {
        // worldPositionStays is false, so the camera lands exactly on the eye node before the
        // pitch is applied.
        view.transform.SetParent(eyeNode, false);
        view.transform.localPosition = Vector3.zero;
        view.transform.localRotation = Quaternion.Euler(EyePitch, 0f, 0f);
        ShowCockpit(true);
    }

    /// <summary>Back to the cockpit: the eye snaps to the cockpit eye (ajump 0x691-odyssey.lua's
    /// cockpit() '/player02jump'), the externals panel's own Forward fov reset, and the car body show again.</summary>
    private void ReturnToCockpit()
    {
        external.Leave();
        cockpitNow = true;
        view.nearClipPlane = 0.01f;
        AttachToEye();
    }
    /// <summary>UIMfx_DrawTargetLevel.ts context 0x1d: the player's current tracked car, null when the player holds none.</summary>
    private Vector3? RadarTargetAt()
    {
        I76Combat l_target = combat != null && combat.Player != null ? combat.Player.Target : null;   // package-1 coordinate: 0xd28d08 hash_dict 0x0f's car branch
        return l_target != null && l_target.Body != null ? (Vector3?)l_target.Body.transform.position : null;
    }

    /// <summary>uicode.c 0x3c stores: the view's five values, before a new target replaces them.</summary>
    private void PushView()
    {
        camStack.Add((cockpitNow, external.Save()));
    }

    /// <summary>The UIM_FIXEDVIEW branch (uicode.c 0x3f) and UIOD_EXIT_FIXED's setviewertovalues3: the saved view goes back, each mode as its own key put it.</summary>
    private void PopView()
    {
        // Popping an empty stack does nothing, and the current view stays.
        if (camStack.Count == 0) return;
        var (l_wasCockpit, l_state) = camStack[camStack.Count - 1];
        camStack.RemoveAt(camStack.Count - 1);
        if (l_wasCockpit) ReturnToCockpit();
        else external.Restore(l_state);
    }

    /// <summary>UIMENU_BUILD_EXTERN*ORDNANCE/_TARGETLOCATE/_BUILD_CKPTORDNANCE/
    /// _CKPT_RECTARGET/_CKPT_RETARGET/_CKPT_UNTARGET (uicode.c 0x3e/0x3f):
    /// new vantage through the save stack, or back to the cockpit when the
    /// asking key's view is up already. UIMENU_TOGGLE_CMBTVIEW flips between
    /// cockpit and last external (uicode.c 0x2a/0x63).</summary>
    private void RunView(int p_command)
    {
        // UIM_EXTERNAL_INSIDE: the seat is one way out, the cockpit; keys 5..8 re-run the same frame (0x20a4).
        if (!cockpitNow && external.Active && external.Current == I76ExternalCamera.Kind.Inside) return;
        // CKPT_RADAR (uicode.c 0x3c): the hand-off stack's own bound, the same ReleaseView guard.
        bool l_uncross = !cockpitNow && external.Active && external.Radar;     // UIMKEYS_CROSSHAIRS toggles the shown sets off (0x3f)
        switch (p_command)
        {
            case 18:
                // the player's round in flight, off the rounds list (0x19554c)
                if (combat == null || combat.PlayerLastRound == null || !combat.PlayersRound(combat.PlayerLastRound)
                    || camStack.Count >= CamStackSize) return;
                if (!cockpitNow && external.Active && external.Current == I76ExternalCamera.Kind.Ordnance) return;
                PushView();
                break;
            // only a reading asks for a stack level: no reticle, no flickering (_dec3af04/_dec3af7e)
            case 24:
            // F4 and F5 need a radar target. A new level is pushed only when the radar view is not
            // already up, so the stack cannot grow without limit.
            case 25:
                if (RadarTargetAt() == null) return;
                if (!l_uncross)
                {
                    if (camStack.Count >= CamStackSize) return;
                    PushView();
                }
                break;
            default:
                // Any other view leaving the radar view drops that view's stacked level instead of
                // piling up another.
                if (l_uncross && camStack.Count > 0)
                    camStack.RemoveAt(camStack.Count - 1);
                break;
        }
        bool l_wasBinocular = binoculars != null && binoculars.On;
        if (l_wasBinocular) SetBinoculars(false);   // every bit-15 jump closes the binoculars (whbino.c dispatch)
        if (p_command == 14)
        {
            // Toggling the dash needs the cockpit to be up already, and not through binoculars. F1
            // from an external view only comes back to the cockpit.
            bool l_inside = cockpitNow && !l_wasBinocular;
            external.Leave();
            cockpitNow = true;
            view.nearClipPlane = 0.01f;
            // UIOD_DIS_CYBERSTYLE (uicode.c _data_130f20): the LHS=2 carrier's
            // inside click swaps the 2D dash set for the 3D pit art and back.
            if (cockpitSet != null && l_inside) dash2D = !dash2D;
            AttachToEye();
            return;
        }
        // The camera is detached in world space before the external camera takes it, so the rig's
        // rotation no longer moves it.
        if (cockpitNow) view.transform.SetParent(null, true);     // a zero rig rate still pivots its child
        cockpitNow = false;
        view.nearClipPlane = 0.1f;                                // the externals panel sets 0.1
        ShowCockpit(false);
        external.Enter(p_command, rig);
    }

    private void ShowCockpit(bool p_inside)
    {
        if (cockpitSet == null) return;
        insideView = p_inside;
        // dash2D already splits the two presentations; enabling both sets draws two
        // instrument clusters at once (two odometers) and MIR_PANEL lands in the gully.
        cockpitSet.SetActive(p_inside && !dash2D && !ghostPit);
        if (dash != null)
        {
            // The script's own gauge suppression (apply_gauge_..._switch) is
            // held only by the inside view, so a key lands back on our own.
            bool l_scripted = scriptCamera != null && scriptCamera.Scripted;
            dash.Ghost = ghostPit;
            dash.Outside = !p_inside;
            // Inside, the 2D dash draws for the 2D style or the ghost pit. Outside, it draws only
            // with external instruments on and the script not holding the view.
            dash.enabled = p_inside ? (dash2D || ghostPit) : (extInstruments && !l_scripted);
        }
        if (playerLook != null) playerLook.Hide(p_inside);     // I76MissionCar::Gadget_ShellHide(int)
    }

    /// <summary>
    /// Per render frame: the cockpit fov, the pause key, the due sim steps, then the
    /// view keys and the player's menu and system keys.
    /// </summary>
    private void Update()
    {
        // 0x69e: without a hood edge/cockpit_view flag, worldhfov90 overrides viewer0fov.
        if (view != null && cockpitSet != null && (cockpitSet.activeSelf || binocularFov))
        {
            float l_target = CockpitFov();
            // The FOV is written only when it has changed, to avoid touching the projection every
            // frame.
            if (!Mathf.Approximately(view.fieldOfView, l_target)) view.fieldOfView = l_target;
        }
        if (vehicles != null)
        {
            // The pause freezes the whole frame: the fixed-step event still gathers key edges
            // for the menu, and gated reads hear nothing (Interstate76.exe 12.02, hq 50ec / 48ff).
            input.Poll();
            I76SimClock.Advance();
            Keyboard l_paused = Keyboard.current;
            if (l_paused != null && !DevConsole.Blocking)
            {
                bool l_toggle = l_paused.pauseKey.wasPressedThisFrame;
                // While paused, the only key handled is pause to unpause. Alt-P pauses but cannot
                // unpause.
                if (I76Pause.On) { if (l_toggle) I76Pause.Set(false); }
                // UIODGPAUSE (uicode.c _data_810ee): the SELECT PLAY MODE dialog's PAUSE button, alt-p;
                // a poll's own arming navigates here too, and the window's held too.
                else if ((l_toggle || l_paused.altKey.isPressed && l_paused.pKey.wasPressedThisFrame)
                        && !I76Overlay.Holding && !I76WorldMovie.Playing) I76Pause.Set(true);
            }
            // Our clock's bounded backlog: a stall is dropped, not run as a burst of
            // missed ticks, and the car's transform is whole again before the drawer.
            bool l_frozen = DevConsole.Open || I76WorldMovie.Step() || I76Overlay.Holding;
            // While frozen, the backlog is dropped and the input frame is closed without a sim
            // step, so the held-up time is never played back in a burst.
            if (l_frozen)
            {
                I76SimClock.DropBacklog();
                input.EndSimFrame();
                return;
            }
            bool l_saved = false;
            // At most 10 sim steps run in one render frame. The backlog that is left is dropped
            // afterwards.
            for (int l_step = 0; l_step < 10 && I76SimClock.FrameDue; l_step++)
            {
                // The interpolated transforms are put back to their true sim poses once, before
                // the first step, so the simulation never reads a blended pose.
                if (!l_saved) { l_saved = true; SimInterpolation.Restore(); }
                SimInterpolation.BeginStep();
                try { SimFrame(); }
                finally { SimInterpolation.EndStep(); }
            }
            I76SimClock.DropBacklog();
            // Every scene Unity draws this frame shows the pose the world will rest on,
            // whatever it or its siblings wrote mid-backlog.
            SimInterpolation.Apply(I76SimClock.Alpha);
        }

        // The view keys run even while paused, unless the mission script holds the camera.
        if (!DevConsole.Blocking && Keyboard.current != null && rig != null && (scriptCamera == null || !scriptCamera.Scripted))
        {
            var l_keys = Keyboard.current;
            // Only the first function key pressed in this frame counts. 0 means no view command.
            int l_command = l_keys.f1Key.wasPressedThisFrame ? 14
                          : l_keys.f2Key.wasPressedThisFrame ? 15
                          : l_keys.f3Key.wasPressedThisFrame ? 16
                          : l_keys.f4Key.wasPressedThisFrame ? 25
                          : l_keys.f5Key.wasPressedThisFrame ? 24
                          : l_keys.f6Key.wasPressedThisFrame ? 17
                          : l_keys.f7Key.wasPressedThisFrame ? 19
                          : l_keys.f8Key.wasPressedThisFrame ? 20
                          : l_keys.f9Key.wasPressedThisFrame ? 21
                          : l_keys.f10Key.wasPressedThisFrame ? 23
                          : l_keys.f11Key.wasPressedThisFrame ? 18
                          : 0;
            // UIM_DIS_DIGREARVIEW (0x2c) turns the mirror pipeline off when re-asked (_code_d078c/_code_d0a60);
            // `/~ (0x29) turns its image horizontal, shift-`/kUpperQuote (mission.c) the other way.
            if (l_keys.backquoteKey.wasPressedThisFrame && !l_keys.shiftKey.isPressed) dash.ToggleMirror();
            // UIODGETPIT: ']' is the ghost finger (dials and gauges they read) and '[' is the
            // pit panel's own toggle (extInstruments); ']' cycles package-2 alone and '[' is
            // grounded with zero cycle arms (OPTIONS' INSTRUMENT style writes the same flag).
            if (l_keys.rightBracketKey.wasPressedThisFrame) { ghostPit = !ghostPit; ShowCockpit(insideView); }
            if (l_keys.leftBracketKey.wasPressedThisFrame) { extInstruments = !extInstruments; ShowCockpit(insideView); }
            // UIMKEYS_TOGGLE_CMBTVIEW: between the cockpit and the last external view.
            if (l_command == 0 && input != null && input.PressedNow("toggle_cmbt_view"))
                l_command = cockpitNow ? lastPreset : 14;
            I76VehicleSim l_playerSim = combat != null && combat.Player != null && combat.Player.Body != null
                                        ? combat.Player.Body.Sim : null;
            // With sim flag 32 set, the binoculars are closed. The self-destruct and headlight
            // keys are refused with the same flag.
            if (binocularFov && l_playerSim != null && (l_playerSim.Flags & 32u) != 0)
                SetBinoculars(false);                       // UIMKEYS_TOGGLE_BINOCULARS' hijacked_by_target refusal (whbino.c)
            // UIMKEYS_TOGGLE_BINOCULARS ("backslash", whbino.c): the 8x glance of the inside
            // view, and the flip back to it.
            if (l_command == 0 && input != null && binoculars != null)
                if (cockpitNow && input.PressedNow("toggle_binoculars")) SetBinoculars(!binoculars.On);
            // F1 always runs. The other commands run only if the external camera has that preset,
            // and only those are remembered in lastPreset.
            if (l_command == 14)
                RunView(l_command);
            else if (l_command != 0 && I76ExternalCamera.Has(l_command))
            {
                lastPreset = l_command;
                RunView(l_command);
            }
        }

        // The system keys run even while paused, but not before the world is built.
        if (DevConsole.Blocking || Keyboard.current == null || vehicles == null) return;
        var l_kb = Keyboard.current;
        // UIMKEYS_SNAPSAVE_SCRN (crtl-p, uicode.c _data_8182)
        if (l_kb.ctrlKey.isPressed && l_kb.pKey.wasPressedThisFrame) SaveScreen();
        // UIMKEYS_COMMIT_SEPPUKU (ctrl-alt-x / ctrl-delete, uicode.c _data_8cb2): only when
        // the player can die, the VEH_SUICIDE refusal at uicode.c _code_810c6 included.
        if (l_kb.ctrlKey.isPressed && (l_kb.altKey.isPressed && l_kb.xKey.wasPressedThisFrame
            || l_kb.deleteKey.wasPressedThisFrame))
        {
            if (playerBody != null && (playerBody.Sim.Flags & 32u) == 0)
                selfDestruct = true;
        }
        // UIMKEYS_EXIT_APPLICATION (escape, uicode.c _data_8cd2 / _code_8e71e): the in-game menu
        if (l_kb.escapeKey.wasPressedThisFrame)
        {
            // While the end dialog is open, Escape is left to it and no menu opens.
            if (script != null && script.EndDialogOpen)
                return;                              // its own keys are bound in the EndDialog case
            OpenMenu();
        }
    }

    /// <summary>UIMKEYS_EXIT_APPLICATION's dialog (uicode.c _code_8e71e): the view options are
    /// saved, the music kept playing, and the in-game menu opens.</summary>
    private void OpenMenu()
    {
        // The mirror and pit settings are saved before the menu opens, so the menu shows them and
        // MenuClosed can spot a mirror change.
        if (dash != null) I76Settings.Graphics[13] = (byte)dash.MirrorMode;    // UIODSETMIR, ODOPTIONS.spf 5275
        I76Settings.Graphics[14] = (byte)(extInstruments ? 1 : 0);             // UIODGETPIT, 5275 (cycle arms note)
        I76Settings.SetGraphics(I76Settings.Graphics);
        menuMirror = I76Settings.RearMirror;                                    // UIODSETMIR, mirrors.c
        // The mission's track plays while the menu is up.
        if (!I76Music.Playing) I76Music.PlayMission(builder.Mission.MusicTrack);
        // The arcade toggle (cockpit.c SetArcade per click) and the menu's close.
        I76GameMenu.Open(builder, resources, ArcadePhysics, MenuClosed);
    }

    /// <summary>UIOD_ARCADE_PHYS toggles (ODDYLANII.spf 2504-2510): the yellow player's
    /// handling SVG against the active physics package (cockpit.c SetArcade).</summary>
    private void ArcadePhysics(bool p_on)
    {
        I76VehicleSim l_sim = combat != null && combat.Player != null ? combat.Player.Body.Sim : null;
        // Arcade handling uses the same 0x10000 flag bit as the startup PlayOptions setting.
        if (l_sim == null) return;
        if (p_on) l_sim.Flags |= 0x10000u;
        else l_sim.Flags &= ~0x10000u;
    }


    /// <summary>uicode.c 0xcf26-0xd201 plus the teardown at 0xcd49: either end dialog exits the way its symbol names.</summary>
    private void MenuClosed(int p_state)
    {
        // No sound options selected: silence stays silent (uicode.c 0xc46f's vol and
        // opts gate), the shell bites the same way at its own exit (case 0xca85).
        if (I76Settings.Music < 2) I76Music.Stop();
        if (I76Settings.Voice < 2) script?.FlushRadio();
        extInstruments = I76Settings.ExtInstruments;   // UIODUPHIRES may turn the pit panel off at the menu
        ShowCockpit(insideView);                       // UIODGETPIT's style may dim the instruments clusters
        if (dash != null && I76Settings.RearMirror != menuMirror) dash.SetMirrorMode(I76Settings.RearMirror);
        // State 5 resumes the mission. Any other state ends it through OnFinished.
        if (p_state == 5)                              // resume
        {
            AudioListener.pause = false;               // controller.c SaveAndResume
            if (I76Settings.Music >= 2 && !I76Music.Playing)       // sound/music -> new CD drive (0xcb81)
                I76Music.PlayMission(builder.Mission.MusicTrack);
            return;
        }
        OnFinished(p_state);
    }

    /// <summary>
    /// UIMKEYS_SNAPSAVE_SCRN (crtl-p, uicode.c _data_8182): the next free SCRNNNN.png in
    /// the Screenshots folder. Unity's capture is one frame late: the PNG lands the next frame.
    /// </summary>
    private static void SaveScreen()
    {
        string l_folder = System.IO.Path.Combine(Application.persistentDataPath, "I76", "Screenshots");
        try
        {
            System.IO.Directory.CreateDirectory(l_folder);
            // The names run from SCR0000 to SCR9999, and the first missing file is used. Once all
            // 10000 exist, nothing is captured.
            for (int l_number = 0; l_number < 10000; l_number++)
            {
                string l_path = System.IO.Path.Combine(l_folder, $"SCR{l_number:0000}.png");
                if (System.IO.File.Exists(l_path)) continue;
                ScreenCapture.CaptureScreenshot(l_path);
                Debug.Log("I76WorldScene: screenshot " + l_path);
                return;
            }
            Debug.LogWarning("I76WorldScene: " + l_folder + " has no free SCR number");
        }
        catch (Exception l_error) when (l_error is System.IO.IOException || l_error is UnauthorizedAccessException)
        { Debug.LogWarning("I76WorldScene: screenshot: " + l_error.Message); }
    }

    private void WriteScores()
    {
        if (!I76WorldHandoff.Melee || combat == null) return;
        I76Combat l_player = combat.Player;
        // SCO_NOTIFYTHIS's key 2: the player's end state at the score write (UIODORIVER, _data_6104)
        bool l_wasted = l_player != null &&
                        (l_player.Body.Sim.Flags & 0x8020u) != 0;
        if (MechWarriorGames.IsNitro) NitroMeleeScores.Write(I76WorldHandoff.Driver,
            I76WorldHandoff.ScoreName, l_wasted, combat.MeleeKills, combat.MeleeScore);
        else I76MeleeScores.Write(I76WorldHandoff.Driver, I76WorldHandoff.ScoreName, l_wasted, combat.MeleeKills, combat.MeleeScore);
    }

    /// <summary>
    /// Presentation (Render): the rig takes this frame's fraction between its write
    /// and the next, the cockpit's head sway interpolates its own two states, the
    /// dash redraws per render frame, and an external view follows its own camera.
    /// </summary>
    private void LateUpdate()
    {
        if (rig == null) return;
        float l_alpha = I76SimClock.Alpha;
        // INVOKE_Cockpit: v7.x/a14.x: the rig travels with the car, crossings
        // rebased the way the mission's moving bodies are (I76Origin).
        if (view != null) I76Origin.Recenter(I76Origin.ToSim(view.transform.position));
        // The rig blends between the last two sim poses by alpha. Both poses are shifted by the
        // origin offset, so the blend happens in scene space.
        rig.SetPositionAndRotation(
            Vector3.LerpUnclamped(rigPrevPosition - I76Origin.Offset,
                                  rigCurPosition - I76Origin.Offset, l_alpha),
            Quaternion.Slerp(rigPrevRotation, rigCurRotation, l_alpha));
        if (sway != null) sway.localRotation = Quaternion.Slerp(swayPrev, swayCur, l_alpha);
        if (dash != null) dash.UpdateWarnings();
        // _data_11b630, this save's AV source-6 reader: the 3D pit art's dash faces
        // and the two LCD screens, per render frame while the whole cockpit set is up.
        if (dash != null && cockpitSet != null && cockpitSet.activeSelf) dash.Update3D();
        // An idle view takes its photo off our glass, an inside view opening immediately (_data_6bb28).
        else if (dash != null && !dash.enabled) dash.StopMirror();
        // Each frame's own vantage, while an external view is up and the script doesn't hold it.
        if (external.Active && view != null && (scriptCamera == null || !scriptCamera.Scripted))
        {
            Func<Vector3, float> l_ground = p => builder.HeightAt(I76Origin.ToSim(p).x, I76Origin.ToSim(p).z);
            Vector3 l_eye = eyeLook != null ? eyeLook.Eye : Vector3.zero;
            external.Apply(view, rig, input, l_ground, Time.deltaTime, l_eye);
            // When an external view ends, the previous view is popped. A restored external view
            // gets one zero-dt Apply, so it is placed this frame.
            if (external.Done)
            {
                PopView();
                if (!cockpitNow && external.Active)
                    external.Apply(view, rig, input, l_ground, 0f, l_eye);
            }
        }
    }

    /// <summary>Entering a structure's bounds in an external view switches to the inside view, leaving it goes back.</summary>
    private void StructView()
    {
        // Struct views switch only from an external view that the script does not hold. Entering
        // pushes a view when the stack has room, and leaving pops it.
        if (playerBody == null || structBounds.Count == 0) return;     // caravan/semi bodies only; cockpit structures hide an inside per-structure
        if (cockpitNow || !external.Active || scriptCamera != null && scriptCamera.Scripted) return;
        bool l_inside = external.Current == I76ExternalCamera.Kind.Inside;
        bool l_in = StructInside(playerBody.Sim.Position);
        if (l_in && !l_inside && camStack.Count < CamStackSize)
        { PushView(); external.Enter(27, rig); }            // entry pushes the vantage the UIMSTACK entry flag holds
        else if (!l_in && l_inside) PopView();                                     // the exit pops it: the chase camera again
    }

    private bool StructInside(Vector3 p_sim)
    {
        foreach (var (l_anchor, l_centre, l_radius) in structBounds)
        {
            if (l_anchor == null) continue;
            Vector3 l_world = I76Origin.ToSim(l_anchor.TransformPoint(l_centre));      // mdpos forward through its anchor
            // Each structure's centre is taken through its anchor's current transform and then
            // into sim space, so moving or re-centred anchors are still tested right.
            if ((p_sim - l_world).sqrMagnitude < l_radius * l_radius) return true;
        }
        return false;
    }

    /// <summary>Each structure's panel-store centre and radius — its sphere's centre on the bounding box, radius the farthest node point along those centred axes (Dyna_DoBoundGrab, CreateDynaBoundBox) — over its own vertices (archilltxt-180); FindMdVmdObjectsWithPdname merged its layers per street.</summary>
    private readonly List<(Transform p_anchor, Vector3 p_centre, float p_radius)> structBounds = new List<(Transform, Vector3, float)>();
    private void FindStructBounds()
    {
        structBounds.Clear();
        foreach (var (l_node, l_part) in builder.NodeParts)
        {
            // Only parts of type 0x5c with vertex geometry get a sphere. The centre and radius
            // work the same way as in CarBounds, in the node's own space.
            if (l_part == null || l_part.Type != 0x5c || l_node == null) continue;     // STRUCT only: 0x5c (archilltxt)
            if (!builder.NodeGeos.TryGetValue(l_node, out I76Geo l_geo) || l_geo == null || l_geo.Vertices == null || l_geo.Vertices.Length == 0) continue;
            Vector3 l_min = l_geo.Vertices[0], l_max = l_geo.Vertices[0];
            foreach (Vector3 l_vertex in l_geo.Vertices) { l_min = Vector3.Min(l_min, l_vertex); l_max = Vector3.Max(l_max, l_vertex); }
            Vector3 l_centre = (l_min + l_max) * 0.5f;
            float l_radius = 0f;
            foreach (Vector3 l_vertex in l_geo.Vertices) l_radius = Mathf.Max(l_radius, (l_vertex - l_centre).magnitude);
            structBounds.Add((l_node, l_centre, l_radius));
        }
    }

    private void SimFrame()
    {
            // The step's dt is read before Tick, so every stage of this step uses the same value.
            float l_stepDt = I76SimClock.FrameDt;   // the exact rational tick (I76SimClock)
            I76SimClock.Tick();

            // Cars disturb each other's handling (CARDRIVECAR, defect.c
            // _code_1fae5/_code_1fb6d): the overlap blend writes the bodies'
            // rigid-body state, and every driver step reads its own handling
            // coupling's target off the distance, which must see it the SAME
            // frame. Before the moves join the world, so the blend's last word
            // is this frame's.
            vehicles.Collide(l_stepDt);

            // The mission script decides whether the player's keys reach the car this
            // frame; read BEFORE vehicles.DriveAll, whose player callback checks it too.
            driveRead = script.DispatchKeys();
            if (driveRead) PlayerKeys();
            vehicles.DriveAll(l_stepDt);

            // The player's eye through the scene Camera (Render), not Input.mousePosition.
            vehicles.StepAll(l_stepDt, view != null ? I76Origin.ToSim(view.transform.position) : Vector3.zero);

            // Rides its own leg (after the world pass); regen and the player's Place
            // rebuild the Sim and the bind picks it up next frame.
            StructView();

            // Read after the bodies step, before the saves below (the StepSteeringWheel order).
            foreach (I76VehicleSound l_sound in sounds) l_sound.Step();
            if (steeringWheel != null)
            {
                // steeringWheel is set only when playerBody existed at bind time, so playerBody is
                // not null here.
                playerBody.Sim.UpdateSteeringWheelTarget();
                playerBody.Sim.StepSteeringWheel(l_stepDt);
            }

            combat.SpinObjects(l_stepDt);               // OBJECT_ROTATE objects (newengin_rotate)
            if (I76WorldHandoff.Melee) Regen();
            ai.Step(l_stepDt);                          // AI_SetControl + MissionCarUpdate/_AI
            // The script steps after the AI, so moving targets already hold this step's positions.
            script.Step();              // bullets, hit routing, the mission timer (moving targets read ai first)
            combat.UpdateOrdnance(l_stepDt);    // bullets and missiles, advanced and hit-tested once: whcbplay.c _code_2a613
            combat.UpdateWeapons(l_stepDt);
            // The wind rush, held while the view is outside the cockpit or scripted.
            if ((!cockpitNow || scriptCamera != null && scriptCamera.Scripted) && combat.Player != null)
                combat.HoldSound(this, WindSound, combat.Player.Body.transform);
            combat.EndSoundFrame();      // WHS_killsounds' end-of-frame sweep (sound.c capt. c 4862)
            external.SimStep(input, l_stepDt);     // KEY_TrackingCarCreate's own book ticking (vehicle/robbed.pla)
            input.EndSimFrame();
            // The rig's previous and current poses shift by one step each sim frame. LateUpdate
            // blends between them by alpha.
            if (rig != null && playerBody != null)
            {
                rigPrevPosition = rigCurPosition;
                rigPrevRotation = rigCurRotation;
                rigCurPosition = playerBody.Sim.Position;                 // Vehicle base car body, already in the world rig
                rigCurRotation = playerBody.Sim.Rotation;

                // The INVOKE/ground.c synchronization: where a move jumped rather
                // than moved (respawn, mission restart), prev rebases to cur so
                // the eye blends from where it is, not through the distance.
                if ((rigCurPosition - rigPrevPosition).sqrMagnitude > 50f * 50f || rigSnap)
                {
                    rigSnap = false;
                    rigPrevPosition = rigCurPosition;
                    rigPrevRotation = rigCurRotation;
                }

                // UIMGE_SetToggleSway: the sway model's own pitch/heading/roll,
                // evaluated one at a time from the car's body state (the
                // VLOC_VIEW 0x3f stack), with no smoothing state of their own.
                swayPrev = swayCur;
                // Sway also keeps a previous and current pair, so it blends at the same alpha as
                // the rig.
                swayCur = I76Cheats.NoSway
                    ? Quaternion.identity
                    : playerBody.Sim.Sway(l_stepDt);        // the sway gates read the sim's own setup
            }
    }

    private void PlayerKeys()
    {
        I76Combat l_player = combat.Player;
        if (l_player == null || l_player.Body == null) return;

        // The self-destruct request is cleared even when the car is already destroyed.
        if (selfDestruct)                       // UIMKEYS_COMMIT_SEPPUKU's consumer (uicode.c _data_8cb2)
        {
            selfDestruct = false;
            // A car already destroyed is not killed twice.
            if (!l_player.Destroyed) combat.Kill(l_player);
        }

        var l_sim = l_player.Body.Sim;
        // The gated edges below run on the tick's own input, not on frame-rate sampling.
        if (input.HeldInFrame("honk_horn"))
        {
            // UIMKEYS_HORN_ON: KL_EngineSoundHookPlayerHorn reads the engine file's
            // horn name on every scan (the .VDF index, my_vehicle.c).
            string l_horn = l_sim.Setup.EngineSound?.Horn;
            if (!string.IsNullOrEmpty(l_horn)) combat.HoldSound(l_player, l_horn, l_player.Body.transform);
        }
        // UIM_TOGGLE_LIGHTS: headlights, CHAD_DRAW_LIGHTS
        // (cockpit.c _code_ccc4); _data_84380 in the player's hands only.
        if (input.PressedInFrame("toggle_lights") && (l_sim.Flags & 32u) == 0)
            l_player.ToggleLights();
    }

    /// <summary>mission.h GoalType_TRIP3: the trip menu's goals write .GND records instead of .NIT.</summary>
    private static bool IsTripMission =>
        I76Trip.Active && I76WorldHandoff.Mission.StartsWith("t", StringComparison.OrdinalIgnoreCase);

    private void OnFinished(int p_outcome)
    {
        // Disabling the component stops Update and LateUpdate and guards against a second finish.
        if (!enabled) return;
        enabled = false;                        // one finish only

        WriteScores();

        // Outcome 7 outside a trip runs the same mission again.
        if (!IsTripMission && p_outcome == 7)
        {
            Launch(I76WorldHandoff.ShellResult, I76WorldHandoff.Mission, I76WorldHandoff.Vcf,
                   I76WorldHandoff.VcfName, I76WorldHandoff.Driver);
            return;
        }

        // Only trip missions pass their outcome back. Outcome 10 outside a trip asks the shell to
        // exit the game.
        I76WorldHandoff.Outcome = IsTripMission ? p_outcome : 0;
        I76WorldHandoff.Won = p_outcome == 1;
        I76WorldHandoff.ExitGame = !IsTripMission && p_outcome == 10;
        if (IsTripMission) I76WorldHandoff.Capture(combat != null ? combat.Player : null);
        ShellMain.ReturnFromI76World();
    }

    private void OnDestroy()
    {
        I76Cheats.Active = false;               // back at the shell: no dev emulation there
        I76Cheats.Reset();
        // The cheat, pause, audio and origin state is global. It is reset here so the shell does
        // not inherit any of it.
        I76Pause.Set(false);                    // the shell must not inherit a paused sim
        AudioListener.pause = false;            // the menu's pause must not outlive the scene
        I76Brightness.End();                    // UIODSETBRI's overlay (he.c 0x25417)
        foreach (SimLoop l_loop in suspendedLoops)       // MW2 works again in the shell
            if (l_loop != null) l_loop.enabled = true;
        I76Origin.End();
        I76Music.Stop();                                     // the mission's score ends with its scene
        // The clips are destroyed before the builder and resources, which created them, are
        // released.
        foreach (AudioClip l_clip in soundClips.Values) if (l_clip != null) Destroy(l_clip);
        SimInterpolation.Clear();               // no interpolated poses carry into the next scene
        scriptCamera?.Destroy();                // restores the saved projection before the build's release
        builder?.Clear();                       // the resource cache is ours to drop
        resources?.Dispose();
    }

    private void OnGUI()
    {
        if (error != null) GUILayout.Label(error);
    }
}
