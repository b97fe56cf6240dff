using System;
using System.Collections.Generic;
using Demech2;
using MWImporter;
using MekEngine.Formats;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

// This class is just the shell: it owns the state-machine object a host
// instance runs (Sim), loads and attaches one imported robot, and animates its
// physical model - posing it with the sim's own rotations, aiming the arms,
// applying pilot orders, and shedding pieces when it is recorded as
// destroyed. What the mech does from moment to moment is in Sim
// (Demech2.Mech).
public sealed class MechPilot : MonoBehaviour, ICockpitMech, IMechHost
{
    // The state-machine object this host instance runs.
    public readonly Mech Sim = new Mech();

    private SceneModel scene;
    private LegacyMechAnimation animation;
    private bool renderPrevValid;
    private bool renderSnap;

    // Whether this mech's pilot is currently transmitting voice.
    public bool VoiceTransmitting;

    private static readonly string[] JetButtons = { "jets.on", "jets.left", "jets.right", "jets.fore", "jets.aft" };

    public static MechPilot Of(Mech p_mech)
    {
        // A null mech gives null. A mech hosted by anything else fails the cast.
        return (MechPilot)p_mech?.m_host;
    }

    int ICockpitMech.PowerState => Sim.PowerState;
    int ICockpitMech.PlayerFlags => Sim.PlayerFlags;
    int ICockpitMech.Flags { get => Sim.m_flags; set => Sim.m_flags = value; }
    int ICockpitMech.Heat => Sim.m_heat;
    int ICockpitMech.DeltaHeat => Sim.m_deltaHeat;
    int ICockpitMech.Autopilot => Sim.m_autopilot;
    int ICockpitMech.SelectedWeapon => Sim.m_selectedWeapon;
    int ICockpitMech.JumpFuel => Sim.m_jumpFuel;
    MechConfig ICockpitMech.Config => Sim.m_config;
    int ICockpitMech.SpeedValue => Sim.SpeedValue;
    int ICockpitMech.VelocityLength => Sim.VelocityLength;
    Vector3Int ICockpitMech.Velocity => Sim.Velocity;
    int ICockpitMech.Height => Sim.Height;
    int ICockpitMech.GroundHeight => Sim.m_groundHeight;
    Vector3Int ICockpitMech.Position => Sim.Position;
    int ICockpitMech.ObjectY => Sim.ObjectY;
    int ICockpitMech.TorsoTwist => Sim.TorsoTwist;
    int ICockpitMech.TorsoPitch => Sim.TorsoPitch;
    int ICockpitMech.HeadingFixed => Sim.HeadingFixed;
    PlayerTargetInfo ICockpitMech.Target => Sim.m_targetInfo;
    PlayerTargetInfo ICockpitMech.Route => Sim.X().m_routeInfo;
    int ICockpitMech.AimRange => Sim.AimRange;
    int ICockpitMech.Throttle => Sim.Throttle;

    // The mech model root.
    private Transform PartTree => Sim.m_player.m_model.transform;

    // The collision shape of the mech's root part. Falls back to the first
    // player-created shape if the resource does not name the root part.
    public CollisionShape RootShape
    {
        get
        {
            CollisionShape l_root = PartShapeOf(Sim.m_obj);
            // This falls back to the first built shape when the body transform has none.
            if (l_root == null && partShapes.Count > 0)
            {
                l_root = partShapes[0];
            }

            return l_root;
        }
    }

    // Reposes the state machine's pilot state, when CombatSession
    // reads a snapshot back mid-step, so a re-simulated step writes its new
    // pose to the render model.
    public void AfterSnapshot()
    {
        Sim.UpdateHeadingTrig();
        // Artillery and doors are not posed here, and neither is a mech without a model.
        if (Sim.m_type != 3 && Sim.m_type != 7 && Sim.m_player.m_model != null)
        {
            PlaceModel(true);
        }
    }

    public float HeadingDegrees => Sim.m_heading / 65536f;
    public float TorsoTwistDegrees => Sim.m_torsoTwist == null ? 0f : Sim.m_torsoTwist.m_value / 65536f;
    /// <summary>
    /// Torso pitch is shown at half the sim value, the same halving PlaceTorso and AimArms use.
    /// Angles are degrees scaled by 65536.
    /// </summary>
    public float TorsoPitchDegrees => Sim.m_torsoPitch == null ? 0f : (Sim.m_torsoPitch.m_value >> 1) / 65536f;

    // The values the pilot might change this step, noted before the engine's
    // subsequent steps this frame alter them, so HUD readouts can show the
    // change arriving smoothly rather than jumping at simulation steps.
    private int prevHeading;
    private int prevTwist;
    private int prevPitch;
    private int prevHeat;
    private int prevJumpFuel;
    private int prevSpeed;
    private int prevThrottle;
    private int prevAimRange;
    private int prevGround;
    private Vector3 prevObject;
    private Vector3Int prevVelocity;
    private int prevTargetId = -2;
    private int prevRouteId = -2;
    private readonly PlayerTargetInfo prevTarget = new PlayerTargetInfo();
    private readonly PlayerTargetInfo prevRoute = new PlayerTargetInfo();
    private readonly PlayerTargetInfo renderTarget = new PlayerTargetInfo();
    private readonly PlayerTargetInfo renderRoute = new PlayerTargetInfo();

    public void BeginStep()
    {
        prevHeading = Sim.m_heading;
        prevTwist = Sim.TorsoTwist;
        prevPitch = Sim.TorsoPitch;
        prevHeat = Sim.m_heat;
        prevJumpFuel = Sim.m_jumpFuel;
        prevSpeed = Sim.SpeedValue;
        prevThrottle = Sim.Throttle;
        prevAimRange = Sim.AimRange;
        prevGround = Sim.m_groundHeight;
        prevObject = (Vector3)Sim.ObjectPosition;
        prevVelocity = Sim.Velocity;
        prevTargetId = Sim.m_targetInfo.m_target;
        prevTarget.CopyPlace(Sim.m_targetInfo);
        prevRouteId = Sim.X().m_routeInfo.m_target;
        prevRoute.CopyPlace(Sim.X().m_routeInfo);
        renderPrevValid = true;
        renderSnap = false;
    }

    /// <summary>
    /// Interpolation holds only between BeginStep and any snap, and only while the object moved
    /// less than SnapUnits this step. A larger move shows the new value outright.
    /// </summary>
    private bool RenderLive =>
        renderPrevValid && !renderSnap &&
        ((Vector3)Sim.ObjectPosition - prevObject).sqrMagnitude < SimRenderLerp.SnapUnits * SimRenderLerp.SnapUnits;

    // The torso readouts mid-turn: read live from the interpolated torso
    // rotation, which UpdateRenderTorso writes just before the composer reads.
    public float RenderTorsoTwistDegrees => RenderTorsoTwist / 65536f;

    public float RenderTorsoPitchDegrees => (RenderTorsoPitch >> 1) / 65536f;

    public int RenderHeadingFixed => RenderLive ? SimRenderLerp.FixedAngle(prevHeading, Sim.m_heading) : Sim.m_heading;

    /// <summary>
    /// A synced live ease wins over step interpolation, so the torso follows input between steps.
    /// </summary>
    public int RenderTorsoTwist =>
        LiveTorsoSynced ? liveTwist : RenderLive ? SimRenderLerp.FixedAngle(prevTwist, Sim.TorsoTwist) : Sim.TorsoTwist;

    public int RenderTorsoPitch =>
        LiveTorsoSynced ? livePitch : RenderLive ? SimRenderLerp.FixedAngle(prevPitch, Sim.TorsoPitch) : Sim.TorsoPitch;

    // The torso's live ease state, stepped one tick at a time toward the
    // pilot's input between simulation steps.
    private int liveTwist;
    private int livePitch;
    private int liveTick;
    private bool liveRunning;

    private bool LiveTorso =>
        Sim.IsLocal && Lockstep.Current != Lockstep.Mode.Replay && Sim.m_autopilot == 0 &&
        Sim.PowerState == 2 && (Sim.PlayerFlags & 1) == 0 &&
        (Sim.m_flags & 256) == 0 && Sim.m_torsoTwist != null && Sim.m_torsoPitch != null;

    // The clock at which the live ease was last synced to the sim's torso.
    private int liveSyncClock = -1;

    private bool LiveTorsoSynced => LiveTorso && liveSyncClock == SimClock.Current;

