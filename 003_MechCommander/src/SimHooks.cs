/*
 * Connects the simulation library's host interfaces to this game's subsystems. Install fills each
 * Host slot and EditionHost.Variant with one adapter object, and the simulation then calls through
 * those slots. Each adapter is a thin forwarder to a static game class such as CombatSession,
 * SceneModel, EffectVisuals, NetMatchDriver, MenuKeys or ControlPoller. WorldHooks decides which
 * career counters a hit or kill bumps by reading shared static state on SimMain: the local player
 * id and the last hit's shooter. Net calls turn a simulation Mech into its pilot with MechPilot.Of
 * before passing it on. The adapters hold no state of their own; the only object one creates is
 * the local steering record, made on first write.
 */
using Demech2;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Points the simulation library's host interfaces at the code in this game
/// that stands for each of them. Installed once at startup.
/// </summary>
static class SimHooks
{
    /// <summary>
    /// Unity calls this at subsystem registration, before the first scene loads, so every Host slot
    /// is filled before simulation code can reach through it.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void Install()
    {
        Host.World   = new WorldHooks();
        Host.Fx      = new FxHooks();
        Host.Sound   = new SoundHooks();
        Host.Net     = new NetHooks();

        // The shared rules, picked once: an edition's difference lives in
        // these rule objects.
        EditionHost.Variant = new VariantHooks();
        Host.Weapons = new EditionWeaponRules();
        Host.Mechs   = new EditionMechRules();
        Host.Ai      = new EditionAiRules();
        Host.Effects    = new EditionEffectRules();
        Host.Objectives = new EditionObjectiveRules();
        Host.Input      = new InputHooks();
        Host.Cockpit    = new CockpitHooks();
        Host.Audio      = new AudioHooks();
    }
}

/// <summary>How the World side -- thing objects, movers, tunnels -- is reached.</summary>
sealed class WorldHooks : IWorldHost
{
    // The current match's scene model.
    static SceneModel World { get { return CombatSession.World; } }

    // -- Career counters ------------------------------------------------------

    public void CountShotFired(bool p_local, bool p_star)
    {
        // The two flags are independent, so one shot can bump both ShotsFired and TeamShotsFired,
        // or neither.
        if (p_local) CombatSession.Career.ShotsFired++;
        if (p_star) CombatSession.Career.TeamShotsFired++;
    }

    /// <summary>
    /// The shooter is read from SimMain.g_lastHitShooter rather than passed in, so that static must
    /// already name this hit's shooter when the simulation calls here.
    /// </summary>
    public void CountHit(int p_victim)
    {
        CareerRecord f_c = CombatSession.Career;
        // The victim's side picks the counter: 0 goes to the friendly counter, 1 to the plain one
        // and 2 to the neutral one. Any other side bumps none of them, here or in the team block
        // below.
        int f_side = SimMain.PlayerSide(p_victim);
        // Personal hit counters move only when the local player fired the hit.
        if (SimMain.g_lastHitShooter == SimMain.g_localPlayerId)
        {
            if (f_side == 0) f_c.FriendlyHits++;
            else if (f_side == 1) f_c.Hits++;
            else if (f_side == 2) f_c.NeutralHits++;
        }

        // The team block also matches when the shooter is the local player, so one local hit on
        // side 1 bumps both Hits and TeamHits. If either player lookup returns null, the team
        // counters are skipped.
        Player me = SimMain.PlayerOf(SimMain.g_localPlayerId);
        Player shooter = SimMain.PlayerOf(SimMain.g_lastHitShooter);
        if (me != null && shooter != null && me.m_team == shooter.m_team)
        {
            if (f_side == 0) f_c.TeamFriendlyHits++;
            else if (f_side == 1) f_c.TeamHits++;
            else if (f_side == 2) f_c.TeamNeutralHits++;
        }
        // HitsTaken counts hits on the local player only.
        if (p_victim == SimMain.g_localPlayerId) ++f_c.HitsTaken;

        // TeamHitsTaken counts hits on any member of the local player's team, the local player
        // included, so a hit on the local player bumps both counters.
        Player victim = SimMain.PlayerOf(p_victim);
        if (me != null && victim != null && me.m_team == victim.m_team)
            ++f_c.TeamHitsTaken;
    }

