/*
 * Declares the interfaces through which cockpit, mech, effects, input and animation code reach
 * host-owned services, so callers see only these members and not the concrete classes behind them.
 * PilotCommand is the one vocabulary the instrument panel uses to request gameplay actions; each
 * request goes through ICockpitHost.IssuePilotCommand with one integer argument. The cockpit reads
 * ICockpitMech, ICockpitWorld and ICockpitView, draws onto ICockpitSurface, and takes shapes,
 * fonts, palette, clocks and sound from ICockpitHost. The other host interfaces split mech posing,
 * colour cycling, eyepoint, effects, input and animation into separate narrow seams.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using static Demech2.Fixed;

namespace Demech2
{
    /// <summary>Gameplay actions sent by the instrument panel to the active host.</summary>
    public enum PilotCommand : byte
    {
        /// <summary>
        /// None has value zero, so a default-initialised PilotCommand means no command; the
        /// explicit members run from 1 to 13, well inside the byte range.
        /// </summary>
        None,
        PowerUp,
        PowerDown,
        Jettison,
        ToggleMasc,
        PunchInAutoHeading,
        OverrideShutdown,
        FeetToTorso,
        Eject,
        ResetTargeting,
        SetWeaponGroup,
        ToggleAms,
        AutoEject,
        StarOrder,
        // The names the pilot's side gives the same commands.
        PowerOn = PowerUp,
        PowerOff = PowerDown,
        Masc = ToggleMasc,
        PunchIn = PunchInAutoHeading,
        ShutdownOverride = OverrideShutdown,
        KeepTarget = ResetTargeting,
        // Dropping the target is the one targeting command there is.
        DropCheck = ResetTargeting,
        SelectWeaponGroup = SetWeaponGroup,
        /// <summary>
        /// SetAutoEject and PorAutoEject both equal AutoEject, so the enum value carries no on or
        /// off state; ICockpitHost offers both the integer argument of IssuePilotCommand and a
        /// separate SetAutoEject(bool).
        /// </summary>
        SetAutoEject = AutoEject,
        PorAutoEject = AutoEject,
        OrderSquad = StarOrder
    }

    /// <summary>Sim inputs sampled by the cockpit.</summary>
    public interface ICockpitMech
    {
        /// <summary>
        /// Every member is get-only except Flags, which also has a setter, so cockpit code can
        /// write the mech's flags but can only read everything else.
        /// </summary>
        int PowerState { get; }
        int PlayerFlags { get; }
        int Flags { get; set; }
        int Heat { get; }
        int DeltaHeat { get; }
        int Autopilot { get; }
        int SelectedWeapon { get; }
        int JumpFuel { get; }
        MechConfig Config { get; }
        int SpeedValue { get; }
        int VelocityLength { get; }
        Vector3Int Velocity { get; }
        int Height { get; }
        int GroundHeight { get; }
        Vector3Int Position { get; }
        int ObjectY { get; }
        int TorsoTwist { get; }
        int TorsoPitch { get; }
        int HeadingFixed { get; }
        PlayerTargetInfo Target { get; }
        PlayerTargetInfo Route { get; }
        int AimRange { get; }
        int Throttle { get; }
    }

    /// <summary>One logical instrument plane in authored pixel coordinates.</summary>
    public interface ICockpitSurface
    {
        int Width { get; }
        int Height { get; }
        Pane Display { get; }
        Vector2 SpreadOf(Pane p_pane);
        bool Glitching { get; set; }
        void Shape(Pane p_pane, HudShape p_shape, int p_frame, int p_x, int p_y, int p_remap6 = -1);
        void Line(Pane p_pane, int p_x0, int p_y0, int p_x1, int p_y1, int p_color);
        void Wipe(Pane p_pane, int p_color);
        void Line(Pane p_pane, Vector2 p_from, Vector2 p_to, int p_color);
        void Polygon(Pane p_pane, Vector2[] p_points, int p_count, int p_color);
        void Ellipse(Pane p_pane, int p_x, int p_y, int p_width, int p_height, int p_color);
        /// <summary>
        /// Colours are integer values in every drawing call except FillEllipse, which takes a
        /// Color32 directly.
        /// </summary>
        void FillEllipse(Pane p_pane, int p_x, int p_y, int p_width, int p_height, Color32 p_color);
        /// <summary>
        /// Character returns an int while String returns nothing; the font and the colour array are
        /// passed on each call rather than held by the surface.
        /// </summary>
        int Character(Pane p_pane, int p_x, int p_y, VfxFont p_font, char p_char, int[] p_colors);
        void String(Pane p_pane, int p_x, int p_y, VfxFont p_font, string p_text, int[] p_colors);
        void Texture(Pane p_pane, Texture p_texture);
    }

    /// <summary>The instrument panel's handle on the live cockpit eye and Unity world.</summary>
    public interface ICockpitView
    {
        Vector3 EyeUnits { get; }
        float EyeHeading { get; }
        float EyeRoll { get; }
        float VerticalFov { get; }
        Camera EyeCamera { get; }
        Vector3 EyeObjectUnits { get; }

        /// <summary>
        /// AimRay and ProjectToPage return a bool alongside out parameters; C# requires every
        /// implementation to assign each out parameter, so the outputs hold a defined value even
        /// when the result is false.
        /// </summary>
        bool AimRay(out Vector3 p_origin, out Vector3 p_direction);
        bool ProjectToPage(Vector3 p_units, out Vector2 p_page, out float p_depth);
        Vector3 UnitsOf(Transform p_transform);
        /// <summary>
        /// Both pane renderers return the Texture they produce, which ICockpitSurface.Texture can
        /// draw into a pane; RenderMapViewToScreen returns nothing and takes a background colour
        /// instead.
        /// </summary>
        Texture RenderViewToPane(int p_slot, float p_fovX, Vector3 p_position,
                                 float p_heading, float p_pitch, float p_roll,
                                 Pane p_target, bool p_hideMech);
        Texture RenderMapViewToPane(int p_slot, Vector3 p_center, float p_width,
                                    float p_far, Pane p_target, Pane p_texture);
        void RenderMapViewToScreen(int p_slot, Vector3 p_center, float p_width,
                                   float p_far, Pane p_target, Color p_background);
    }

    /// <summary>Game/world facts cockpits need without owning `World` or `SimMain`.</summary>
    public interface ICockpitWorld
    {
        /// <summary>
        /// Players and navs are exposed as read-only lists, so cockpit code can index and enumerate
        /// them but cannot add or remove entries through this interface.
        /// </summary>
        IReadOnlyList<Player> CockpitPlayers { get; }
        IReadOnlyList<NavPoint> CockpitNavs { get; }
        int LocalStar { get; }
        int GroundColor { get; }
        int PlayerSide(int p_index);
        /// <summary>Current star's objective rows, in row order.</summary>
        List<CockpitObjective> Objectives(int p_star);
        /// <summary>Active mission time limit in seconds, 0 when unused.</summary>
        int MissionTimeLimit(int p_star);
        string AnonymousInstallationName { get; }
    }

    /// <summary>Frame and presentation-store services that remain shell-owned.</summary>
    public interface ICockpitHost
    {
        HudShape ShapeOf(int p_id);
        HudShape Shape11(int p_id11);
        VfxFont FontOf(int p_id);
        Color32 PaletteColor(int p_index);
        int RenderClock { get; }
        int FrameTicks { get; }          // animation step and one-shot decay basis
        /// <summary>
        /// p_loadHudFile is passed by reference, so the host can read the caller's flag and
        /// overwrite it during the call.
        /// </summary>
        void RunCockpitStream(Cockpit p_cockpit, string p_chassis, ref bool p_loadHudFile);
        void EngineNoteStop();
        void EngineNoteStart();
        void EngineNoteUpdate(uint p_throttle, int p_powerState);
        void EngineNoteMute();
        /// <summary>
        /// Every command travels with exactly one integer argument, and its meaning depends on the
        /// command.
        /// </summary>
        void IssuePilotCommand(PilotCommand p_command, int p_arg);
        void SetAutoEject(bool p_on);
        bool MechRenderPosition(int p_index, out Vector3Int p_at);      // live mech pose by player index
        bool MechRenderObjectPosition(int p_index, out Vector3 p_at);
        bool ThingShapeBounds(int p_index, out Vector3 p_center, out float p_radius);
        bool ArcsOnMech(int p_player);
        bool FrontViewForRear { get; }
        bool FrameOutlineParts { get; }
        void DrawEnhancedTarget(ICockpitSurface p_hud, Pane p_target, int p_kind, int p_index, Vector3 p_units, float p_heading, float p_scale, Camera p_camera);
        int SoccerGoals(bool p_teamA);
        int SoccerTicksLeft { get; }
        void ShowFlashPlane();
        int RealTicks { get; }
        /// <summary>
        /// All brightness calls are keyed by the same integer p_arg, with separate preview, set and
        /// restore entries next to the getter.
        /// </summary>
        int GetBrightness(int p_arg);
        void PreviewBrightness(int p_arg, int p_value);
        void SetBrightness(int p_arg, int p_value);
        void RestoreBrightness(int p_arg);
        bool SwapHostileAtmosphere(bool p_value);
        void FleeToWindows();
        void RunStarCommand(int p_command, int p_slot);
        void ApplyEnhancedVision(bool p_on);
        void ResetEnhancedVision();
        /// <summary>
        /// The Dorcs calls form one group: show, hide and restore a view; fade between two float
        /// levels over a tick count; and load, draw and release a GIF by name.
        /// </summary>
        void DorcsShowView(Pane p_rect, Pane p_display);
        void DorcsHideView();
        void DorcsRestoreView();
        void DorcsStartFade(float p_from, float p_to, int p_ticks);
        bool DorcsLoadGif(string p_name);
        void DorcsDrawGif(ICockpitSurface p_hud, Pane p_display);
        void DorcsReleaseGif();
    }
    public interface IMechHost
    {
        void PoseMech(bool p_snap);
        void PoseTorso();
        void AimPitchObject();
        void PoseDoor();
        bool TakeLiveTorso();
        MotionPlayer Motion { get; }
        Shape PartOf(Transform p_obj);
        Shape RootShape { get; }
        Transform FindObjByPart(int p_partId);
        /// <summary>
        /// Part damage and removal are addressed by integer part id, and FindObjByPart maps that
        /// same id back to a Transform.
        /// </summary>
        void RaisePartDamageLevel(int p_level, int p_partId);
        void BlowOffPart(int p_partId);
        void BlowOffMech();
        void HideSectionlessParts();
        bool HasRememberedStart { get; }
        void RestoreMechSegments();
        void GetRememberedStart(Mech p_spawn, out long p_x, out long p_y, out long p_z, out int p_heading);
    }
    public interface IColorCycleHost
    {
        Transform FindObject(int p_id);
        /// <summary>
        /// PrepareFaces receives a caller-owned List&lt;int&gt; that it can fill and returns an
        /// int; SetFaceColor then addresses faces and entries by integer index.
        /// </summary>
        int PrepareFaces(int p_shapeId, Transform p_obj, List<int> p_colors);
        void SetFaceColor(int p_face, int p_entry);
    }
    public interface IEyepointHost
    {
        void SetVerticalFov(float p_degrees);
        void TargetView(int p_mode);
        void PoseCockpitEye(float p_pan, float p_tilt);
        void ReadEye(out Vector3 p_units, out float p_heading, out float p_pitch, out float p_roll);
        void GetPlayerEyeView(Mech p_mech, out Vector3 p_units, out float p_heading);
        void ViewUpdated(int p_mode);
        /// <summary>
        /// RenderTicks also appears on IFxHost with the same float type, so one class that
        /// implements both interfaces can satisfy both with a single public property.
        /// </summary>
        float RenderTicks { get; }
        float FrameDelta { get; }
        float FrameSeconds { get; }
    }
    public interface IFxHost
    {
        void SetAnimFrame(int p_animation, int p_frame);
        void SetAnimMode(int p_animation, int p_mode);
        void ResetShotLooks();
        int GrowShot(int p_type, int p_visualType);
        float ShotLaunchRadius(Shot p_shot);
        /// <summary>
        /// ImpactFxFor returns an untyped object, and LightEffect accepts that same value as
        /// p_impactFx, so the effect handle passes through without the caller knowing its type.
        /// </summary>
        object ImpactFxFor(int p_weapon);
        void SpawnTracer(Vector3 p_at, Vector3 p_velocity);
        void UpdateTracers();
        void ResetEffectLooks();
        int EffectVisualType(int p_type);
        void ClaimEffectLook(int p_slot, int p_type);
        float RenderTicks { get; }
        Vector3 Eyepoint { get; }
        bool LowDetail { get; }
        void PlaceAtFiringObj(Transform p_firingObj, ISceneObject p_obj);
        void BoostEffect(ISceneObject p_obj, int p_type);
        void LightEffect(object p_impactFx, int p_type, ISceneObject p_obj, FixVec p_at, FixVec p_camera, bool p_followed, int p_duration, float p_kelvin, Shape p_hit);
        bool EffectCameraEnabled { get; }
        bool TakeEffectCamera(int p_slot, FixVec p_camera, Vector3 p_d);
        void ReleaseEffectCamera();
        void ShowAnimatedFaces();
        ISceneObject ChunkObject(Shape p_shape);
    }
    public interface IInputHost
    {
        /// <summary>
        /// FreeTorsoPan is set-only, so callers can switch it but cannot read it back through this
        /// interface.
        /// </summary>
        bool FreeTorsoPan { set; }
        int LocalSteering(string p_name);
        void SetLocalSteering(string p_name, int p_value);
        bool Movie { get; }
        bool MovieBlocksKey(int p_action);
        bool MissionEnded { get; }
        void QuitMission();
        bool RegenerateOffered { get; }
        void RequestRespawn();
        bool TimerStopped { get; }
        bool ConsoleBlocking { get; }
        bool TimeCompressionKey { get; }
        bool TimeCompression { get; set; }
        void SquadRollCall(int p_which);
        void DropTargets();
        void LoadBindings();
        bool Pressed(InputMap.InputSource p_input);
        int AxisValue(InputMap.InputSource p_input);
        void CenterAxis(InputMap.InputSource p_input);
        void MoveAxis(InputMap.InputSource p_input, int p_value);
        void CenterMouseX();
        bool MouseTurn(InputMap.InputSource p_input, int p_range, int p_sign, out long p_turn);
        bool KeysPerFrame { get; }
        bool DeadInMatch { get; }
        bool KeyTaken(InputMap.InputSource p_input);
        bool BeginMenuKeys();
        int MenuKeyPressed(bool p_navigates);
    }
    public interface IAnimHost
    {
        int MapSoundId(int p_dosId);
        /// <summary>
        /// Object motion comes in int overloads and in long fixed-point overloads, each with Set
        /// and Move or Rotate variants.
        /// </summary>
        void MoveObj(Transform p_obj, int p_x, int p_y, int p_z);
        void RotateObj(Transform p_obj, int p_angleX, int p_angleY, int p_angleZ);
        void SetObjPositionFixed(Transform p_obj, long p_x, long p_y, long p_z);
        void MoveObjFixed(Transform p_obj, long p_x, long p_y, long p_z);
        void SetObjRotationFixed(Transform p_obj, long p_x, long p_y, long p_z);
        void RotateObjFixed(Transform p_obj, long p_x, long p_y, long p_z);
        FixVec GetObjPosition(Transform p_obj);
        int GetObjWorldYaw(Transform p_obj);
        FixVec GetObjWorldPoint(Transform p_obj, FixVec p_local);
        void SnapObj(Transform p_obj);
        Reel GetReel(int p_number);
        int AnimBase { get; }
        int MaxAnimNumber { get; set; }
        float EyeDistance(Transform p_obj);
        int GetDistanceVolume(int p_distance);
    }
}