    // Steps the live ease from liveTick up to p_tick toward the pilot's
    // current torso input.
    private void AdvanceLiveTorso(int p_tick)
    {
        // With feet-to-torso set, the sim's own twist target is used. Otherwise the live yaw input
        // is used, clamped to ±max twist unless the twist is free.
        int l_twistDelta = Sim.m_feetToTorso
            ? Sim.m_torsoTwist.m_target
            : Sim.FreeTorsoTwist
                ? InputMap.Peek("torso.yaw")
                : Math.Max(-Sim.m_maxTorsoTwist, Math.Min(Sim.m_maxTorsoTwist, InputMap.Peek("torso.yaw")));
        if (Sim.FreeTorsoTwist)
        {
            // the camera winds continuously - the mech answers on its shortest
            // arc rather than spinning a full turn to the wound-up target
            l_twistDelta = liveTwist + Mech.WrapTwist(l_twistDelta - liveTwist);
        }
        int l_pitchDelta = InputMap.Peek("torso.pitch");
        while (liveTick < p_tick)
        {
            liveTwist = RampTick(liveTwist, l_twistDelta, Sim.m_torsoTwist.m_duration);
            livePitch = RampTick(livePitch, l_pitchDelta, Sim.m_torsoPitch.m_duration);
            liveTick++;
        }
    }

    // One tick of the torso ease: a 1/duration share of the remaining
    // distance, landing on the target once the share would reach it.
    private static int RampTick(int p_value, int p_target, int p_duration)
    {
        int l_delta = p_target - p_value;
        if (l_delta == 0)
        {
            return p_value;
        }

        // The share is truncated toward zero. For example, from 0 toward 1000 with duration 4, the
        // first tick steps 250, reaching 250, and the next steps 187. The long cast keeps a large
        // delta from overflowing before the division.
        int l_step = (int)((long)l_delta / p_duration);
        // When the share would reach or pass the target, the value lands exactly on the target
        // instead.
        if (l_delta < 0 && l_step > l_delta || l_delta > 0 && l_step < l_delta)
        {
            return p_value + l_step;
        }

        return p_target;
    }


    // Eases the rendered torso toward the pilot's input between simulation
    // steps and poses the torso object with it.
    public void UpdateRenderTorso()
    {
        if (!LiveTorso)
        {
            liveRunning = false;
            return;
        }

        if (Lockstep.Active)
        {
            // The ease is reseeded from the sim's torso when it was not running, when it ran ahead
            // of the render clock, or when it fell more than 18 ticks behind the current step.
            if (!liveRunning || liveTick > SimClock.RenderClock || liveTick < SimClock.Current - 18)
            {
                liveTwist = Sim.m_torsoTwist.m_value;
                livePitch = Sim.m_torsoPitch.m_value;
                liveTick = SimClock.Current;
            }

            liveSyncClock = SimClock.Current;
        }
        else if (liveSyncClock != SimClock.Current)
        {
            liveTwist = Sim.m_torsoTwist.m_value;
            livePitch = Sim.m_torsoPitch.m_value;
            liveTick = liveSyncClock = SimClock.Current;
        }

        liveRunning = true;
        // The ease is never advanced more than 18 ticks past the current step, which bounds the
        // catch-up loop per frame.
        AdvanceLiveTorso(Math.Min(SimClock.RenderClock, SimClock.Current + 18));

        if (Sim.m_torsoObj == null)
        {
            return;
        }

        // This poses the Unity rotation directly for rendering only. The fixed-point torso pose is
        // set by PlaceTorso.
        var l_pitch = Quaternion.Euler(((Sim.m_flags & 8192) != 0 ? livePitch >> 1 : 0) / 65536f, 0f, 0f);
        var l_twist = Quaternion.Euler(0f, liveTwist / 65536f, 0f);
        Sim.m_torsoObj.localRotation = TwistBeforeTilt ? l_twist * l_pitch : l_pitch * l_twist;
    }

    // Commits the live torso ease to the sim's torso at a step, when it was
    // synced on the previous step.
    private bool TakeLiveTorso()
    {
        // The live ease is committed only outside lockstep and resimulation, and only when it was
        // synced exactly one step earlier. Otherwise the sim's own torso ramp stands.
        if (!LiveTorso || Lockstep.Active || Mech.g_resimulating || liveSyncClock != SimClock.Current - SimClock.Delta)
        {
            return false;
        }

        AdvanceLiveTorso(SimClock.Current);
        Sim.m_torsoTwist.m_value = liveTwist;
        Sim.m_torsoPitch.m_value = livePitch;
        // Both ramps' times are stamped with this step, so the sim does not re-ease from an older
        // time.
        Sim.m_torsoTwist.m_time = Sim.m_torsoPitch.m_time = SimClock.Current;
        return true;
    }

    public int RenderHeat => RenderLive ? SimRenderLerp.Fixed(prevHeat, Sim.m_heat) : Sim.m_heat;
    public int RenderJumpFuel => RenderLive ? SimRenderLerp.Fixed(prevJumpFuel, Sim.m_jumpFuel) : Sim.m_jumpFuel;
    public int RenderSpeedValue => RenderLive ? SimRenderLerp.Fixed(prevSpeed, Sim.SpeedValue) : Sim.SpeedValue;
    public int RenderThrottle => RenderLive ? SimRenderLerp.Fixed(prevThrottle, Sim.Throttle) : Sim.Throttle;
    public int RenderAimRange => RenderLive ? SimRenderLerp.Fixed(prevAimRange, Sim.AimRange) : Sim.AimRange;
    public int RenderGroundHeight => RenderLive ? SimRenderLerp.Fixed(prevGround, Sim.m_groundHeight) : Sim.m_groundHeight;
    public Vector3Int RenderVelocity => RenderLive ? SimRenderLerp.VectorInt(prevVelocity, Sim.Velocity) : Sim.Velocity;
    public Vector3 RenderObjectPosition => RenderLive ? SimRenderLerp.Vector(prevObject, (Vector3)Sim.ObjectPosition) : (Vector3)Sim.ObjectPosition;
    public int RenderObjectY => (int)RenderObjectPosition.y;

    public Vector3Int RenderPosition
    {
        get
        {
            Vector3 l_object = RenderObjectPosition;
            // The object position carries the mech's height. Subtracting it gives the foot
            // position, matching PlaceModel.
            return new Vector3Int((int)l_object.x, (int)l_object.y - Sim.m_height, (int)l_object.z);
        }
    }

    public PlayerTargetInfo RenderTarget => LerpTarget(renderTarget, Sim.m_targetInfo, prevTarget, prevTargetId);
    public PlayerTargetInfo RenderRoute => LerpTarget(renderRoute, Sim.X().m_routeInfo, prevRoute, prevRouteId);

    // Lerps one target/route readout mid-step; a target change within the
    // step snaps it.
    private PlayerTargetInfo LerpTarget(PlayerTargetInfo p_out, PlayerTargetInfo p_cur, PlayerTargetInfo p_prev, int p_prevId)
    {
        p_out.m_target = p_cur.m_target;
        p_out.CopyPlace(p_cur);
        // A target that changed during the step, or a non-live frame, shows the current values
        // with no blending.
        if (!RenderLive || p_prevId != p_cur.m_target)
        {
            return p_out;
        }

        p_out.m_distance = (int)SimRenderLerp.Float(p_prev.m_distance, p_cur.m_distance);
        p_out.m_range = (int)SimRenderLerp.Float(p_prev.m_range, p_cur.m_range);
        p_out.m_heading = SimRenderLerp.FixedAngle(p_prev.m_heading, p_cur.m_heading);
        p_out.m_pitch = SimRenderLerp.FixedAngle(p_prev.m_pitch, p_cur.m_pitch);
        // The position is blended only when it moved less than SnapUnits. Otherwise the current
        // position is copied by CopyPlace.
        if ((p_cur.m_position - p_prev.m_position).sqrMagnitude < SimRenderLerp.SnapUnits * SimRenderLerp.SnapUnits)
        {
            p_out.m_position = Vector3Int.RoundToInt(SimRenderLerp.Vector((Vector3)p_prev.m_position, (Vector3)p_cur.m_position));
        }

        return p_out;
    }