    public void CountKill(int p_killer, int p_victim)
    {
        // Kills is indexed [killer, victim]. An id outside the array's bounds throws
        // IndexOutOfRangeException before anything is counted.
        ++CombatSession.Career.Kills[p_killer, p_victim];
    }

    /// <summary>
    /// The side arrives as a parameter here rather than being looked up. Otherwise the split is the
    /// same as CountHit's: personal counters for the local shooter, team counters for any shooter
    /// on the local team.
    /// </summary>
    public void CountThingKill(int p_shooter, int p_side)
    {
        // Side 0 counts as friendly, 2 as neutral and 1 as the plain counter. Any other side
        // counts nothing.
        CareerRecord f_c = CombatSession.Career;
        if (p_shooter == SimMain.g_localPlayerId)
        {
            if (p_side == 0) f_c.DirectFriendlyThingKills++;
            else if (p_side == 2) f_c.DirectNeutralThingKills++;
            else if (p_side == 1) f_c.DirectThingKills++;
        }
        Player me = SimMain.PlayerOf(SimMain.g_localPlayerId);
        Player shooter = SimMain.PlayerOf(p_shooter);
        if (me != null && shooter != null && me.m_team == shooter.m_team)
        {
            if (p_side == 0) f_c.TeamFriendlyThingKills++;
            else if (p_side == 2) f_c.TeamNeutralThingKills++;
            else if (p_side == 1) f_c.TeamThingKills++;
        }
    }

    public void SetOutcome(int p_outcome) { CombatSession.Career.Outcome = p_outcome; }

    // Passed as bool/int so Demech2 need not know the record's shape.
    public void CountKillBySide(bool p_direct, bool p_mech, int p_side)
    {
        // The two flags choose one of four counter families. For example, (false, true, 1) bumps
        // MechKills and (true, false, 2) bumps DirectNeutralVehicleKills. A side outside 0 to 2
        // counts nothing.
        CareerRecord f_c = CombatSession.Career;
        if (p_direct)
        {
            if (p_mech)
            {
                if (p_side == 0) f_c.DirectFriendlyMechKills++;
                else if (p_side == 1) f_c.DirectMechKills++;
                else if (p_side == 2) f_c.DirectNeutralMechKills++;
            }
            else
            {
                if (p_side == 0) f_c.DirectFriendlyVehicleKills++;
                else if (p_side == 1) f_c.DirectVehicleKills++;
                else if (p_side == 2) f_c.DirectNeutralVehicleKills++;
            }
        }
        else if (p_mech)
        {
            if (p_side == 0) f_c.FriendlyMechKills++;
            else if (p_side == 1) f_c.MechKills++;
            else if (p_side == 2) f_c.NeutralMechKills++;
        }
        else
        {
            if (p_side == 0) f_c.FriendlyVehicleKills++;
            else if (p_side == 1) f_c.VehicleKills++;
            else if (p_side == 2) f_c.NeutralVehicleKills++;
        }
    }
    /// <summary>
    /// Each call bumps exactly one of the two counters.
    /// </summary>
    public void CountWingmanLost(bool p_ejected)
    {
        if (p_ejected) CombatSession.Career.WingmenEjected++;
        else CombatSession.Career.WingmenLost++;
    }
    /// <summary>
    /// This returns the record's own array, not a copy, so the simulation's writes through it land
    /// in the career record directly.
    /// </summary>
    public int[,] CareerKills { get { return CombatSession.Career.Kills; } }
    public int CareerWinner { set { CombatSession.Career.Winner = value; } }

    /// <summary>
    /// Both accessors pass straight through, so the simulation and CombatSession share one kill
    /// count.
    /// </summary>
    public int KillCount { get { return CombatSession.KillCount; } set { CombatSession.KillCount = value; } }

    // -- Mechs and match settings ---------------------------------------------

    public void AddSalvageMech(Player p_player, MechConfig p_config)
    {
        MercsSalvageCapture.Add(p_player, p_config);
    }

    /// <summary>
    /// The player, local flag, side and temperature pass to MekFile.Load unchanged, and its config
    /// is returned as is.
    /// </summary>
    public MechConfig LoadMechConfig(Player p_player, bool p_local, int p_side, int p_temperature)
    {
        return MekFile.Load(p_player, p_local, p_side, p_temperature);
    }

    /// <summary>
    /// These properties are read afresh on each access, so they follow whatever match CombatSession
    /// holds at the time.
    /// </summary>
    public bool PowerLocked { get { return SoccerMatch.PowerLocked; } }
    public int Temperature { get { return World.Settings.Temperature; } }
    public int JumpJetDrag { get { return World.Settings.JumpJetDrag; } }
    public int SlideSlope { get { return World.Settings.SlideSlope; } }
    public bool HostileAtmosphere { get { return World.Settings.HostileAtmosphere; } }

    // -- The thing world ------------------------------------------------------

    public Vector3Int ThingPosition(int p_index) { return World.ThingPosition(p_index); }
    /// <summary>
    /// Every thing accessor takes the simulation's thing index and asks the current scene model,
    /// with no caching here.
    /// </summary>
    public Transform ThingObject(int p_index) { return World.ThingObject(p_index); }
    public Shape ThingShape(int p_index) { return World.ThingShape(p_index); }
    public bool ThingStanding(int p_index, out Vector3Int p_at) { return World.ThingStanding(p_index, out p_at); }

    public void DestroyThingObject(int p_index) { World.DestroyThingObject(p_index); }

    public bool IsTunnelDoor(int p_index) { return World.IsTunnelDoor(p_index); }

    // -- What a mission does with the result ------------------------------------

    // A mission may be resolved only while its timer runs, no speech is queued
    // and it has not been resolved yet.
    public bool MissionResolvable
    {
        // All three conditions are read live on each access, so the answer can change between
        // calls within one step.
        get { return !MissionEnd.TimerStopped && MissionSpeech.QueueEmpty && !MissionEnd.Resolved; }
    }
    public void ResolveMission() { MissionEnd.Resolve(); }

    public bool InertDiagEnabled { get { return SceneModel.InertDiagEnabled; } }

    public void DebugDumpMechs(string p_when) { World.DebugDumpMechs(p_when); }

    // -- Squad voices -----------------------------------------------------------

    public void SetSquadVoice(int p_slot, int p_group) { SquadRadio.SetSquadVoice(p_slot, p_group); }

    public bool SquadEventSpeech(int p_event, int p_slot)
    {
        // In editions that are not Titanium nothing is spoken, and the false return reports that
        // the event was not handled.
        if (!EditionHost.Variant.IsTitanium) return false;
        SquadRadio.SquadEventSpeech(p_event, p_slot);
        return true;
    }

    public bool SoccerActive { get { return SoccerMatch.Active; } }

    /// <summary>
    /// Collision with the ball is left to SoccerMatch, which fills the hit point and the back
    /// vector through the out parameters.
    /// </summary>
    public bool ShotHitsBall(Shot p_shot, FixVec p_from, FixVec p_to,
        out FixVec p_at, out FixVec p_back)
    {
        return SoccerMatch.ShotHitsBall(p_shot, p_from, p_to, out p_at, out p_back);
    }

    public void SplashBall(FixVec p_at, long p_radius, int p_rate) { SoccerMatch.SplashBall(p_at, p_radius, p_rate); }

    public bool HiddenShutDown(Player p_player) { return MechPilot.HiddenShutDown(p_player); }
}

/// <summary>How the effects side -- animated textures, shots, tracers, lights,
/// effect cameras and debris -- is reached.</summary>
sealed class FxHooks : IFxHost
{
    /// <summary>
    /// The fractional published position from SimClock, so effects can be placed between whole
    /// simulation steps.
    /// </summary>
    public float RenderTicks { get { return SimClock.RenderTicks; } }

    public void SetAnimFrame(int p_animation, int p_frame)
    {
        AnimatedTextures.SetAnimFrame(p_animation, p_frame);
    }

    public void SetAnimMode(int p_animation, int p_mode)
    {
        AnimatedTextures.SetAnimMode(p_animation, p_mode);
    }

    // Shot looks, growth and launch radius, as ShotVisuals ports them.
    public void ResetShotLooks() { ShotVisuals.Reset(); }

    /// <summary>
    /// ShotVisuals answers both shot calls; the simulation gets back a visual slot number and a
    /// launch radius.
    /// </summary>
    public int GrowShot(int p_type, int p_visualType) { return ShotVisuals.Grow(p_type, p_visualType); }

    public float ShotLaunchRadius(Shot p_shot) { return ShotVisuals.LaunchRadius(p_shot); }

    /// <summary>
    /// The impact effect comes back typed as object, so the simulation only holds it and hands it
    /// to LightEffect later.
    /// </summary>
    public object ImpactFxFor(int p_weapon) { return ImpactFxs.For(p_weapon); }