    // A player hidden by the forced flag counts as shut down unless their
    // mech is transmitting voice.
    public static bool HiddenShutDown(Player p_player)
    {
        // Only players with flag 16 set can count as shut down here. A player with no mech always
        // counts once the flag is set.
        if ((p_player.m_flags & 16) == 0)
        {
            return false;
        }

        return p_player.m_mech == null || !MechPilot.Of(p_player.m_mech).VoiceTransmitting;
    }

    private Demech2.MotionPlayer Motion =>
        animation != null ? animation.Player : null;

    // Attaches the mech pilot state machine to `p_player`'s own model
    // transform, resolving its parts in that model's own GameObject. The
    // mech's motion tree is driven directly by the sim.
    public static MechPilot Attach(SceneModel p_world, Player p_player, TerrainHeight p_terrain)
    {
        var l_host = p_player.m_model.AddComponent<MechPilot>();
        // The host link is set before Build, because Of and the sim's callbacks resolve this
        // component through m_host.
        l_host.Sim.m_host = l_host;
        l_host.scene = p_world;
        l_host.Sim.m_player = p_player;
        l_host.Sim.m_terrain = p_terrain;
        l_host.animation = p_player.m_model.GetComponent<LegacyMechAnimation>();
        // the local player drives steering from the button map; everyone else
        // (other players, replay) follows their synced pilot order. In a
        // lockstep match every participant is a remote-steered replica: each
        // site drives its mech from that mech's own synced orders alone.
        l_host.Sim.m_steering = p_player.m_index == SimMain.g_localPlayerId && !Lockstep.Active
            ? PlayerSteering.Local ?? (PlayerSteering.Local = new PlayerSteering(true))
            : new PlayerSteering(false);
        p_player.m_mech = l_host.Sim;
        // The mech is registered with the session before Build runs.
        CombatSession.AddMech(l_host);
        l_host.Build();
        return l_host;
    }

    // Resolves the robot's parts and settings from its part map, builds its
    // collision shapes, loads its config and runs the type's first setup pass.
    private void Build()
    {
        PrjFile prj = MWArchive.Instance.Prj;
        int l_bwdIndex = MechModel.FindBwd(prj, Sim.m_player.m_chassis); // the robot's part map (*.bwd)
        int l_torsoId = -1;
        int l_pitchId = -1;
        int l_eyeId = -1;
        int l_bodyId = -1;
        int l_thingCount = 0;
        // the POFO part/slot pairs, the OBJL part ids and the OBJ records
        List<(int Part, int Stat)> l_pofo = new List<(int, int)>();
        Dictionary<int, int> l_objl = new Dictionary<int, int>();
        List<(int Part, int Rel, int Poly)> l_objs = new List<(int, int, int)>();
        if (l_bwdIndex >= 0)
        {
            foreach (BwdRecord l_record in BwdStream.Read(prj, l_bwdIndex))
            {
                switch (l_record.Tag)
                {
                    // the first two THNG records name the torso and pitch parts
                    case "THNG":
                        // Only the first two THNG records are used: the first as torso and the
                        // second as pitch. Any later ones only advance the count.
                        if (l_thingCount == 0)
                        {
                            l_torsoId = l_record.S16(8);
                        }
                        else if (l_thingCount == 1)
                        {
                            l_pitchId = l_record.S16(8);
                        }

                        l_thingCount++;
                        break;
                    // the eye part
                    case "EYEO":
                        l_eyeId = l_record.S16(8);
                        break;
                    // a part placed in one of the mech's access object slots
                    case "POFO":
                        l_pofo.Add(((int)l_record.S16(8), (int)l_record.S16(10)));
                        break;
                    // a part's part id; -1 marks none
                    case "OBJL":
                        // An OBJL entry with part id -1 is skipped, so that part keeps no part id
                        // and later gets 0.
                        if (l_record.S16(10) == -1)
                        {
                            break;
                        }

                        l_objl[(int)l_record.S16(8)] = (int)l_record.S16(10);
                        break;
                    // the built-object records: its part id, its kind and its
                    // POLY id into the PRJ
                    case "OBJ":
                        l_objs.Add(((int)l_record.S16(8), l_record.S32(52), (int)l_record.S16(56)));
                        break;
                    // the body part's id and the mech's type
                    case "GP":
                        l_bodyId = l_record.S16(8);
                        Sim.m_type = l_record.S16(10);
                        break;
                    // the body dimensions
                    case "MGDF":
                        byte[] l_geo = PrjCache.Resource(prj, "MGEO", l_record.Ref(8).Resolve(prj, 5));
                        // Records whose MGEO data is shorter than 28 bytes leave the dimensions
                        // untouched. The last field read ends at byte 28.
                        if (l_geo != null && l_geo.Length >= 28)
                        {
                            // 0 height, 4 cockpit eye, 0x14 max twist, 0x18 radius
                            Sim.m_height = BitConverter.ToInt32(l_geo, 0);
                            Sim.m_cockpitHeight = BitConverter.ToInt32(l_geo, 4);
                            Sim.m_maxTorsoTwist = BitConverter.ToInt32(l_geo, 20);
                            Sim.m_radius = BitConverter.ToInt32(l_geo, 24);
                        }

                        break;
                }
            }
        }

        // the body part - or the model root when the model lacks it
        Sim.m_obj = FindPart(l_bodyId) ?? Sim.m_player.m_model.transform;

        // the model's top-level parts sit at the mech's height
        foreach (Transform l_child in Sim.m_player.m_model.transform)
        {
            if (l_child.TryGetComponent<ObjectParams>(out var l_params) && l_params.parentID == 0)
            {
                // The positions set here use m_height, which the MGDF record may have set above,
                // so this must follow the record loop.
                SimNodes.Of(l_child).SetLocalPosition(FixVec.FromUnits(0, Sim.m_height, 0));
            }
        }

        Sim.m_torsoObj = FindPart(l_torsoId);
        Sim.m_pitchObj = FindPart(l_pitchId);
        Sim.m_eyeObj = FindPart(l_eyeId) ?? Sim.m_player.m_model.transform;
        // the access objects, by slot
        foreach (var l_entry in l_pofo)
        {
            int l_partId = l_entry.Part;
            int l_statId = l_entry.Stat;
            Transform l_part = FindPart(l_partId);
            // Only slots 0 to 7 are accepted. An out-of-range slot or an unresolved part is
            // dropped.
            if (l_part != null && l_statId >= 0 && l_statId < 8)
            {
                Sim.m_objects[l_statId] = l_part;
            }
        }

        // Shapes are built before the config loads and before the type's first pass, which may
        // query parts.
        BuildParts(prj, l_objl, l_objs);
        Sim.m_config = MekFile.Load(Sim.m_player, Sim.IsLocal, scene.PlayerSide(Sim.m_player.m_index),
            scene.Settings.Temperature);
        Sim.AutoGroupWeapons();
        Sim.X().m_narced = false;
        // the config's limits, or none without a config
        Sim.m_topSpeed = Sim.m_config != null ? Sim.m_config.m_topSpeed : 0;
        // Without a config, jump fuel is -2 rather than 0.
        Sim.m_jumpFuel = Sim.m_config != null ? Sim.m_config.m_jumpFuel : -2;
        Sim.m_jumpJets = Sim.m_config != null ? Sim.m_config.m_jumpJets : 0;
        Sim.m_jumpThrust = Sim.m_config != null ? Sim.m_config.m_jumpThrust : 0;
        Sim.m_cooling = Sim.m_config != null ? Sim.m_config.m_cooling : 0;
        Sim.m_flags = Sim.m_config != null ? Sim.m_config.m_flags : 0;
        Sim.m_aiValue = Sim.m_config != null ? Sim.m_config.m_value : 0;
        // a gravity setting replaces the mech's jumping gravity
        int l_gravity = scene.Settings.Gravity;
        if (l_gravity != 0)
        {
            // The scene gravity is scaled by 1940/65536. For example, 65536 gives 1940. A zero
            // setting keeps the mech's own gravity.
            Sim.m_gravity = (int)(l_gravity * 1940L >> 16);
        }

        Sim.m_aimRange = new Ramp(50000, 0.2);
        Sim.m_aimDistance = new Ramp(50000, 20.0);
        Sim.m_targetInfo.Reset();
        Sim.X().m_routeInfo.Reset();
        // the start state, from the player's placement
        Sim.m_positionX = Sim.m_player.m_position.x;
        // The sim keeps Y at object height, so the player's foot placement is raised by the mech
        // height. PlaceModel subtracts it back.
        Sim.m_positionY = Sim.m_player.m_position.y + Sim.m_height;
        Sim.m_positionZ = Sim.m_player.m_position.z;
        Sim.m_heading = Sim.m_player.m_heading;
        // the type's first setup pass: artillery, door or mech
        switch (Sim.m_type)
        {
            case 3:
                Sim.FirstArtillery();
                break;
            case 7:
                Sim.FirstDoor();
                break;
            default:
                Sim.FirstMech();
                break;
        }

        // its motion tree is driven only by this sim
        if (Motion != null)
        {
            Motion.m_driven = true;
        }
    }

    // The part object with the given id below the model root, or null.
    private Transform FindPart(int p_id)
    {
        // A negative id, meaning the record was absent, always yields null. The root itself is
        // never matched.
        if (p_id < 0)
        {
            return null;
        }

        foreach (ObjectParams l_params in Sim.m_player.m_model.GetComponentsInChildren<ObjectParams>(true))
        {
            if (l_params.transform != Sim.m_player.m_model.transform && l_params.objID == p_id)
            {
                return l_params.transform;
            }
        }

        return null;
    }

    // Positions the mech from the game state machine's own pilot state:
    // placement, hip heading and torso pose. p_snap marks a pose that must
    // not be interpolated from the previous one.
    private void PlaceModel(bool p_snap = false)
    {
        // The snap flag accumulates until BeginStep clears it. Any snapping pose in a step stops
        // that step's readouts from interpolating.
        renderSnap |= p_snap;
        SimInterpolation.Touch(Sim.m_player.m_model.transform, p_snap);
        SimInterpolation.Touch(Sim.m_torsoObj, p_snap);

        // The player's placement is written back as feet (Y less height), truncated to whole
        // units.
        Sim.m_player.m_position = new Vector3Int((int)Sim.m_positionX, (int)(Sim.m_positionY - Sim.m_height),
            (int)Sim.m_positionZ);
        Sim.m_player.m_heading = Sim.m_heading;
        SimNodes.Of(Sim.m_player.m_model.transform).SetWorldPose(
            FixVec.FromUnits(Sim.m_positionX, Sim.m_positionY - Sim.m_height, Sim.m_positionZ),
            SimRotation.Euler(0, Sim.m_heading, 0), Fixed.Rotation(0, Sim.m_heading, 0));
        PlaceTorso();
    }

    // Poses the torso object with the sim's twist and, for mechs flagged for
    // it, half the torso pitch.
    private void PlaceTorso()
    {
        if (Sim.m_torsoObj == null)
        {
            return;
        }

        // Pitch applies to the torso only for mechs with flag 8192, and only at half value.
        int l_pitch = (Sim.m_flags & 8192) != 0 ? Sim.m_torsoPitch.m_value >> 1 : 0;
        long[] l_tilt = SimRotation.Euler(l_pitch, 0, 0);
        long[] l_twist = SimRotation.Euler(0, Sim.m_torsoTwist.m_value, 0);
        // The multiplication order differs by chassis, and the fixed-point and Unity rotations
        // must be composed in the same order.
        if (TwistBeforeTilt)
        {
            SimNodes.Of(Sim.m_torsoObj).SetLocalRotation(SimRotation.Multiply(l_twist, l_tilt),
                Fixed.Rotation(0, Sim.m_torsoTwist.m_value, 0) * Fixed.Rotation(l_pitch, 0, 0));
            return;
        }

        SimNodes.Of(Sim.m_torsoObj).SetLocalRotation(SimRotation.Multiply(l_tilt, l_twist),
            Fixed.Rotation(l_pitch, 0, 0) * Fixed.Rotation(0, Sim.m_torsoTwist.m_value, 0));
    }

    // Chassis whose name starts with TAR compose the torso's twist before
    // its tilt.
    private bool TwistBeforeTilt =>
        Sim.m_player.m_chassis != null &&
        Sim.m_player.m_chassis.StartsWith("TAR", StringComparison.OrdinalIgnoreCase);

    // Places a door model at the sim's position and heading.
    private void PlaceDoor()
    {
        Sim.m_player.m_position = new Vector3Int((int)Sim.m_positionX, (int)(Sim.m_positionY - Sim.m_height), (int)Sim.m_positionZ);
        Sim.m_player.m_heading = Sim.m_heading;
        SimNodes.Of(Sim.m_player.m_model.transform).SetWorldPose(
            FixVec.FromUnits(Sim.m_positionX, Sim.m_positionY - Sim.m_height, Sim.m_positionZ),
            SimRotation.Euler(0, Sim.m_heading, 0), Fixed.Rotation(0, Sim.m_heading, 0));
    }

    // Raw launcher aim: from the pitch pivot, straight toward the aim ray's
    // end at the aiming range, less the torso's own pitch.
    private void AimArms()
    {
        if (Sim.m_pitchObj == null)
        {
            return;
        }

        var l_ray = Sim.BuildAimRay();
        // The ray length is AimRange in 16.16 fixed point.
        l_ray.SetRayLength((long)Sim.AimRange << 16);
        FixVec l_aimDir = l_ray.End - FxUnitsOf(Sim.m_pitchObj);

        long l_length = l_aimDir.ApproxLength;
        // The sine is clamped to ±1.0 (±0x10000) before Asin. A zero-length direction aims level.
        // The torso's half pitch is taken off because the pitch object sits under the torso.
        int l_pitch = -Fixed.Asin(l_length > 0 ? Math.Max(-0x10000L, Math.Min(0x10000L, Fixed.Div16L(l_aimDir.Y, l_length))) : 0)
                       - (Sim.m_torsoPitch.m_value >> 1);
        SimNodes.Of(Sim.m_pitchObj).SetLocalRotation(
            SimRotation.Euler(l_pitch, 0, 0),
            Fixed.Rotation(l_pitch, 0, 0)); // arms render pitch only, no heading
    }

    // Runs one order (player command) on the mech.
    public void RunCommand(PilotCommand p_command, int p_arg)
    {
        switch (p_command)
        {
            case PilotCommand.PowerOn:
                Sim.m_powerRequest = 1;
                break;
            case PilotCommand.PowerOff:
                Sim.m_powerRequest = -1;
                break;
            case PilotCommand.Jettison:
                Sim.m_jettisonAmmoRequested = true;
                break;
            case PilotCommand.Masc:
                Sim.m_toggleMascRequested = true;
                break;
            case PilotCommand.ShutdownOverride:
                Sim.m_overrideShutdownRequested = true;
                break;
            case PilotCommand.PunchIn:
                Sim.m_punchInRequested = true;
                break;
            case PilotCommand.FeetToTorso:
                Sim.m_feetToTorso = true;
                break;
            case PilotCommand.Eject:
                Sim.EjectPlayer(true);
                break;
            case PilotCommand.KeepTarget:
                // Bit 4096 on the target id marks the target as kept.
                Sim.m_targetInfo.m_target |= 4096;
                break;
            case PilotCommand.SelectWeaponGroup:
                Mech.SetSelectedWeaponGroup(Sim, p_arg);
                break;
            case PilotCommand.ToggleAms:
                EditionMechWeapons.ToggleAms(Sim);
                break;
            case PilotCommand.SetAutoEject:
                // the mech's synced setting in a network match; the global
                // setting otherwise
                if (CombatSession.NetRules) Sim.m_autoEject = p_arg != 0;
                else SimMain.g_autoEject = p_arg != 0;
                break;
            // the squad radio orders: the low byte is the order, the high
            // byte its signed argument
            case PilotCommand.OrderSquad:
                // For example, an argument of 0xFE05 runs order 5 with argument -2.
                SquadRadio.RunOrderFor(this, p_arg & 0xff, (sbyte)(p_arg >> 8));
                break;
        }
    }

    private static Vector3 UnitsOf(Transform p_transform)
    {
        return SimNodes.Units(p_transform).ToFloat();
    }

    private static FixVec FxUnitsOf(Transform p_transform)
    {
        return SimNodes.Units(p_transform);
    }