    public void SpawnTracer(Vector3 p_at, Vector3 p_velocity)
    {
        BulletTracers.Spawn(p_at, p_velocity);
    }

    public void UpdateTracers() { BulletTracers.UpdateAll(); }

    // The effect looks, as EffectVisuals ports them.
    public void ResetEffectLooks() { EffectVisuals.Reset(); }

    public int EffectVisualType(int p_type) { return EffectVisuals.VisualType(p_type); }

    /// <summary>
    /// A slot claims the look of an effect type; the slot and type pairing is kept by
    /// EffectVisuals.
    /// </summary>
    public void ClaimEffectLook(int p_slot, int p_type) { EffectVisuals.Claim(p_slot, p_type); }

    public Vector3 Eyepoint { get { return EffectVisuals.Eyepoint; } }

    // Low detail applies at every level but 1, and never while the match must
    // stay deterministic.
    public bool LowDetail { get { return EffectVisuals.DetailLevel != 1 && !Lockstep.Deterministic; } }

    public void PlaceAtFiringObj(Transform p_firingObj, ISceneObject p_obj)
    {
        EffectVisuals.PlaceAtFiringObj(p_firingObj, p_obj);
    }

    public void BoostEffect(ISceneObject p_obj, int p_type) { EffectVisuals.Boost(p_obj, p_type); }

    public void LightEffect(object p_impactFx, int p_type, ISceneObject p_obj,
        FixVec p_at, FixVec p_camera, bool p_followed, int p_duration, float p_kelvin, Shape p_hit)
    {
        EffectVisuals.Light(p_impactFx, p_type, p_obj, p_at, p_camera, p_followed, p_duration, p_kelvin, p_hit);
    }

    public bool EffectCameraEnabled { get { return EffectVisuals.CameraEnabled; } }

    /// <summary>
    /// Whether the effect camera was taken for this slot comes back from EffectVisuals unchanged.
    /// </summary>
    public bool TakeEffectCamera(int p_slot, FixVec p_camera, Vector3 p_d)
    {
        return EffectVisuals.TakeCamera(p_slot, p_camera, p_d);
    }

    public void ReleaseEffectCamera() { EffectVisuals.ReleaseCamera(); }

    public void ShowAnimatedFaces() { EffectVisuals.ShowAnimatedFaces(); }

    // One rubble chunk: the scene's own piece object for the chunk's mesh, or
    // else the same geometry wrapped for the simulation.
    public ISceneObject ChunkObject(Shape p_shape)
    {
        // The cast means the shape must be a CollisionShape; any other Shape throws
        // InvalidCastException.
        CollisionShape f_shape = (CollisionShape)p_shape;
        // When the scene has no piece object for this mesh, a fresh wrapper is built on every call
        // from the mesh, model center and radius.
        return Debris.FindPieceObject(f_shape.Mesh)
            ?? new SimShapeObject(f_shape.Mesh, f_shape.ModelCenter, f_shape.Radius);
    }
}

/// <summary>How the sound side is reached: SoundIds for names, PrjCache for resource ids.</summary>
sealed class SoundHooks : ISoundHost
{
    /// <summary>
    /// SoundIds resolves a name to a sound id, while the resource lookup searches the packaged
    /// archive's project for a WAV effect of that name.
    /// </summary>
    public int FindSoundByName(string p_name) { return SoundIds.OfName(p_name); }

    public int FindSoundResource(string p_name)
    {
        return PrjCache.FindResourceIdByName(MWImporter.MWArchive.Instance.Prj, MWImporter.MWPackagedResourceType.MW2_T_WavFX, p_name);
    }
}

/// <summary>
/// The networking side: whether net rules apply, whether a match runs, and
/// where damage and fire are decided and reported.
/// </summary>
sealed class NetHooks : INetRules
{
    public bool NetRules { get { return CombatSession.NetRules; } }
    public bool Active { get { return NetMatch.Active; } }
    public bool FollowsHost { get { return NetMatchDriver.FollowsHost; } }

    public bool DamagesHere { get { return NetMatchDriver.DamagesHere; } }

    public bool SpawnProtected(Mech p_mech)
    {
        // Every net call that takes a Mech converts it to its pilot first, because NetMatchDriver
        // works with pilots.
        return NetMatchDriver.SpawnProtected(MechPilot.Of(p_mech));
    }