    // Creates one collision shape per part object of the model, from the
    // POLY named like the part - matched against the OBJ records first, then
    // looked up by name - and keys it by the part's transform.
    private void BuildParts(PrjFile p_prj, Dictionary<int, int> p_partIds, List<(int Part, int Rel, int Poly)> p_records)
    {
        bool l_mercs = MWArchive.Instance.Version == MWArchive.ArchiveVersion.Mercenaries;
        foreach (ObjectParams l_params in Sim.m_player.m_model.GetComponentsInChildren<ObjectParams>(true))
        {
            if (l_params.transform == Sim.m_player.m_model.transform)
            {
                continue;
            }

            string l_name = StripExtension(l_params.gameObject.name);
            int l_rel = 0;
            int l_poly = -1;
            foreach (var l_record in p_records)
            {
                if (l_record.Part != l_params.objID)
                {
                    continue;
                }

                // An OBJ record applies only when its POLY's name, without its extension, equals
                // the part's name, case-insensitively.
                string l_polyName = l_record.Poly > 0 ? p_prj.GetResourceName("POLY", l_record.Poly) : null;
                if (l_polyName != null && string.Equals(StripExtension(l_polyName), l_name, StringComparison.OrdinalIgnoreCase))
                {
                    l_rel = l_record.Rel;
                    l_poly = l_record.Poly;
                    break;
                }
            }

            if (l_poly < 0)
            {
                // When no record matches, the POLY is looked up by the part name alone, and that
                // part's kind stays 0.
                l_poly = PrjCache.FindResourceIdByName(p_prj, 1, l_name);
            }

            // A POLY id of 0 or below gives a shape with no geometry.
            WtbShape l_geometry = l_poly > 0 ? WtbShape.Read(PrjCache.Resource(p_prj, "POLY", l_poly), l_mercs) : null;
            var l_shape = new CollisionShape(l_params.transform, l_geometry, true)
            {
                Kind = l_rel & 240 | 256,
                Owner = Sim.m_player.m_index,
                PartId = p_partIds.TryGetValue(l_params.objID, out int l_partId) ? l_partId : 0,
                CollisionType = 6
            };
            if ((l_rel & 240) == 160)
            {
                l_shape.Kind = 416;
            }

            // Parts of kind 112 and parts with no part id are registered without collision.
            bool l_collides = (l_rel & 240) != 112 && l_shape.PartId != 0;
            ShapeRegistry.Add(l_shape, l_collides);
            partShapes.Add(l_shape);
            // Each part transform maps to exactly one shape, and the last one built wins.
            partByTransform[l_params.transform] = l_shape;
        }
    }

    // The name up to its first '.' or space.
    private static string StripExtension(string p_name)
    {
        // For example, "ARM.WTB" and "ARM 2" both give "ARM".
        int l_end = p_name.IndexOfAny(new[] { '.', ' ' });
        return l_end >= 0 ? p_name.Substring(0, l_end) : p_name;
    }

    private CollisionShape PartShapeOf(Transform p_transform)
    {
        return p_transform != null && partByTransform.TryGetValue(p_transform, out var l_shape) ? l_shape : null;
    }

    // The part objects directly below p_obj: its nearest descendants that
    // carry an ObjectParams tag.
    private IEnumerable<Transform> ChildParts(Transform p_obj)
    {
        var l_found = new List<Transform>();
        CollectChildParts(p_obj, l_found);
        return l_found;
    }

    private static void CollectChildParts(Transform p_obj, List<Transform> p_found)
    {
        foreach (Transform l_child in p_obj)
        {
            // The search stops at the first tagged descendant on each branch. Untagged transforms
            // are looked through.
            if (l_child.GetComponent<ObjectParams>() != null)
            {
                p_found.Add(l_child);
            }
            else
            {
                CollectChildParts(l_child, p_found);
            }
        }
    }

    // The first object under p_obj, depth first, whose shape carries the
    // part id and is not yet released.
    private Transform FindSectionPart(Transform p_obj, int p_partId)
    {
        CollisionShape l_shape = PartShapeOf(p_obj);
        // Released shapes are skipped, so a part already shed is never found again.
        if (l_shape != null && l_shape.PartId == p_partId && !releasedParts.Contains(l_shape))
        {
            return p_obj;
        }

        foreach (Transform l_child in ChildParts(p_obj))
        {
            Transform l_found = FindSectionPart(l_child, p_partId);
            if (l_found != null)
            {
                return l_found;
            }
        }

        return null;
    }

    void IMechHost.PoseMech(bool p_snap)
    {
        PlaceModel(p_snap);
    }

    void IMechHost.PoseTorso()
    {
        PlaceTorso();
    }

    void IMechHost.AimPitchObject()
    {
        AimArms();
    }

    void IMechHost.PoseDoor()
    {
        PlaceDoor();
    }

    bool IMechHost.TakeLiveTorso()
    {
        return TakeLiveTorso();
    }

    MotionPlayer IMechHost.Motion => Motion;

    Shape IMechHost.PartOf(Transform p_obj) => PartShapeOf(p_obj);

    Shape IMechHost.RootShape => RootShape;

    private static IEnumerable<Renderer> PartRenderers(Transform p_part)
    {
        if (p_part.TryGetComponent<Renderer>(out var l_own))
        {
            yield return l_own;
        }

        foreach (Transform l_child in p_part)
        {
            if (l_child.GetComponent<UseMesh>() == null && l_child.TryGetComponent<Renderer>(out var l_renderer))
            {
                yield return l_renderer;
            }
        }
    }

    void IMechHost.RaisePartDamageLevel(int p_level, int p_partId)
    {
        ShadeSection(PartTree, p_level, p_partId);
    }

    Transform IMechHost.FindObjByPart(int p_partId)
    {
        return FindSectionPart(PartTree, p_partId);
    }

    void IMechHost.BlowOffPart(int p_partId)
    {
        ShedSection(PartTree, p_partId);
    }

    void IMechHost.BlowOffMech()
    {
        foreach (Transform l_child in ChildParts(PartTree))
        {
            // Part id 999 is passed for every piece when the whole mech is blown off.
            ShedTree(l_child, 999);
        }
    }

    void IMechHost.HideSectionlessParts()
    {
        foreach (CollisionShape l_shape in partShapes)
        {
            // Parts with no part id belong to no section. They are hidden and stop colliding, but
            // are not released.
            if (l_shape.PartId == 0 && l_shape.Mesh != null)
            {
                foreach (Renderer l_renderer in PartRenderers(l_shape.Mesh))
                {
                    l_renderer.enabled = false;
                }

                ShapeCollision.DisableShapeCollision(l_shape);
            }
        }
    }

    bool IMechHost.HasRememberedStart => HasRememberedStart;

    void IMechHost.RestoreMechSegments()
    {
        RestoreStart();
    }

    // The remembered start of the spawning mech, or this mech's own.
    void IMechHost.GetRememberedStart(Mech p_spawn, out long p_x, out long p_y, out long p_z, out int p_heading)
    {
        // A spawned mech restores to its spawner's remembered start when the spawner has one.
        Remembered l_state = (p_spawn != null ? Of(p_spawn).remembered : null) ?? remembered;
        p_x = l_state.X;
        p_y = l_state.Y;
        p_z = l_state.Z;
        p_heading = l_state.Heading;
    }

    // The player-created parts, kept so death and packaging can release them.
    private readonly List<CollisionShape> partShapes = new List<CollisionShape>();
    private readonly Dictionary<Transform, CollisionShape> partByTransform = new Dictionary<Transform, CollisionShape>();
    private readonly HashSet<CollisionShape> releasedParts = new HashSet<CollisionShape>();

    private void ReleasePart(ISceneObject p_obj)
    {
        // a foreign piece (an enemy's shed tree released as debris) is skipped
        // here - its shape belongs to the other mech's part list
        var l_shape = p_obj == null ? null : PartShapeOf(p_obj.Transform);
        if (l_shape == null)
        {
            return;
        }

        releasedParts.Add(l_shape);
        ShapeCollision.DisableShapeCollision(l_shape);
    }

    // Darkens (or, by the scene setting, brightens) a damaged part's
    // renderers by its damage level, per material, through a property block.
    private void ShadeDamagedPart(CollisionShape p_shape, int p_level)
    {
        if (p_shape.Mesh == null)
        {
            return;
        }

        if (s_block == null)
        {
            s_block = new MaterialPropertyBlock();
        }

        bool l_brighten = scene.Settings.BrightenDamage;
        foreach (Renderer l_renderer in PartRenderers(p_shape.Mesh))
        {
            Material[] l_materials = l_renderer.sharedMaterials;
            for (int l_m = 0; l_m < l_materials.Length; l_m++)
            {
                Material l_material = l_materials[l_m];
                if (l_material == null || !l_material.HasProperty(s_baseColor))
                {
                    continue;
                }

                Color l_base = l_material.GetColor(s_baseColor);
                // Darkening scales the color by (16 - level) / 16, so level 8 halves it.
                // Brightening scales by 1 + level / 30, so level 15 gives 1.5. Alpha is unchanged.
                float l_factor = l_brighten ? 1f + p_level / 30f : (16 - p_level) / 16f;
                var l_color = new Color(l_base.r * l_factor, l_base.g * l_factor, l_base.b * l_factor, l_base.a);
                // The renderer's existing block is fetched first so other properties set on the
                // same material slot survive.
                l_renderer.GetPropertyBlock(s_block, l_m);
                s_block.SetColor(s_baseColor, l_color);
                l_renderer.SetPropertyBlock(s_block, l_m);
            }
        }
    }

    // Raises the damage level of every part under p_obj that carries the
    // part id; a level is never lowered.
    private void ShadeSection(Transform p_obj, int p_level, int p_partId)
    {
        CollisionShape l_shape = PartShapeOf(p_obj);
        // The shape's damage level lives in flag bits 4 to 7. A node without a shape counts as
        // level 0.
        int l_prev = l_shape != null ? (l_shape.Flags & 15 << 4) >> 4 : 0;
        // Levels are kept in 1..15 and only ever rise. This check runs before the part-id test, so
        // when a node already sits at or above p_level, its whole subtree is skipped.
        if (p_level <= 0 || p_level >= 16 || p_level <= l_prev)
        {
            return;
        }

        if (l_shape != null && l_shape.PartId == p_partId)
        {
            // The level bits and the other bits of the 0x7EF0 mask are cleared, the new level is
            // written and 0x8000 is set. Bits 0x0100, 0x8000 and the low nibble keep their values.
            l_shape.Flags = (l_shape.Flags & ~0x7EF0) | p_level << 4 | 0x8000;
            ShadeDamagedPart(l_shape, p_level);
        }

        foreach (Transform l_child in ChildParts(p_obj))
        {
            ShadeSection(l_child, p_level, p_partId);
        }
    }

    // Sheds every unreleased subtree whose shape carries the part id, its
    // child parts first.
    private void ShedSection(Transform p_obj, int p_partId)
    {
        if (p_obj == null)
        {
            return;
        }

        var l_matches = new List<Transform>();
        CollectPart(p_obj, p_partId, l_matches);
        foreach (Transform l_match in l_matches)
        {
            // The child list is copied first because shedding reparents the children while the
            // loop runs. Children are shed before their parent.
            foreach (Transform l_child in new List<Transform>(ChildParts(l_match)))
            {
                ShedTree(l_child, p_partId);
            }

            ShedChunk(l_match, p_partId);
        }
    }

    private void CollectPart(Transform p_obj, int p_partId, List<Transform> p_matches)
    {
        CollisionShape l_shape = PartShapeOf(p_obj);
        if (l_shape != null && l_shape.PartId == p_partId && !releasedParts.Contains(l_shape))
        {
            p_matches.Add(p_obj);
            // The search stops at the first match on each branch. Matches nested inside it go with
            // its subtree.
            return;
        }

        foreach (Transform l_child in ChildParts(p_obj))
        {
            CollectPart(l_child, p_partId, p_matches);
        }
    }

    private void ShedTree(Transform p_obj, int p_partId)
    {
        foreach (Transform l_child in new List<Transform>(ChildParts(p_obj)))
        {
            ShedTree(l_child, p_partId);
        }

        ShedChunk(p_obj, p_partId);
    }

    // Blows one part off as debris; its shape is released once the debris
    // takes it.
    private void ShedChunk(Transform p_obj, int p_partId)
    {
        CollisionShape l_shape = PartShapeOf(p_obj);
        if (l_shape == null || releasedParts.Contains(l_shape))
        {
            return;
        }

        // Kind-112 parts, and parts with no part id shed as part of a section, keep their detail
        // as debris.
        bool l_keepDetail = l_shape.KindType == 112 || (p_partId != 0 && l_shape.PartId == 0);
        Debris.BlowOffChunk(new SimShapeObject(p_obj, l_shape.ModelCenter, l_shape.Radius), ReleasePart, l_keepDetail);
    }

    // Whether the model's start state has been remembered.
    public bool HasRememberedStart => remembered != null;

    private Remembered remembered;

    // Remembers the model's start state - transforms, nodes, renderers and
    // shapes - so RestoreStart can reset it.
    public void RememberStart()
    {
        // Artillery (3) and doors (7) remember nothing, so HasRememberedStart stays false for
        // them.
        if (Sim.m_type == 3 || Sim.m_type == 7 || Sim.m_player.m_model == null)
        {
            return;
        }

        var l_state = new Remembered
        {
            X = Sim.m_positionX,
            Y = Sim.m_positionY,
            Z = Sim.m_positionZ,
            Heading = Sim.m_heading
        };
        foreach (Transform l_transform in Sim.m_player.m_model.GetComponentsInChildren<Transform>(true))
        {
            bool l_found = SimNodes.TryGet(l_transform, out var l_node);
            l_state.Objects.Add((l_transform, l_transform.parent, l_transform.localPosition, l_transform.localRotation,
                l_transform.localScale, l_transform.gameObject.activeSelf, l_found,
                l_found ? l_node.Save() : default));
        }

        foreach (Renderer l_renderer in Sim.m_player.m_model.GetComponentsInChildren<Renderer>(true))
        {
            l_state.Renderers.Add((l_renderer, l_renderer.enabled));
        }

        foreach (CollisionShape l_shape in partShapes)
        {
            l_state.Shapes.Add((l_shape, l_shape.Kind, l_shape.Owner, l_shape.Flags, l_shape.Collides));
        }

        remembered = l_state;
    }

    // Resets the model to its remembered start: removes shed debris of its
    // parts, then restores transforms, nodes, renderers and shapes.
    private void RestoreStart()
    {
        Remembered l_state = remembered;

        // Live debris is removed first, before the parents are restored, so no piece is still held
        // by a chunk when it is put back.
        foreach (var l_object in l_state.Objects)
        {
            var l_liveObj = Debris.FindPieceObject(l_object.Transform);
            if (l_liveObj != null)
            {
                Debris.RemoveChunk(l_liveObj, null);
            }
        }

        foreach (var l_object in l_state.Objects)
        {
            Transform l_transform = l_object.Transform;
            if (l_transform == null)
            {
                continue;
            }

            if (l_transform.parent != l_object.Parent)
            {
                // Parenting is restored without keeping world pose, because the local values are
                // applied right after.
                l_transform.SetParent(l_object.Parent, false);
            }

            l_transform.SetLocalPositionAndRotation(l_object.LocalPosition, l_object.LocalRotation);
            l_transform.localScale = l_object.LocalScale;
            l_transform.gameObject.SetActive(l_object.Active);
        }

        foreach (var l_object in l_state.Objects)
        {
            if (l_object.Transform == null || !l_object.HasNode || !SimNodes.TryGet(l_object.Transform, out var l_node))
            {
                continue;
            }

            l_node.Restore(l_object.Saved);
            // Each restored node is touched with snap so the reset is not interpolated.
            SimInterpolation.Touch(l_object.Transform, true);
        }

        if (s_noBlock == null)
        {
            s_noBlock = new MaterialPropertyBlock();
        }

        foreach ((Renderer l_renderer, bool l_enabled) in l_state.Renderers)
        {
            if (l_renderer == null)
            {
                continue;
            }

            l_renderer.enabled = l_enabled;
            // Setting an empty block on every slot undoes the damage shading written through
            // s_block.
            for (int l_m = 0; l_m < l_renderer.sharedMaterials.Length; l_m++)
            {
                l_renderer.SetPropertyBlock(s_noBlock, l_m);
            }
        }

        foreach (var l_entry in l_state.Shapes)
        {
            l_entry.Shape.Kind = l_entry.Kind;
            l_entry.Shape.Owner = l_entry.Owner;
            l_entry.Shape.Flags = l_entry.Flags;
            if (l_entry.Collides)
            {
                ShapeCollision.EnableShapeCollision(l_entry.Shape);
            }
            else
            {
                ShapeCollision.DisableShapeCollision(l_entry.Shape);
            }
        }

        // Clearing this lets the restored parts be found and shed again.
        releasedParts.Clear();
    }