    /// <summary>
    /// The result of BeginDamage comes back from NetMatchDriver untouched.
    /// </summary>
    public bool BeginDamage() { return NetMatchDriver.BeginDamage(); }

    public void MechDamaged(Mech p_victim, int p_attacker, int p_damage, int p_section)
    {
        NetMatchDriver.MechDamaged(MechPilot.Of(p_victim), p_attacker, p_damage, p_section);
    }

    public void EndDamage() { NetMatchDriver.EndDamage(); }

    public bool FiresByEvent(Mech p_mech) { return NetMatchDriver.FiresByEvent(MechPilot.Of(p_mech)); }

    /// <summary>
    /// The age defaults to 0 when the caller leaves it out.
    /// </summary>
    public void Fired(Mech p_mech, int p_slot, int p_target, int p_targetKind, int p_age = 0) { NetMatchDriver.Fired(MechPilot.Of(p_mech), p_slot, p_target, p_targetKind, p_age); }

    /// <summary>
    /// RewindMechs and RestoreMechs both pass through to NetMatchDriver, which holds whatever state
    /// the rewind needs.
    /// </summary>
    public bool RewindMechs(int p_ticksAgo, int p_shooter) { return NetMatchDriver.RewindMechs(p_ticksAgo, p_shooter); }
    public void RestoreMechs() { NetMatchDriver.RestoreMechs(); }

    public void Heated(Mech p_victim, int p_heat) { NetMatchDriver.Heated(MechPilot.Of(p_victim), p_heat); }

    public void ThingDamaged(int p_owner, int p_thing, int p_kind, int p_damage, FixVec p_at)
    {
        NetMatchDriver.ThingDamaged(p_owner, p_thing, p_kind, p_damage, p_at);
    }

    // Free-for-all whenever the lobby's match is not in team mode.
    public bool FreeForAll { get { return NetMatch.Lobby != null && !NetMatch.Lobby.MatchTeamMode; } }

    public void SendSuccessMsg() { NetMatchDriver.SendSuccessMsg(); }

    public int PlayerOfNetTarget(int p_netId) { return NetMatchDriver.PlayerOfNetTarget(p_netId); }

    public void LockJam(Mech p_victim, int p_ticks) { NetMatchDriver.LockJam(MechPilot.Of(p_victim), p_ticks); }
}

/// <summary>The edition's rules, behind the one seam every edition-specific
/// branch asks.</summary>
sealed class VariantHooks : IVariant
{
    /// <summary>
    /// The Titanium check goes through GameEditions, whereas the battle pack check compares against
    /// one edition value directly.
    /// </summary>
    public bool IsTitanium { get { return GameEditions.IsTitanium(GameFiles.Edition); } }

    public bool IsBattlePack { get { return GameFiles.Edition == GameEdition.BattlePack2025; } }

    /// <summary>
    /// Mercenaries is judged by the running game rather than by the edition on disk.
    /// </summary>
    public bool IsMercenaries { get { return MechWarriorGames.Current == MechWarriorGame.MW3Mercenaries; } }

    public bool IsGhostBearsLegacy { get { return MechWarriorGames.IsGhostBearsLegacy; } }

    // The Titanium cockpit is shared by the Titanium editions, the battle pack
    // and Mercenaries.
    public bool CockpitTitanium { get { return IsTitanium || IsBattlePack || IsMercenaries; } }

    public bool MoonBunnyEdition { get { return GameplayOptions.MoonBunnyEdition; } }

    public bool MoonBunnyActive { get { return GameplayOptions.MoonBunnyActive; } }

    public bool AutoWeaponGroups { get { return GameplayOptions.AutoWeaponGroups; } }

    public int LocalWeaponType(int p_type)
    {
        // The internal weapon type is mapped for both the running game and the edition, so the
        // same type can map differently in each.
        return WeaponCatalog.FromInternal(MechWarriorGames.Current, GameFiles.Edition, p_type);
    }

    /// <summary>
    /// A fixed value, the same for every edition.
    /// </summary>
    public int ClanWeaponCount { get { return 35; } }

    public bool IsInnerSphere(string p_chassis)
    {
        // The chassis name is passed on with null as the second argument.
        return NetTechBase.IsInnerSphere(p_chassis, null);
    }
}

/// <summary>How key input is read, to the one spot that may touch the input system.</summary>
sealed class InputHooks : IInputHost
{
    // -- Steering state SimMain sets and later reads back ---------------------