    private static MaterialPropertyBlock s_block;
    private static MaterialPropertyBlock s_noBlock;
    private static readonly int s_baseColor = Shader.PropertyToID("_BaseColor");
    private sealed class Remembered
    {
        public long X, Y, Z;
        public int Heading;
        public readonly List<(Transform Transform, Transform Parent, Vector3 LocalPosition, Quaternion LocalRotation,
            Vector3 LocalScale, bool Active, bool HasNode, SimNode.Saved Saved)> Objects =
            new List<(Transform, Transform, Vector3, Quaternion, Vector3, bool, bool, SimNode.Saved)>();
        public readonly List<(Renderer Renderer, bool Enabled)> Renderers = new List<(Renderer, bool)>();

        public readonly List<(CollisionShape Shape, int Kind, int Owner, int Flags, bool Collides)> Shapes =
            new List<(CollisionShape, int, int, int, bool)>();
    }

    // --- network lockstep: the per-step sim state behind a rollback --------------

    public struct NetHistory
    {
        public bool Valid;
        public NetState State;
        public int TwistTarget, PitchTarget, TurnTarget, ThrottleTarget, SpeedTarget;
        public int Turn, Jets, JumpFuel;
    }

    public NetHistory CaptureHistory()
    {
        var l_history = new NetHistory
        {
            Valid = true,
            State = CaptureNetState(),
            TwistTarget = Sim.m_torsoTwist.m_target,
            PitchTarget = Sim.m_torsoPitch.m_target,
            TurnTarget = Sim.m_turnRate.m_target,
            ThrottleTarget = Sim.m_throttle.m_target,
            SpeedTarget = Sim.m_speed.m_target,
            Turn = Sim.m_steering["turn"],
            JumpFuel = Sim.m_jumpFuel
        };
        // Bit i of Jets stands for JetButtons[i], so reordering that array changes what stored
        // histories mean.
        for (int l_i = 0; l_i < JetButtons.Length; l_i++)
        {
            if (Sim.m_steering[JetButtons[l_i]] != 0)
            {
                l_history.Jets |= 1 << l_i;
            }
        }

        return l_history;
    }

    public void RestoreNetInputs(in NetHistory p_h)
    {
        Sim.m_torsoTwist.m_target = p_h.TwistTarget;
        Sim.m_torsoPitch.m_target = p_h.PitchTarget;
        Sim.m_turnRate.m_target = p_h.TurnTarget;
        Sim.m_throttle.m_target = p_h.ThrottleTarget;
        Sim.m_speed.m_target = p_h.SpeedTarget;
        Sim.m_steering["turn"] = p_h.Turn;
        for (int l_i = 0; l_i < JetButtons.Length; l_i++)
        {
            // A held jet button is restored as 1, whatever value it had before.
            Sim.m_steering[JetButtons[l_i]] = (p_h.Jets & 1 << l_i) != 0 ? 1 : 0;
        }

        Sim.m_jumpFuel = p_h.JumpFuel;
    }

    public void SetNetRampTime(int p_clock)
    {
        Sim.m_torsoTwist.m_time = Sim.m_torsoPitch.m_time = Sim.m_turnRate.m_time = Sim.m_throttle.m_time =
            Sim.m_speed.m_time = p_clock;
    }

    public void ResimulateStep()
    {
        if (!Sim.NetMoves)
        {
            return;
        }

        Sim.UpdateMech();
    }

    // The end-of-step damage payload: each section's armor, internal
    // structure, flags and slots, then the weapons, ammo bins and pools.
    public void WriteDamageState(NetProtocol.Writer p_w)
    {
        MechConfig l_cfg = Sim.m_config;
        for (int l_i = 0; l_i < 8; l_i++)
        {
            // Exactly 8 sections are written, each with its full slot array. ReadDamageState
            // expects 12 slots per section.
            var l_section = l_cfg.m_sections[l_i];
            p_w.U32((uint)l_section.m_armor[0]).U32((uint)l_section.m_armor[1]).U32((uint)l_section.m_internal)
                .U16(l_section.m_flags);
            for (int l_k = 0; l_k < l_section.m_slots.Length; l_k++)
            {
                p_w.U16(l_section.m_slots[l_k]);
            }
        }

        // The counts are single bytes, so lists longer than 255 would not round-trip.
        p_w.U8(l_cfg.m_weapons.Length);
        foreach (var l_weapon in l_cfg.m_weapons)
        {
            p_w.U8(l_weapon.m_status).U8(l_weapon.m_state).U32((uint)l_weapon.m_ammo);
        }

        p_w.U8(l_cfg.m_ammoBins.Length);
        foreach (var l_bin in l_cfg.m_ammoBins)
        {
            p_w.U16(l_bin.m_shots);
        }

        p_w.U8(l_cfg.X().m_pools.Length);
        foreach (var l_pool in l_cfg.X().m_pools)
        {
            p_w.U16(l_pool.m_shots);
        }
    }

    // Merges a peer's damage payload: the sections' armor, internal
    // structure, flags and slots, then the weapons' statuses - and, while
    // the mech's firing is not mirrored by events, its weapon states, ammo,
    // ammo bins and pools.
    public void ReadDamageState(NetProtocol.Reader p_r, int p_attacker)
    {
        // States 2 and 3 count as mid-volley.
        static bool midVolley(int p_state) => p_state == 2 || p_state == 3;
        MechConfig l_cfg = Sim.m_config;
        var l_armor = new int[8, 3];
        var l_status = new int[8];
        var l_sectFlags = new int[8, 12];
        for (int l_i = 0; l_i < 8; l_i++)
        {
            l_armor[l_i, 0] = (int)p_r.U32();
            l_armor[l_i, 1] = (int)p_r.U32();
            l_armor[l_i, 2] = (int)p_r.U32();
            // The flags are read as 16 bits and sign-extended through short, so the 0x8000 bit
            // comes back as a negative int.
            l_status[l_i] = (short)p_r.U16();
            // Exactly 12 slot words are read per section. WriteDamageState must write that many,
            // or the records after this one misalign.
            for (int l_k = 0; l_k < 12; l_k++)
            {
                l_sectFlags[l_i, l_k] = p_r.U16();
            }
        }

        int l_weapCount = p_r.U8();
        var l_entries = new (int Status, int State, int Ammo)[l_weapCount];
        for (int l_i = 0; l_i < l_weapCount; l_i++)
        {
            // Status and state go through sbyte so a sent state of -1 (0xFF) reads back as -1 for
            // the checks below.
            l_entries[l_i] = ((sbyte)p_r.U8(), (sbyte)p_r.U8(), (int)p_r.U32());
        }

        int l_binCount = p_r.U8();
        var l_bins = new int[l_binCount];
        for (int l_i = 0; l_i < l_binCount; l_i++)
        {
            l_bins[l_i] = p_r.U16();
        }

        int l_poolCount = p_r.U8();
        var l_pools = new int[l_poolCount];
        for (int l_i = 0; l_i < l_poolCount; l_i++)
        {
            l_pools[l_i] = p_r.U16();
        }

        // The whole payload is read before anything is applied. A short or failed read therefore
        // changes nothing, and the reader stays aligned with the record layout either way.
        if (!p_r.Ok || l_cfg == null)
        {
            return;
        }

        // a section the peer reports destroyed that this replica still has
        // is destroyed here too
        bool l_hadSensor = EditionMechDamage.HasSensorSlot(Sim);
        for (int l_i = 0; l_i < 8; l_i++)
        {
            // This test must run before the flags are overwritten below. Once the peer's flags are
            // copied in, the 0x2000 bit is already set and the change could no longer be seen, so
            // DestroySection would never run.
            if ((l_status[l_i] & 0x2000) != 0 && (l_cfg.m_sections[l_i].m_flags & 0x2000) == 0)
            {
                // Sections are passed to DestroySection one-based, matching the part ids used for
                // shading and shedding.
                Sim.DestroySection(p_attacker, l_i + 1);
            }
        }

        // The peer's bars are the truth of record. Flags and raw hp travel
        // together.
        int l_armorPerLevel = MechConfig.ArmorPerLevel(Sim.IsLocal);
        for (int l_i = 0; l_i < 8; l_i++)
        {
            var l_section = l_cfg.m_sections[l_i];
            l_section.m_armor[0] = l_armor[l_i, 0];
            l_section.m_armor[1] = l_armor[l_i, 1];
            l_section.m_internal = l_armor[l_i, 2];
            l_section.m_flags = l_status[l_i];
            // Only as many slots as both the record's 12 and this section's own array hold are
            // copied.
            for (int l_k = 0; l_k < 12 && l_k < l_section.m_slots.Length; l_k++)
            {
                l_section.m_slots[l_k] = l_sectFlags[l_i, l_k];
            }

            for (int l_side = 0; l_side < 2; l_side++)
            {
                // Side 0's shown count is the low nibble of the section flags and side 1's is the
                // next nibble. A zero count means that side is not shaded.
                int l_shown = l_side == 0 ? l_section.m_flags & 15 : (l_section.m_flags & 240) >> 4;
                if (l_shown == 0)
                {
                    continue;
                }

                // Each side's shade level is worked out in 16.16 fixed point. The armor is
                // converted to levels and added to the internal structure, the sum is tripled, and
                // the result is divided by the shown nibble shifted up 16. For example, a sum of 2
                // × 65536 with shown = 1 gives 6, so the level is 9. A sum of 5 × 65536 gives 15,
                // so the level is 0, and ShadeSection ignores a level of 0 or below.
                long l_thousand = ((long)l_section.m_armor[l_side] / l_armorPerLevel + l_section.m_internal) * 3 /
                                  ((long)l_shown << 16);
                // A level of 15 or more (a negative quotient) is also dropped by ShadeSection's
                // 1..15 gate, so only levels 1 to 15 darken anything.
                int l_level = 15 - (int)l_thousand;
                ShadeSection(PartTree, l_level, l_i + 1);
            }
        }

        if (l_hadSensor && !EditionMechDamage.HasSensorSlot(Sim))
        {
            Sim.X().m_sensorsDamaged = true;
        }

        bool l_mirrorFiring = NetMatchDriver.FiresByEvent(this);
        // The loop stops at the shorter of the sent count and the local weapon list. Extra entries
        // on either side are ignored.
        for (int l_i = 0; l_i < l_weapCount && l_i < l_cfg.m_weapons.Length; l_i++)
        {
            var l_weapon = l_cfg.m_weapons[l_i];
            l_weapon.m_status = l_entries[l_i].Status;
            if (!l_mirrorFiring)
            {
                // a weapon mid-volley on either side keeps its locally-played
                // ammo count
                if (!midVolley(l_weapon.m_state) && !midVolley(l_entries[l_i].State))
                {
                    l_weapon.m_ammo = l_entries[l_i].Ammo;
                }

                // A weapon the peer reports at state -1, or whose status is now 0, is forced to
                // state -1 here as well.
                if (l_entries[l_i].State == -1 || l_weapon.m_status == 0)
                {
                    l_weapon.m_state = -1;
                }
            }
        }

        // When firing is mirrored by events, ammo bins and pools are left to those events and are
        // not overwritten.
        if (l_mirrorFiring)
        {
            return;
        }

        for (int l_i = 0; l_i < l_binCount && l_i < l_cfg.m_ammoBins.Length; l_i++)
        {
            l_cfg.m_ammoBins[l_i].m_shots = l_bins[l_i];
        }

        for (int l_i = 0; l_i < l_poolCount && l_i < l_cfg.X().m_pools.Length; l_i++)
        {
            l_cfg.X().m_pools[l_i].m_shots = l_pools[l_i];
        }
    }

    public NetState CaptureNetState()
    {
        return new NetState
        {
            X = Sim.m_positionX,
            Y = Sim.m_positionY,
            Z = Sim.m_positionZ,
            VelX = Sim.m_velocityX,
            VelY = Sim.m_velocityY,
            VelZ = Sim.m_velocityZ,
            Heading = Sim.m_heading,
            Twist = Sim.m_torsoTwist.m_value,
            Pitch = Sim.m_torsoPitch.m_value,
            Speed = Sim.m_speed.m_value,
            Throttle = Sim.m_throttle.m_value,
            TurnRate = Sim.m_turnRate.m_value,
            PowerState = Sim.PowerState,
            OnGround = Sim.m_onGround,
            Kept = true
        };
    }

    // Overwrites the replica's mech state with a snapshot's. A large
    // horizontal jump outside a rewind snaps the render interpolation of
    // PlaceModel instead of blending across it; small fix-ups blend smoothly.
    public void ApplyNetState(in NetState p_state, bool p_rewind = false)
    {
        if (!Sim.NetMoves)
        {
            return;
        }

        // The snap test uses the horizontal X plus Z distance against SnapUnits. A rewind always
        // blends.
        bool l_snap = !p_rewind &&
                      Math.Abs(p_state.X - Sim.m_positionX) + Math.Abs(p_state.Z - Sim.m_positionZ) >
                      SimRenderLerp.SnapUnits;
        Sim.m_positionX = p_state.X;
        Sim.m_positionY = p_state.Y;
        Sim.m_positionZ = p_state.Z;
        Sim.m_velocityX = p_state.VelX;
        Sim.m_velocityY = p_state.VelY;
        Sim.m_velocityZ = p_state.VelZ;
        Sim.m_heading = p_state.Heading;
        Sim.m_torsoTwist.m_value = p_state.Twist;
        Sim.m_torsoPitch.m_value = p_state.Pitch;
        Sim.m_speed.m_value = p_state.Speed;
        Sim.m_throttle.m_value = p_state.Throttle;
        Sim.m_turnRate.m_value = p_state.TurnRate;
        Sim.m_onGround = p_state.OnGround;
        // a peer's power state is adopted on every delivery, but not from a
        // rewind
        if (!p_rewind)
        {
            // Power state from a rewind is ignored. A delivery at state 2 or above ends the wait
            // for host power-up.
            Sim.PowerState = p_state.PowerState;
            if (Sim.PowerState >= 2)
            {
                Sim.m_awaitHostPowerUp = false;
            }
        }

        // The heading trig must be refreshed before posing, since the pose reads the new heading.
        Sim.UpdateHeadingTrig();
        PlaceModel(l_snap);
    }

    // A mech's synced motion state, written as a fixed wire record.
    public struct NetState
    {
        public long X, Y, Z;
        public int VelX, VelY, VelZ;
        public int Heading, Twist, Pitch;
        public int Speed, Throttle, TurnRate;
        public int PowerState;
        public bool OnGround;
        /// <summary>
        /// Kept is neither compared in SameAs nor written to the wire.
        /// </summary>
        public bool Kept; // restored from a rollback snapshot (completeness marker)

        public bool SameAs(in NetState p_other)
        {
            return X == p_other.X && Y == p_other.Y && Z == p_other.Z && VelX == p_other.VelX &&
                   VelY == p_other.VelY && VelZ == p_other.VelZ && Heading == p_other.Heading &&
                   Twist == p_other.Twist && Pitch == p_other.Pitch && Speed == p_other.Speed &&
                   Throttle == p_other.Throttle && TurnRate == p_other.TurnRate && PowerState == p_other.PowerState &&
                   OnGround == p_other.OnGround;
        }

        public void Write(NetProtocol.Writer p_w)
        {
            // Each long position is cut to its low 32 bits on the wire, and Read sign-extends it
            // back. Only positions that fit in an int survive the round trip unchanged.
            p_w.U32((uint)X).U32((uint)Y).U32((uint)Z).U32((uint)VelX).U32((uint)VelY).U32((uint)VelZ)
                .U32((uint)Heading).U32((uint)Twist).U32((uint)Pitch).U32((uint)Speed).U32((uint)Throttle)
                .U32((uint)TurnRate).U8(PowerState).U8(OnGround ? 1 : 0);
        }

        public static NetState Read(NetProtocol.Reader p_r)
        {
            var l_state = new NetState
            {
                X = (int)p_r.U32(), Y = (int)p_r.U32(), Z = (int)p_r.U32(), VelX = (int)p_r.U32(), VelY = (int)p_r.U32(),
                VelZ = (int)p_r.U32(), Heading = (int)p_r.U32(), Twist = (int)p_r.U32(), Pitch = (int)p_r.U32(),
                Speed = (int)p_r.U32(), Throttle = (int)p_r.U32(), TurnRate = (int)p_r.U32()
            };
            // PowerState travels as one byte, so only 0..255 round-trip.
            l_state.PowerState = p_r.U8();
            l_state.OnGround = p_r.U8() != 0;
            return l_state;
        }
    }
}