    public bool FreeTorsoPan
    {
        set { InputMap.FreeTorsoPan = value; }
    }

    public int LocalSteering(string p_name)
    {
        // Until SetLocalSteering has run, no local record exists and every name reads as 0.
        return PlayerSteering.Local == null ? 0 : PlayerSteering.Local[p_name];
    }

    public void SetLocalSteering(string p_name, int p_value)
    {
        // The local record is created on first write.
        if (PlayerSteering.Local == null)
            PlayerSteering.Local = new PlayerSteering(true);

        // A write always reaches a record, because the block above creates one when none exists.
        PlayerSteering.Local[p_name] = p_value;
    }

    // -- Movie playback ---------------------------------------------------------

    public bool Movie { get { return Lockstep.Movie; } }
    /// <summary>
    /// During movie playback a key is blocked unless MovieKey allows it; outside playback no key is
    /// blocked.
    /// </summary>
    public bool MovieBlocksKey(int p_action) { return Lockstep.Movie && !Lockstep.MovieKey(p_action); }

    // -- The end and re-run keys ----------------------------------------------

    public bool MissionEnded { get { return MissionEnd.Ended; } }
    public void QuitMission() { MissionEnd.Quit(); }
    public bool RegenerateOffered { get { return MissionEnd.RegenerateOffered; } }
    /// <summary>
    /// A respawn request goes to the net driver even though it arrives through input.
    /// </summary>
    public void RequestRespawn() { NetMatchDriver.RequestRespawn(); }

    // -- Timer, console and time compression -----------------------------------

    public bool TimerStopped { get { return MissionEnd.TimerStopped; } }

    public bool ConsoleBlocking { get { return DevConsole.Blocking; } }

    public bool TimeCompressionKey { get { return CheatCodes.TimeCompressionKey; } }
    public bool TimeCompression
    {
        get { return SimLoop.TimeCompression; }
        // Setting time compression writes straight into SimLoop, so the change takes effect
        // wherever SimLoop reads it.
        set { SimLoop.TimeCompression = value; }
    }

    public void SquadRollCall(int p_which)
    {
        // Outside Titanium editions a roll call does nothing and gives no sign of that to the
        // caller.
        if (EditionHost.Variant.IsTitanium) SquadRadio.SquadRollCall(p_which);   // title-gated
    }

    public void DropTargets() { PilotTargets.Drop(); }

    /// <summary>
    /// Keyboard, mouse and gamepad reads are delegated to ControlPoller, so
    /// the simulation never sees a device API type.
    /// </summary>
    public void LoadBindings() { ControlPoller.LoadBindings(); }

    /// <summary>
    /// Every device read passes the InputSource unchanged to ControlPoller.
    /// </summary>
    public bool Pressed(InputMap.InputSource p_input) { return ControlPoller.Pressed(p_input); }

    public int AxisValue(InputMap.InputSource p_input) { return ControlPoller.AxisValue(p_input); }

    public void CenterAxis(InputMap.InputSource p_input) { ControlPoller.CenterAxis(p_input); }

    public void MoveAxis(InputMap.InputSource p_input, int p_value) { ControlPoller.MoveAxis(p_input, p_value); }

    public void CenterMouseX() { ControlPoller.CenterMouseX(); }

    public bool MouseTurn(InputMap.InputSource p_input, int p_range, int p_sign, out long p_turn)
    {
        // The turn amount comes back through the out parameter; the bool is ControlPoller's own
        // result.
        return ControlPoller.MouseTurn(p_input, p_range, p_sign, out p_turn);
    }

    public bool KeysPerFrame { get { return ControlPoller.KeysPerFrame; } }
    public bool DeadInMatch { get { return ControlPoller.DeadInMatch; } }

    // -- Menu keys ---------------------------------------------------------------

    public bool KeyTaken(InputMap.InputSource p_input)
    {
        // When the source's Control is not an InputControl, the as cast yields null and that null
        // is what MenuKeys receives.
        return MenuKeys.KeyTaken(p_input.Control as InputControl);
    }

    public bool BeginMenuKeys() { return MenuKeys.Begin(); }

    /// <summary>
    /// The navigation flag passes to MenuKeys as is, and its int result comes back unchanged.
    /// </summary>
    public int MenuKeyPressed(bool p_navigates) { return MenuKeys.Pressed(p_navigates); }
}
