/*
 * Builds and drives the world's sky, sun, fog, draw distance and an endless ground plane through
 * an HDRP volume profile shared via SharedVolume. Apply is the entry point: it binds a world and
 * mission prefix, builds a sky source (a palette cubemap or GPU gradient, a sky dome, a Sky Macro,
 * a Matrox sky or a black cube), and places the sun from either a fixed phase or a running day
 * simulation. It then captures those results as base values and layers the mission's stored
 * lighting and fog overlay on top before committing the profile. Each frame, Update advances the
 * simulated sun while simulating, and LateUpdate moves the ground with the camera, refreshes
 * eye-dependent skies and, once per apply, extends the far clip to reach the world's sky
 * renderers. The public lighting and fog editing methods work on the same mission entry and
 * captured bases, so they rely on Apply having run.
 */
using System.Collections.Generic;
using MWImporter.BWD;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// The world's sky, sun, fog and ground, driven through an HDRP volume profile.
/// </summary>
public sealed class WorldEnvironment : MonoBehaviour
{
    /// <summary>
    /// Subscribes to caustics changes before any early return, so CausticsChanged is hooked even on
    /// objects that never copy a profile. A profile is copied from the serialized skyProfile only
    /// when one is assigned and none exists yet; a component made by CreateRuntime has no
    /// skyProfile, so this returns and CreateRuntime assigns its own profile afterwards.
    /// </summary>
    private void Awake()
    {
        CausticsConfig.Changed += CausticsChanged;
        if (!skyProfile || profile != null)
        {
            return;
        }
        profile = SharedVolume.Copy(skyProfile);
        SharedVolume.Add(profile, 0f, true);
    }

    /// <summary>
    /// The instance whose Apply ran most recently; Apply assigns it first.
    /// </summary>
    public static WorldEnvironment Current { get; private set; }

    /// <summary>Phase index -> RES palette for the sky, compose order: Dawn, Day, Dusk, Night, Infrared.</summary>
    public static readonly BWDPalg.PaletteID[] PhasePalettes =
    {
        BWDPalg.PaletteID.pal_desert,
        BWDPalg.PaletteID.pal_grndtm,
        BWDPalg.PaletteID.pal_desert,
        BWDPalg.PaletteID.pal_night,
        BWDPalg.PaletteID.pal_ir,
    };

    /// <summary>
    /// Indexed by the same phase numbers used throughout: 0 dawn, 1 day, 2 dusk, 3 night, 4
    /// infrared (the Infrared constant).
    /// </summary>
    public static readonly string[] PhaseNames = { "Dawn", "Day", "Dusk", "Night", "Infrared" };

    /// <summary>
    /// Builds a standalone environment with a fresh profile holding an HDRI sky with dynamic
    /// ambient and a Fog component that is present but off. The profile joins SharedVolume at the
    /// given priority and is hidden straight away by Show(false), so nothing renders until Apply
    /// enables it.
    /// </summary>
    public static WorldEnvironment CreateRuntime(Light p_sun, float p_priority)
    {
        WorldEnvironment component = new GameObject("World Environment").AddComponent<WorldEnvironment>();
        component.sun = p_sun;
        VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.name = "World Environment";
        VisualEnvironment visual = profile.Add<VisualEnvironment>(true);
        visual.skyType.Override((int)SkyType.HDRI);
        visual.skyAmbientMode.Override(UnityEngine.Rendering.HighDefinition.SkyAmbientMode.Dynamic);
        profile.Add<HDRISky>(true);
        // Fog is added switched off so that CaptureFog, ApplyMissionFog and the other fog steps,
        // which all look up a Fog component, find one to override.
        profile.Add<Fog>(true).enabled.Override(false);
        component.profile = profile;
        SharedVolume.Add(profile, p_priority);
        component.Show(false);
        return component;
    }

    /// <summary>
    /// The ground is shown only when the environment is shown and, if a world is bound, that world
    /// draws ground and the sky is not black; with no world bound, showing the environment shows
    /// the ground.
    /// </summary>
    public void Show(bool p_shown)
    {
        SharedVolume.SetEnabled(profile, p_shown);
        if (ground)
        {
            ground.SetActive(p_shown && (!world || (world.Settings.DrawGround && !blackSky)));
        }
        if (!p_shown)
        {
            // Hiding parks the bound world for Restore; on a second Show(false) world is already
            // null, so the `??` keeps the world parked the first time.
            hiddenWorld = world ?? hiddenWorld;
            world = null;
        }
    }

    /// <summary>
    /// Reverses a Show(false). Apply clears hiddenWorld, so after a fresh Apply this does nothing
    /// until the environment is hidden again.
    /// </summary>
    public void Restore()
    {
        if (!hiddenWorld)
        {
            return;
        }
        world = hiddenWorld;
        hiddenWorld = null;
        Show(true);
    }

    /// <summary>
    /// Order matters here: every base step (sky, sun, light object, dome, sky-ground lights and
    /// fog) must run before ApplyMissionLighting, which captures their results as the base the
    /// mission overlay replaces and later resets to. ApplyWorldFar follows because it reads the
    /// fogFar those steps leave.
    /// </summary>
    public void Apply(SceneModel p_world, int p_phase, SceneLoad p_textures, string p_prefix)
    {
        Current = this;
        world = p_world;
        applyPrefix = p_prefix;
        // A black sky hides the ground and makes the dome's ground colour match its clear colour;
        // a prefix without a lighting entry counts as not black.
        blackSky = MissionLighting.For(p_prefix)?.BlackSky ?? false;
        hiddenWorld = null;
        LightObjectSun = null;
        if (sun)
        {
            GraphicsConfig.ApplyLight(sun);
        }
        // Clearing the entry here makes ApplyMissionLighting reload it for the new prefix;
        // clearing skyReached makes LateUpdate measure the new world's sky bounds again.
        mission = null;
        skyReached = false;
        SharedVolume.SetEnabled(profile, true);
        // The phase levels, then the mission's overlay, so an edit survives choosing another time.
        GraphicsConfig.SetSceneLux(PhaseSkyLux(p_phase));

        SceneModel.WorldSettings settings = p_world.Settings;
        Color[] palette = MissionData.pal;
        // The palette may be swapped per world settings and prefix before any sky or ground step
        // reads it.
        palette = SoccerArena.SkyPalette(settings, palette, p_prefix);
        Camera camera = Camera.main;
        if (camera)
        {
            // The far clip extension is passed 0 here; LateUpdate extends it again once the sky
            // renderers' bounds are known.
            camera.nearClipPlane = 0.3f;
            WorldFarPlane.ExtendClip(camera, 0f);
            if (camera.TryGetComponent(out HDAdditionalCameraData hd))
            {
                // NaN stopping on the HD camera is enabled only for the MASTERS edition and turned
                // off for every other.
                hd.stopNaNs = AssetSource.World.Edition == GameEdition.MASTERS;
            }
        }
        fogFar = 0f;

        // Sky ground settings exist only for MASTERS; their presence switches fog to the sky
        // ground's fog, can supply the sun and fill lights, and colours the dome's clear sky.
        skyGround = AssetSource.World.Edition == GameEdition.MASTERS
            ? SkyGroundSettings.Load(p_prefix) : null;

        // The dome is rebuilt only when the world changes, so re-applying another phase to the
        // same world keeps it; the Sky Macro and Matrox skies, by contrast, are released and
        // rebuilt on every apply.
        if (domeWorld != p_world)
        {
            dome?.Release();
            dome = SkyDome.Create(p_world, p_textures, skyGround,
                GraphicsConfig.Current.skyDetail);
            domeWorld = p_world;
        }
        pvrSky?.Release();
        pvrSky = AssetSource.World.Edition == GameEdition.TRIBE
            ? PvrSky.Create(settings, p_textures, p_prefix, GraphicsConfig.Current.skyDetail) : null;
        matroxSky?.Release();
        matroxSky = MatroxSky.For(AssetSource.World.Edition)
            ? MatroxSky.Create(p_textures, p_prefix, GraphicsConfig.Current.skyDetail) : null;

        // The sky ground defines the sun unless the skyLights option is 2.
        bool skyDefinedSun = skyGround is not null && GraphicsConfig.Current.skyLights != 2;
        // Simulation runs only with the simulateSun option, for phases 0 to 3 (infrared is
        // excluded), and only when the sky ground is not defining the sun.
        simulating = GraphicsConfig.Current.simulateSun && p_phase is >= 0 and < 4 && !skyDefinedSun;
        if (simulating)
        {
            int clock = settings.TimeOfDay;
            // When the world's own clock falls inside the chosen phase the run starts at that
            // clock time; otherwise it starts at the phase's start, so choosing day on a
            // night-time world starts at SunSimulation.PhaseStart(1).
            clockStart = WorldBuilder.PhaseOf(clock) == p_phase
                ? WorldBuilder.ClockSeconds(clock)
                : SunSimulation.PhaseStart(p_phase);
            // The Max keeps a negative day at 0 and the modulo keeps it in 0..364.
            dayOfYear = Mathf.Max(settings.DayOfYear, 0) % 365;
            elapsedSeconds = 0.0;
            // Baseline for Update's first tick delta, so time accumulated before this apply is not
            // counted.
            lastClock = SimClock.RenderTicks;
            // The sky is built with day settings and the default lux (-1); Simulate then
            // immediately sets the blended sky lux and places the sun.
            ApplySky(settings, palette, 1, -1f);
            Simulate();
        }
        else
        {
            ApplySky(settings, palette, p_phase);
            ApplySun(settings, p_phase);
        }
        // Only a fixed-phase sun is re-aimed when a light object replaces the world's light
        // direction; a simulated sun reads the new direction on its next Simulate.
        recordSun = !simulating;
        sunPhase = p_phase;
        SetupLightObject();
        // Caustics are rebuilt per apply, and before the fog and far-plane steps, because those
        // steps call caustics.ApplyFog.
        caustics?.Release();
        caustics = UnderwaterCaustics.For(p_prefix)
            ? UnderwaterCaustics.Create(p_world, sun, profile, transform) : null;
        if (dome is not null)
        {
            // The dome replaces the HDRI, intensity mode and ambient that ApplySky set up just
            // above.
            ApplyDomeSky(settings, palette, p_phase);
        }
        if (skyDefinedSun)
        {
            ApplySkyGroundLights(p_phase);
        }
        else if (fill)
        {
            // Without a sky-defined sun, a fill light left over from an earlier apply is hidden.
            fill.gameObject.SetActive(false);
        }
        if (skyGround is not null)
        {
            // The sky ground's fog replaces the fade-distance fog ApplySky set.
            ApplySkyGroundFog();
        }
        ApplyMissionLighting(settings, p_prefix);
        ApplyWorldFar();
        WorldFade.Exclude(p_world.Sky);
        ApplyGround(settings, palette, p_textures, p_prefix);
        // Titanium editions have the caustics take the fog again after the ground step, before the
        // common ApplyFog below.
        if (GameEditions.IsTitanium(AssetSource.World.Edition))
        {
            caustics?.RetakeFog();
        }
        caustics?.ApplyFog();
        // Recording the inspector values now keeps OnValidate from treating them as changed
        // straight after an apply.
        appliedFogDistance = domeFogDistance;
        appliedWhiteLux = domeWhiteLightLux;
        appliedDomeNits = DomeMultiplier;
        // Pushes every profile edit made above in one commit.
        SharedVolume.Commit(profile);
    }

    /// <summary>False for a bare-terrain scene, where the lighting UI has nothing to edit.</summary>
    public bool HasMission => world != null && !string.IsNullOrEmpty(missionPrefix);

    /// <summary>Sets the sky lux one phase earns as the mission's sky lux overlay.</summary>
    public float SetPhaseSkyLux(int p_phase)
    {
        // Lux mode reads the luxDaySky/luxTwilightSky/luxNightSky table, multiplier mode the
        // daySkyLux/nightSkyLux pair; at default values phase 2 gives 2000 in lux mode but 15000
        // in multiplier mode. Needs a bound world, since it reads world.Settings.
        float lux = skyLuxMode ? LuxSkyLux(p_phase) : PhaseSkyLux(p_phase);
        mission ??= new MissionLighting.Entry();
        mission.SkyLux = lux;
        GraphicsConfig.SetSceneLux(lux);
        SetSkyLux(world.Settings, lux);
        SharedVolume.Commit(profile);
        return lux;
    }

    /// <summary>Records the active phase's sky lux -- set first with <see cref="SetPhaseSkyLux"/>.</summary>
    public bool SaveSkyLux(out string p_message)
    {
        // A missing entry counts as zero lux, so this refuses until SetPhaseSkyLux (or a loaded
        // overlay) has stored a positive value.
        if ((mission?.SkyLux ?? 0f) <= 0f)
        {
            p_message = "No sky lux set (SetTOD first)";
            return false;
        }
        return MissionLighting.SaveSkyLux(missionPrefix, mission.SkyLux, out p_message);
    }

    /// <summary>Sets the ambient floor to a fraction of the day sky's lux.</summary>
    void SetAmbientFloor(float p_fraction)
    {
        // The floor is fraction times the day sky lux over pi, written to all three colour
        // channels; a negative fraction acts as 0. With fraction 0.1 in multiplier mode at the
        // default 15000: 1500 / pi ≈ 477.5.
        float multiplier = Mathf.Max(p_fraction, 0f) * (skyLuxMode ? luxDaySky : daySkyLux) / Mathf.PI;
        Shader.SetGlobalVector(AmbientFloorId, new Vector4(multiplier, multiplier, multiplier, 0f));
    }

    /// <summary>
    /// Both captures run before any overlay so the bases hold the built scene. With no stored entry
    /// for the prefix, the current sun (or no direction, white, 0 when the sun is missing or
    /// inactive) and scene lux are passed to MissionLighting.WriteBlank and the overlay stops
    /// there. Otherwise a positive overlay sky lux replaces the scene lux, and an overlay sun takes
    /// priority over the Ghost Bears space sun.
    /// </summary>
    void ApplyMissionLighting(SceneModel.WorldSettings p_settings, string p_prefix)
    {
        missionPrefix = p_prefix;
        mission = MissionLighting.For(p_prefix);
        CaptureLighting();
        SetMissionAmbient();
        CaptureFog();
        ApplyMissionFog();
        if (mission is null)
        {
            if (sun && sun.isActiveAndEnabled)
            {
                MissionLighting.WriteBlank(p_prefix, -sun.transform.forward, sun.color,
                    sun.intensity, GraphicsConfig.SceneLux);
            }
            else
            {
                MissionLighting.WriteBlank(p_prefix, null, Color.white, 0f, GraphicsConfig.SceneLux);
            }
            return;
        }
        if (mission.SkyLux > 0f)
        {
            GraphicsConfig.SetSceneLux(mission.SkyLux);
            SetSkyLux(p_settings, mission.SkyLux);
        }
        if (mission.HasSun)
        {
            ApplyMissionSun();
        }
        else if (GblSpace)
        {
            ApplyGblSpaceSun();
        }
    }

    /// <summary>
    /// True only for a black-sky mission with a lighting entry, a world light with a nonzero
    /// direction, and the Ghost Bears legacy variant.
    /// </summary>
    bool GblSpace => blackSky && mission is not null && world != null
        && world.Settings.HasLight && world.Settings.Light.sqrMagnitude > 0f
        && EditionHost.Variant.IsGhostBearsLegacy;

    /// <summary>
    /// The world ambient scaled so 128 reads as 1; 64 gives 0.5 and anything from 128 up clamps to
    /// 1.
    /// </summary>
    float GblAmbient => Mathf.Clamp01(world.Settings.Ambient / 128f);

    /// <summary>
    /// Hides the fill and aims the sun along the world light; dayLux is split by ambient, so
    /// ambient 64 at the default 20000 gives a 10000 lux sun, and full ambient leaves the sun at 0.
    /// </summary>
    void ApplyGblSpaceSun()
    {
        if (fill)
        {
            fill.gameObject.SetActive(false);
        }
        if (!sun)
        {
            return;
        }
        sun.transform.rotation = Quaternion.LookRotation(-world.Settings.Light.normalized);
        sun.color = Color.white;
        sun.intensity = dayLux * (1f - GblAmbient);
    }

    /// <summary>
    /// In Ghost Bears space the floor fraction is raised to at least the ambient share of dayLux
    /// relative to the day sky lux. With GblAmbient 0.5, dayLux 20000 and a 15000 sky: 10000 /
    /// 15000 ≈ 0.667, which SetAmbientFloor turns into 10000 / pi ≈ 3183. The 1e-4 floor keeps a
    /// zero sky lux from dividing by zero.
    /// </summary>
    void SetMissionAmbient()
    {
        float fraction = mission?.MinAmbient ?? 0f;
        if (GblSpace)
        {
            float skyLux = skyLuxMode ? luxDaySky : daySkyLux;
            fraction = Mathf.Max(fraction, GblAmbient * dayLux / Mathf.Max(skyLux, 1e-4f));
        }
        SetAmbientFloor(fraction);
    }

    /// <summary>True while the fog height field applies.</summary>
    public bool FogHasHeight => skyGround is null;
    /// <summary>True while a Sky Macro supplies a density texture, owning the sky-fog reading.</summary>
    public bool FogHasSkyDensity => pvrSky is not null;
    /// <summary>The baked fog range, for resetting the editor back to the built scene.</summary>
    public float BaseFogDistance => baseFogOn ? baseFogFar : 0f;
    /// <summary>As BaseFogDistance, for the height field.</summary>
    public float BaseFogHeight => baseFogHeight;
    /// <summary>The Sky Macro's file density word, for resetting the editor; meaningful with
    /// <see cref="FogHasSkyDensity"/>.</summary>
    public float BaseSkyFogDensity => pvrSky is null ? 0f : pvrSky.FileFogDensity;
    /// <summary>The fields' live entry, created blank on first use -- the fog editor's seed and the
    /// scene fog saver both read it.</summary>
    public MissionLighting.Entry FogEntry => mission ?? (mission = new MissionLighting.Entry());

    /// <summary>Records the baked values the overrides below replace, at apply time.</summary>
    void CaptureFog()
    {
        // Skips quietly when the profile has no Fog. baseFogFar takes the fogFar that ApplySky or
        // ApplySkyGroundFog left, so this must run after those and before ApplyMissionFog.
        if (profile is null || !profile.TryGet(out Fog fog))
        {
            return;
        }
        baseFogOn = fog.enabled.value;
        baseFogPath = fog.meanFreePath.value;
        baseFogHeight = fog.maximumHeight.value;
        baseFogColorMode = fog.colorMode.value;
        baseFogColor = fog.color.value;
        baseFogFar = fogFar;
    }

    /// <summary>
    /// Scales the fog distance into the camera far plane in ApplyWorldFar; at 1 the far plane sits
    /// exactly at the fog distance.
    /// </summary>
    const float FogFarFactor = 1f;

    /// <summary>What the far distance reads as where no fog is drawn.</summary>
    const float NoFogFar = 20000f;

    /// <summary>The applied distance and whether fog is on.</summary>
    void ApplyMissionFog()
    {
        if (profile is null || !profile.TryGet(out Fog fog))
        {
            return;
        }
        // Restores every captured base value first, so a cleared overlay field falls back to the
        // built scene and repeated calls do not stack overrides; the Sky Macro density likewise
        // returns to its file value.
        fog.enabled.Override(baseFogOn);
        fog.meanFreePath.Override(baseFogPath);
        fog.maximumHeight.Override(baseFogHeight);
        fog.colorMode.Override(baseFogColorMode);
        fog.color.Override(baseFogColor);
        fogFar = baseFogFar;
        if (pvrSky is not null)
        {
            pvrSky.FogDensity = pvrSky.FileFogDensity;
        }
        if (mission is null)
        {
            return;
        }
        // A negative distance means unset, which is what ResetFog writes.
        if (mission.FogDistance >= 0f)
        {
            // 0 turns fog off on its own; a positive distance turns it on.
            fog.enabled.Override(mission.FogDistance > 0f);
            fogFar = mission.FogDistance;
            if (mission.FogDistance > 0f)
            {
                // The mean free path is a third of the distance, so transmittance falls to e^-3,
                // about 5%, at the distance; 900 m gives a 300 m path.
                fog.meanFreePath.Override(mission.FogDistance / 3f);
                // When the built scene had no fog, sky-coloured fog is set up from scratch with a
                // height of at least DefaultGroundTile or a quarter of the distance: 900 m gives
                // max(50, 225) = 225.
                if (!baseFogOn)
                {
                    fog.colorMode.Override(FogColorMode.SkyColor);
                    fog.mipFogMaxMip.Override(0f);
                    fog.baseHeight.Override(0f);
                    fog.maximumHeight.Override(Mathf.Max(DefaultGroundTile,
                        mission.FogDistance * 0.25f));
                }
            }
        }
        if (mission.HasFogColor)
        {
            fog.colorMode.Override(FogColorMode.ConstantColor);
            // A constant colour is scaled by brightness times scene lux over pi; brightness 1 at
            // 15000 lux multiplies the colour by about 4775.
            fog.color.Override(mission.FogColor.linear
                * (mission.FogBrightness * GraphicsConfig.SceneLux / Mathf.PI));
        }
        // The height override applies only without a sky ground, and is held to at least 1.
        if (mission.FogHeight >= 0f && FogHasHeight)
        {
            fog.maximumHeight.Override(Mathf.Max(1f, mission.FogHeight));
        }
        // The sky fog density override needs a Sky Macro to receive it.
        if (mission.SkyFogDensity >= 0f && pvrSky is not null)
        {
            pvrSky.FogDensity = mission.SkyFogDensity;
        }
    }

    /// <summary>Reapplies the fog fields to the volume.</summary>
    public void ApplyFog()
    {
        // ApplyMissionFog goes first because ApplyWorldFar reads the fogFar it sets.
        ApplyMissionFog();
        ApplyWorldFar();
        SharedVolume.Commit(profile);
    }

    /// <summary>Drops the fog fields back to the built scene's values.</summary>
    public void ResetFog()
    {
        // Writes the unset values (-1 for distances and density, no colour, brightness 1) so
        // ApplyMissionFog falls back to the captured base; with no entry the reapply alone
        // restores the base.
        if (mission is not null)
        {
            mission.FogDistance = mission.FogHeight = mission.SkyFogDensity = -1f;
            mission.HasFogColor = false;
            mission.FogBrightness = 1f;
        }
        ApplyFog();
    }

    /// <summary>Records the active fog fields as the mission's fog overlay.</summary>
    public bool SaveFog(out string p_message)
    {
        // FogEntry creates a blank entry if none exists, so this always has an entry to save.
        return MissionLighting.SaveFog(missionPrefix, FogEntry, out p_message);
    }

    /// <summary>Records the built scene's sky lux, fill and sun, which the overlays replace.</summary>
    void CaptureLighting()
    {
        // Runs after the phase sky lux was set but before the overlay's sky lux, so it holds the
        // built scene's value; the fill's own active flag is recorded, not its hierarchy state.
        baseSkyLux = GraphicsConfig.SceneLux;
        baseFillOn = fill && fill.gameObject.activeSelf;
        if (!sun)
        {
            return;
        }
        baseSunRotation = sun.transform.rotation;
        baseSunColor = sun.color;
        baseSunLux = sun.intensity;
    }

    /// <summary>The sun as applied now -- its direction to light, color, and intensity -- for
    /// the lighting editor's readouts. False when there is no sun to read.</summary>
    public bool CurrentSun(out Vector3 p_toSun, out Color p_color, out float p_lux)
    {
        // With no sun this reports straight up, white, zero lux and returns false; -forward is the
        // direction toward the light because a directional light shines along its forward axis.
        p_toSun = sun ? -sun.transform.forward : Vector3.up;
        p_color = sun ? sun.color : Color.white;
        p_lux = sun ? sun.intensity : 0f;
        return sun;
    }

    /// <summary>The sky lux as applied now.</summary>
    public float CurrentSkyLux => GraphicsConfig.SceneLux;

    /// <summary>Applies the current sun -- the mission overlay, or the captured base.</summary>
    public void ApplySun()
    {
        // Priority runs overlay sun, then Ghost Bears space sun, then the captured base including
        // the fill's visibility. It reads the entry directly, so one must exist, as after
        // FogEntry, SetPhaseSkyLux or a loaded overlay.
        if (mission.HasSun)
        {
            ApplyMissionSun();
        }
        else if (GblSpace)
        {
            ApplyGblSpaceSun();
        }
        else
        {
            if (fill)
            {
                fill.gameObject.SetActive(baseFillOn);
            }
            if (sun)
            {
                sun.transform.rotation = baseSunRotation;
                sun.color = baseSunColor;
                sun.intensity = baseSunLux;
            }
        }
    }

    /// <summary>Applies the current sky lux and the ambient floor it scales.</summary>
    public void ApplySky()
    {
        // A positive overlay sky lux wins, otherwise the captured base; reads the entry and the
        // bound world directly, so both must exist.
        float baseLux = mission.SkyLux > 0f ? mission.SkyLux : baseSkyLux;
        GraphicsConfig.SetSceneLux(baseLux);
        SetSkyLux(world.Settings, baseLux);
        SetMissionAmbient();
        SharedVolume.Commit(profile);
    }

    /// <summary>Drops every lighting field back to the built scene's values.</summary>
    public void ResetLighting()
    {
        // Going through FogEntry first creates the entry if it is missing, so the direct accesses
        // that follow have one to write.
        FogEntry.HasSun = false;
        mission.SkyLux = mission.MinAmbient = 0f;
        mission.BlackSky = false;
        ApplySun();
        ApplySky();
        ResetFog();
    }

    /// <summary>Records the active sun, sky lux, and ambient floor as the mission's overlay.</summary>
    public bool SaveLighting(out string p_message)
    {
        return MissionLighting.SaveAll(missionPrefix, FogEntry, out p_message);
    }

    /// <summary>
    /// Hides the fill so only the overlay's sun lights the scene; LookRotation points the light
    /// along the stored forward vector.
    /// </summary>
    void ApplyMissionSun()
    {
        if (fill)
        {
            fill.gameObject.SetActive(false);
        }
        if (!sun)
        {
            return;
        }
        sun.transform.rotation = Quaternion.LookRotation(mission.SunForward);
        sun.color = mission.Color;
        sun.intensity = mission.Lux;
    }

    /// <summary>The draw distance: the fog range while one is drawn, a fixed far horizon with fog
    /// off.</summary>
    void ApplyWorldFar()
    {
        // Fog at 150 m sets the far plane to 150; fog off sets it to NoFogFar, 20000. For
        // underwater strike prefixes a positive configured view distance replaces either. Shadow
        // distance and caustic fog follow the chosen value.
        Camera camera = Camera.main;
        if (!camera)
        {
            return;
        }
        float far = fogFar > 0f ? fogFar * FogFarFactor : NoFogFar;
        if (UnderwaterCaustics.IsUnderwaterStrike(applyPrefix)
            && CausticsConfig.Current.viewDistanceMetres > 0f)
        {
            far = CausticsConfig.Current.viewDistanceMetres;
        }
        WorldFarPlane.Set(camera, far);
        worldFar = far;
        ApplyShadowDistance(far);
        caustics?.ApplyFog();
    }

    /// <summary>
    /// Handler for CausticsConfig.Changed subscribed in Awake; ignored until caustics exist. A
    /// changed view distance needs the full far-plane update; any other change only refreshes
    /// shadows at the last far value and the caustic fog.
    /// </summary>
    void CausticsChanged()
    {
        if (caustics is null)
        {
            return;
        }
        if (caustics.ViewDistanceChanged())
        {
            ApplyWorldFar();
        }
        else
        {
            ApplyShadowDistance(worldFar);
            caustics.ApplyFog();
        }
        SharedVolume.Commit(profile);
    }

    /// <summary>
    /// Adds shadow settings to the profile when missing; caustics can push the shadow distance
    /// beyond the far plane but never below it, and four cascades are set each time.
    /// </summary>
    void ApplyShadowDistance(float p_far)
    {
        if (profile is null)
        {
            return;
        }
        if (!profile.TryGet(out HDShadowSettings shadows))
        {
            shadows = profile.Add<HDShadowSettings>(true);
        }
        shadows.maxShadowDistance.Override(caustics is null
            ? p_far : Mathf.Max(p_far, caustics.ShadowDistance));
        shadows.cascadeShadowSplitCount.Override(4);
    }

    /// <summary>The camera's height, scaled by 100.</summary>
    static float EyeHeight()
    {
        // Uses the camera's world-space height, unlike EyePosition, which works in this object's
        // frame; 0 when there is no main camera.
        Camera camera = Camera.main;
        return camera ? camera.transform.position.y * 100f : 0f;
    }

    /// <summary>The sun while the world's light object places it, or none.</summary>
    public Light LightObjectSun { get; private set; }

    /// <summary>
    /// When the world has a light object, the sun stops casting shadows and the world's light
    /// direction is replaced by the direction to that object. Titanium editions pin the sun to the
    /// node with constraints; others re-aim a fixed-phase sun with the new direction. In every
    /// other case the constraints are removed, so a previous mission's pinning does not carry over.
    /// </summary>
    void SetupLightObject()
    {
        LightObjectSun = null;
        bool constrained = false;
        if (sun && world != null && world.LightObjectPosition(out Vector3 toLight)
            && world.LightObjectNode)
        {
            LightObjectSun = sun;
            sun.shadows = LightShadows.None;
            world.Settings.Light = toLight;
            if (GameEditions.IsTitanium(AssetSource.World.Edition))
            {
                ConstrainSun(world.LightObjectNode, world.transform);
                constrained = true;
            }
            else if (recordSun)
            {
                ApplySun(world.Settings, sunPhase);
            }
        }
        if (!constrained)
        {
            ReleaseSun();
        }
    }

    /// <summary>Pins the sun to the light node and aims it at the world's origin.</summary>
    void ConstrainSun(Transform p_light, Transform p_origin)
    {
        // Existing constraint components are reused and their sources replaced, so repeated
        // applies do not stack components; offsets are zeroed and the weight set to 1 so the sun
        // sits exactly on the node.
        if (!sun.TryGetComponent<UnityEngine.Animations.PositionConstraint>(out UnityEngine.Animations.PositionConstraint position))
        {
            position = sun.gameObject.AddComponent<UnityEngine.Animations.PositionConstraint>();
        }
        position.SetSources(new System.Collections.Generic.List<UnityEngine.Animations.ConstraintSource>
        {
            new UnityEngine.Animations.ConstraintSource { sourceTransform = p_light, weight = 1f },
        });
        position.translationAtRest = position.translationOffset = Vector3.zero;
        position.weight = 1f;
        position.locked = true;
        position.constraintActive = true;
        // The look-at constraint aims the sun at the world's origin with no roll and no up object.
        if (!sun.TryGetComponent<UnityEngine.Animations.LookAtConstraint>(out UnityEngine.Animations.LookAtConstraint look))
        {
            look = sun.gameObject.AddComponent<UnityEngine.Animations.LookAtConstraint>();
        }
        look.SetSources(new System.Collections.Generic.List<UnityEngine.Animations.ConstraintSource>
        {
            new UnityEngine.Animations.ConstraintSource { sourceTransform = p_origin, weight = 1f },
        });
        look.useUpObject = false;
        look.roll = 0f;
        look.rotationOffset = Vector3.zero;
        look.weight = 1f;
        look.locked = true;
        look.constraintActive = true;
    }

    /// <summary>Removes the sun's constraints -- a scene without a light object orients it by its
    /// own rotation, which an earlier mission's constraints would otherwise override.</summary>
    void ReleaseSun()
    {
        // Component destruction by Destroy takes effect at the end of the frame, so the
        // constraints can still act during the current one.
        if (!sun)
        {
            return;
        }
        if (sun.TryGetComponent<UnityEngine.Animations.PositionConstraint>(out UnityEngine.Animations.PositionConstraint position))
        {
            Destroy(position);
        }
        if (sun.TryGetComponent<UnityEngine.Animations.LookAtConstraint>(out UnityEngine.Animations.LookAtConstraint look))
        {
            Destroy(look);
        }
    }

    /// <summary>The sun's rotation for a direction to light.</summary>
    static Quaternion SunRotation(Vector3 p_toLight)
    {
        // Elevation comes from asin of the vertical component, clamped to 2..89 degrees, and yaw
        // is the azimuth plus 180 so the light travels away from the to-light direction. For (0,
        // 0.5, 0.866): azimuth 0, elevation 30, giving Euler(30, 180, 0).
        float azimuth = Mathf.Atan2(p_toLight.x, p_toLight.z) * Mathf.Rad2Deg;
        return Quaternion.Euler(Mathf.Clamp(Mathf.Asin(Mathf.Clamp(p_toLight.y, -1f, 1f)) * Mathf.Rad2Deg, 2f, 89f),
                                azimuth + 180f, 0f);
    }

    /// <summary>The eye in this object's frame, scaled by 100.</summary>
    Vector3 EyePosition()
    {
        // Fed to the Sky Macro and Matrox skies each frame; zero when there is no main camera.
        Camera camera = Camera.main;
        return camera ? transform.InverseTransformPoint(camera.transform.position) * 100f : Vector3.zero;
    }

    /// <summary>
    /// Stores the phase so DomeClear can apply the infrared ramp later, destroys ApplySky's palette
    /// cubemap because the dome's texture replaces it, and switches to lux mode using the dome's
    /// upper-hemisphere lux. Ambient comes from the sky ground's ambient colour when skyAmbient is
    /// 0 (a colour of luminance 0.2 at the default 10000 white lux gives 2000), otherwise from the
    /// phase lux table.
    /// </summary>
    void ApplyDomeSky(SceneModel.WorldSettings p_settings, Color[] p_palette, int p_phase)
    {
        if (profile is null || !profile.TryGet(out HDRISky hdriSky))
        {
            return;
        }
        domePhase = p_phase;
        float eyeHeight = EyeHeight();
        dome.Infrared = p_phase == 4;
        dome.Clear = DomeClear(eyeHeight);
        dome.Ground = blackSky ? dome.Clear : PaletteColor(p_palette, p_settings.GroundColor);
        dome.ComposeBoth(eyeHeight);
        if (skyMap)
        {
            Destroy(skyMap);
        }
        skyMap = null;
        hdriSky.hdriSky.Override(dome.Current);
        hdriSky.updateMode.Override(EnvironmentUpdateMode.Realtime);
        float upperLux = dome.UpperLux(eyeHeight, dome.Infrared);
        skyUpperLux = upperLux;
        SetLuxMode(hdriSky, upperLux, LuxSkyLux(p_phase));
        float domeAmbient;
        if (skyGround is not null && GraphicsConfig.Current.skyAmbient == 0)
        {
            Color ambient = dome.Infrared
                ? SkyGroundSettings.InfraredRamp(skyGround.Ambient, false) : skyGround.Ambient;
            domeAmbient = WhiteLightLux * Luminance(ambient);
        }
        else
        {
            domeAmbient = LuxSkyLux(p_phase);
        }
        domeAmbientLux = domeAmbient;
        SetDomeAmbient(domeAmbient);
    }

    /// <summary>
    /// The white light lux over pi; 10000 gives about 3183. OnValidate compares it to decide
    /// whether to reapply the dome ambient.
    /// </summary>
    float DomeMultiplier => WhiteLightLux / Mathf.PI;

    /// <summary>
    /// Adds an indirect lighting controller when the profile lacks one and sets its diffuse
    /// multiplier to 1.
    /// </summary>
    void SetDomeAmbient(float p_lux)
    {
        if (profile is null)
        {
            return;
        }
        if (!profile.TryGet(out IndirectLightingController indirect))
        {
            indirect = profile.Add<IndirectLightingController>(true);
        }
        indirect.indirectDiffuseLightingMultiplier.Override(1f);
    }
    /// <summary>
    /// Unlike SetDomeAmbient this never adds a controller; it only resets one that exists.
    /// </summary>
    void ResetDomeAmbient()
    {
        if (profile is not null && profile.TryGet(out IndirectLightingController indirect))
        {
            indirect.indirectDiffuseLightingMultiplier.Override(1f);
        }
    }

    /// <summary>
    /// Rec. 709 luminance weights; pure green gives 0.7152, pure white 1.
    /// </summary>
    static float Luminance(Color p_color)
    {
        return (0.2126f * p_color.r) + (0.7152f * p_color.g) + (0.0722f * p_color.b);
    }

    /// <summary>The solid sky colour at the eye's height, blended toward the fog colour by the
    /// sky ground's density.</summary>
    Color DomeClear(float p_eyeHeight)
    {
        // Black without a sky ground. A nonzero density.x blends from fog colour toward sky colour
        // by the altitude factor, scaled by density.x / 50000 when positive and held between
        // density.y and 1. The infrared ramp follows domePhase, the phase the dome was last built
        // for.
        if (skyGround is null)
        {
            return Color.black;
        }
        Color color = skyGround.SkyColor;
        Vector3 density = skyGround.Density;
        if (density.x != 0f)
        {
            float factor = Mathf.Clamp(AltitudeFactor(density, p_eyeHeight)
                * (density.x > 0f ? density.x / 50000f : 1f), density.y, 1f);
            color = Color.Lerp(skyGround.FogColor, skyGround.SkyColor, factor);
        }
        return domePhase == 4 ? SkyGroundSettings.InfraredRamp(color, true) : color;
    }

    /// <summary>
    /// A positive density.x makes the factor fall with height (x / y); a negative one makes it grow
    /// (-x * y). The result is held between density.y and 1. With x 1000 and floor 0.2: height 2000
    /// gives 0.5, height 10000 gives 0.1, raised to 0.2. At or below zero height a negative x gives
    /// the floor and a positive one gives 1.
    /// </summary>
    static float AltitudeFactor(Vector3 p_density, float p_y)
    {
        if (p_density.x == 0f)
        {
            return 1f;
        }
        if (p_y <= 0f)
        {
            return p_density.x < 0f ? p_density.y : 1f;
        }
        float factor = p_density.x > 0f ? p_density.x / p_y : -p_density.x * p_y;
        return factor < p_density.y ? p_density.y : factor < 1f ? factor : 1f;
    }

    /// <summary>The sun and the fill light from the sky ground's two light slots, each at its
    /// color's own brightest channel.</summary>
    void ApplySkyGroundLights(int p_phase)
    {
        // Slot A re-aims the sun only when it is directional with a nonzero vector; otherwise the
        // sun keeps its earlier setting. The fill needs skyLights 0, a sun to clone, and a
        // directional slot B with a nonzero vector and some brightness; failing any of these it is
        // hidden. The fill is cloned from the sun once, shadows off, and reused on later applies.
        bool infrared = p_phase == 4;
        if (sun && !skyGround.LightA.Point && skyGround.LightA.Vector.sqrMagnitude > 0f)
        {
            SetLight(sun, skyGround.LightA, infrared);
        }
        if (GraphicsConfig.Current.skyLights != 0
             || !sun || skyGround.LightB.Point || skyGround.LightB.Vector.sqrMagnitude <= 0f
             || skyGround.LightB.Color.maxColorComponent <= 0f)
        {
            if (fill)
            {
                fill.gameObject.SetActive(false);
            }
            return;
        }
        if (!fill)
        {
            fill = Instantiate(sun.gameObject, sun.transform.parent).GetComponent<Light>();
            fill.name = "Sky Fill (wb)";
            fill.shadows = LightShadows.None;
        }
        fill.gameObject.SetActive(true);
        SetLight(fill, skyGround.LightB, infrared);
    }

    /// <summary>The light intensity that is 1.0 here.</summary>
    float WhiteLightLux => domeWhiteLightLux;

    /// <summary>Aims a directional light against the game's to-light vector and sets its
    /// color and lux -- at its color's brightest channel; infrared passes there.</summary>
    void SetLight(Light p_light, SkyGroundSettings.LightSlot p_slot, bool p_infrared)
    {
        // The colour is normalised by its brightest channel and that channel scales the intensity:
        // (0.8, 0.4, 0.2) at 10000 white lux becomes colour (1, 0.5, 0.25) at 8000 lux. An
        // all-zero colour gives white at 0 lux. The light faces against the slot's to-light
        // vector.
        Color color = p_infrared ? SkyGroundSettings.InfraredRamp(p_slot.Color, false) : p_slot.Color;
        float max = color.maxColorComponent;
        p_light.transform.rotation = Quaternion.LookRotation(-p_slot.Vector);
        p_light.color = max > 0f ? color / max : Color.white;
        p_light.intensity = WhiteLightLux * max;
    }

    /// <summary>Sets the fog from the sky ground's fog end.</summary>
    void ApplySkyGroundFog()
    {
        // FogEnd is divided by 100 into metres; zero or less turns fog off and leaves fogFar at 0.
        // A positive inspector fog distance replaces the file value except on underwater strike
        // prefixes, so FogEnd 60000 (600 m) becomes 15000 at the default. Strikes use a constant
        // fog colour scaled by scene lux over pi, others take the sky colour.
        if (profile is null || !profile.TryGet(out Fog fog))
        {
            return;
        }
        float distance = skyGround.FogEnd / 100f;
        fog.enabled.Override(distance > 0f);
        fogFar = 0f;
        if (distance <= 0f)
        {
            return;
        }
        bool strike = UnderwaterCaustics.IsUnderwaterStrike(applyPrefix);
        float distanceFog = domeFogDistance;
        if (distanceFog > 0f && !strike)
        {
            distance = distanceFog;
        }
        fogFar = distance;
        if (strike)
        {
            fog.colorMode.Override(FogColorMode.ConstantColor);
            fog.color.Override(skyGround.FogColor.linear * (GraphicsConfig.SceneLux / Mathf.PI));
        }
        else
        {
            fog.colorMode.Override(FogColorMode.SkyColor);
        }
        fog.mipFogMaxMip.Override(0f);
        fog.meanFreePath.Override(distance / 3f);
        fog.maxFogDistance.Override(0f);
        // Base and maximum heights far above the scene keep the height falloff out of view, so the
        // fog acts by distance alone.
        fog.baseHeight.Override(100000f);
        fog.maximumHeight.Override(200000f);
    }

    /// <summary>
    /// Elapsed time grows by the render-tick delta divided by 181; a negative delta adds nothing.
    /// Only the sky and indirect lighting components are committed each frame, not the whole
    /// profile.
    /// </summary>
    void Update()
    {
        if (!simulating || !world)
        {
            return;
        }
        float clock = SimClock.RenderTicks;
        elapsedSeconds += Mathf.Max(clock - lastClock, 0f) / 181d;
        lastClock = clock;
        Simulate();
        SharedVolume.Commit<HDRISky>();
        SharedVolume.Commit<IndirectLightingController>();
    }

    /// <summary>Moves the sun along its simulated course and blends the sky lux between the
    /// phases it passes.</summary>
    void Simulate()
    {
        // Seconds wrap into one day and each full 86400 s advances the day, wrapping at 365: start
        // 80000 plus 10000 elapsed gives time 3600 on the next day.
        double seconds = clockStart + elapsedSeconds;
        float timeOfDay = (float)(seconds % 86400d);
        int day = (dayOfYear + (int)(seconds / 86400d)) % 365;
        SunSimulation.Blend(timeOfDay, out int fromPhase, out int toPhase, out float blend);
        SceneModel.WorldSettings settings = world.Settings;
        // A positive overlay sky lux holds the sky fixed; otherwise the lux blends geometrically
        // between the two phases being crossed.
        if (mission is null || mission.SkyLux <= 0f)
        {
            SetSkyLux(settings, skyLuxMode
                ? LogLerp(LuxSkyLux(fromPhase), LuxSkyLux(toPhase), blend)
                : LogLerp(PhaseSkyLux(fromPhase), PhaseSkyLux(toPhase), blend));
        }
        // The sky lux blend above still runs, but an overlay sun or the Ghost Bears space sun
        // keeps the sun where it is.
        if (mission is not null && (mission.HasSun || GblSpace))
        {
            return;
        }
        // Only the horizontal heading of the world light is kept; the course itself comes from
        // SunSimulation, with a fixed default direction when the world has none and +Z when the
        // heading is vertical.
        Vector3 direction = settings.HasLight && settings.Light.sqrMagnitude > 0f
            ? settings.Light.normalized
            : Quaternion.Euler(50f, -30f, 0f) * Vector3.back;
        Vector3 heading = new Vector3(direction.x, 0f, direction.z);
        heading = heading.sqrMagnitude > 1e-6f ? heading.normalized : Vector3.forward;
        Vector3 toSun = SunSimulation.ToSun(timeOfDay, day, heading);
        bool daylight = toSun.y > 0f;
        // Below the horizon the mirrored direction lights the scene with the night colour and
        // nightLux.
        Vector3 toLight = daylight ? toSun : -toSun;
        // Fades the light out over the last 6 degrees above the horizon.
        float fade = Mathf.SmoothStep(0f, 1f, Mathf.Abs(toLight.y) / Mathf.Sin(6f * Mathf.Deg2Rad));
        // At 3 degrees above the horizon the ratio is sin 3 / sin 6 ≈ 0.5, so the smoothstep fade
        // is 0.5.
        Color color = daylight ? Color.Lerp(PhaseColor(fromPhase), PhaseColor(toPhase), blend) : PhaseColor(3);
        float lux = (daylight ? LogLerp(PhaseLux(fromPhase), PhaseLux(toPhase), blend) : nightLux) * fade;
        // A world light that is not directional cuts the sun to 60%, matching the fixed-phase
        // ApplySun.
        if (settings.HasLight && settings.Directional == 0)
        {
            lux *= 0.6f;
        }
        if (!sun)
        {
            return;
        }
        sun.transform.rotation = Quaternion.LookRotation(-toLight);
        sun.color = color;
        sun.intensity = lux;
    }

    /// <summary>
    /// Lux mode sets the desired lux directly and, with a dome and skyAmbient nonzero, records it
    /// as the dome ambient. In multiplier mode the world ambient scales the lux by 0.25..1; with a
    /// dome only the dome ambient takes it, otherwise the multiplier divides by the sky's upper
    /// lux. Ambient 64 gives 0.625, so 15000 lux over a gradient's pi gives about 2984. With no
    /// world light the ambient reads as 0.5.
    /// </summary>
    void SetSkyLux(SceneModel.WorldSettings p_settings, float p_baseLux)
    {
        if (profile is null || !profile.TryGet(out HDRISky sky))
        {
            return;
        }
        if (skyLuxMode)
        {
            sky.desiredLuxValue.Override(p_baseLux);
            if (dome is not null && GraphicsConfig.Current.skyAmbient != 0)
            {
                domeAmbientLux = p_baseLux;
                SetDomeAmbient(domeAmbientLux);
            }
            return;
        }
        float ambient = p_settings.HasLight ? Mathf.Clamp01(p_settings.Ambient / 128f) : 0.5f;
        if (dome is not null)
        {
            domeAmbientLux = Mathf.Lerp(0.25f, 1f, ambient) * p_baseLux;
            SetDomeAmbient(domeAmbientLux);
            return;
        }
        sky.multiplier.Override(Mathf.Lerp(0.25f, 1f, ambient) * p_baseLux / Mathf.Max(skyUpperLux, 1e-4f));
    }

    /// <summary>
    /// Interpolates in log space, so halfway between 20000 and 2 is 200, not 10001; the 1e-4 floor
    /// keeps a zero end from becoming negative infinity.
    /// </summary>
    static float LogLerp(float p_a, float p_b, float p_t)
    {
        return Mathf.Exp(Mathf.Lerp(Mathf.Log(Mathf.Max(p_a, 1e-4f)), Mathf.Log(Mathf.Max(p_b, 1e-4f)), p_t));
    }

    /// <summary>
    /// Phases 0, 2 and anything else fall to 35% of dayLux, 7000 at the default.
    /// </summary>
    float PhaseLux(int p_phase)
    {
        switch (p_phase)
        {
            case 3:
                return nightLux;
            case 1:
                return dayLux;
            default:
                return dayLux * 0.35f;
        }
    }

    /// <summary>
    /// Only phase 3 counts as night here; infrared gets daySkyLux, unlike LuxSkyLux and ApplySky's
    /// night test.
    /// </summary>
    float PhaseSkyLux(int p_phase)
    {
        return p_phase == 3 ? nightSkyLux : daySkyLux;
    }

    float LuxSkyLux(int p_phase)
    {
        switch (p_phase)
        {
            case 3:
            case 4:
                return luxNightSky;
            case 1:
                return luxDaySky;
            default:
                return luxTwilightSky;
        }
    }

    /// <summary>
    /// The skyLuxMode flag it sets decides how SetSkyLux, SetAmbientFloor, SetPhaseSkyLux and
    /// Simulate read the sky lux; the 1e-4 floor keeps the upper-hemisphere value positive.
    /// </summary>
    void SetLuxMode(HDRISky p_sky, float p_upperLux, float p_lux)
    {
        skyLuxMode = true;
        p_sky.skyIntensityMode.Override(SkyIntensityMode.Lux);
        p_sky.upperHemisphereLuxValue.Override(Mathf.Max(p_upperLux, 1e-4f));
        p_sky.desiredLuxValue.Override(p_lux);
    }

    /// <summary>
    /// The same warm and blue tints ApplySun uses for its fixed phases.
    /// </summary>
    static Color PhaseColor(int p_phase)
    {
        switch (p_phase)
        {
            case 3:
                return new Color(0.65f, 0.75f, 1f);
            case 1:
                return Color.white;
            default:
                return new Color(1f, 0.72f, 0.5f);
        }
    }

    /// <summary>
    /// Grey stands in for a missing palette or an out-of-range index.
    /// </summary>
    Color PaletteColor(Color[] p_palette, int p_index)
    {
        if (p_palette is null || p_index < 0 || p_index >= p_palette.Length)
        {
            return Color.gray;
        }
        return p_palette[p_index];
    }

    /// <summary>Builds the palette sky -- stepped or smooth gradient, a Sky Macro, a Matrox sky or
    /// black -- with its intensity and the world's fade-distance fog.</summary>
    void ApplySky(SceneModel.WorldSettings p_settings, Color[] p_palette, int p_phase, float p_baseLux = -1f)
    {
        // Each call destroys the previous cubemap and gradient texture and resets the indirect
        // lighting multiplier. The palette cubemap is always built, stepped when the gradient
        // style is on; the GPU gradient replaces it when available, and a Sky Macro, Matrox sky or
        // black cube replaces either. Non-gradient skies run in lux mode with the chosen sky's
        // upper lux; the gradient runs in multiplier mode with the upper lux fixed at pi.
        if (profile is null)
        {
            return;
        }
        bool night = p_phase == 3 || p_phase == 4;
        if (!profile.TryGet(out HDRISky sky))
        {
            sky = profile.Add<HDRISky>(true);
        }
        if (profile.TryGet(out VisualEnvironment visual))
        {
            visual.skyType.Override((int)SkyType.HDRI);
        }
        if (skyMap)
        {
            Destroy(skyMap);
        }
        ReleaseGradientMap();
        ResetDomeAmbient();
        bool gradient = GradientSky(AssetSource.World.Edition) && GraphicsConfig.Current.skyStyle == 0;
        skyMap = SkyCubemap(p_settings, p_palette, gradient, out float upperLux);
        sky.hdriSky.Override(skyMap);
        if (gradient && pvrSky is null && matroxSky is null)
        {
            gradientMap = GradientSkyMap(p_settings, p_palette);
            if (gradientMap)
            {
                sky.hdriSky.Override(gradientMap);
            }
        }
        if (pvrSky is not null)
        {
            pvrSky.Update(EyePosition());
            sky.hdriSky.Override(pvrSky.Current);
            sky.updateMode.Override(EnvironmentUpdateMode.Realtime);
            upperLux = pvrSky.UpperLux;
        }
        else if (matroxSky is not null)
        {
            matroxSky.Update(EyePosition());
            sky.hdriSky.Override(matroxSky.Current);
            sky.updateMode.Override(EnvironmentUpdateMode.Realtime);
            upperLux = matroxSky.UpperLux;
        }
        else if (blackSky)
        {
            sky.hdriSky.Override(BlackCube());
        }
        if (!gradient)
        {
            skyUpperLux = upperLux;
            SetLuxMode(sky, upperLux, p_baseLux >= 0f ? p_baseLux : LuxSkyLux(p_phase));
        }
        else
        {
            skyLuxMode = false;
            sky.skyIntensityMode.Override(SkyIntensityMode.Multiplier);
            float ambient = p_settings.HasLight ? Mathf.Clamp01(p_settings.Ambient / 128f) : 0.5f;
            float lux = Mathf.Lerp(0.25f, 1f, ambient)
                * (p_baseLux >= 0f ? p_baseLux : night ? nightSkyLux : daySkyLux);
            skyUpperLux = Mathf.PI;
            sky.multiplier.Override(lux / skyUpperLux);
        }
        if (profile.TryGet(out Fog fog))
        {
            // The world's fade distance is divided by 100 into a mean free path, with the fog far
            // at three paths: 30000 gives a 300 m path, a 900 m far and a height of max(50, 75) =
            // 75.
            bool fade = p_settings.FadeDistance > 0;
            fog.enabled.Override(fade);
            fogFar = 0f;
            if (fade)
            {
                fog.meanFreePath.Override(p_settings.FadeDistance / 100f);
                fogFar = 3f * p_settings.FadeDistance / 100f;
                fog.colorMode.Override(FogColorMode.SkyColor);
                fog.maximumHeight.Override(Mathf.Max(DefaultGroundTile, p_settings.FadeDistance / 100f * 0.25f));
            }
        }
    }

    /// <summary>
    /// Built once and shared statically by every instance; OnDestroy leaves it in place. Each face
    /// is 4 by 4 black texels, and Apply(false, true) drops the CPU copy.
    /// </summary>
    static Cubemap BlackCube()
    {
        if (blackCube)
        {
            return blackCube;
        }
        blackCube = new Cubemap(4, TextureFormat.RGBAHalf, false) { name = "Black Sky" };
        Color[] pixels = new Color[16];
        for (int i = 0; i < pixels.Length; i++)
        {
            pixels[i] = Color.black;
        }
        for (int face = 0; face < 6; face++)
        {
            blackCube.SetPixels(pixels, (CubemapFace)face);
        }
        blackCube.Apply(false, true);
        return blackCube;
    }

    /// <summary>True for editions whose sky is drawn from the palette gradient.</summary>
    public static bool GradientSky(GameEdition p_edition)
    {
        // Every edition except TRIBE, Matrox editions and MASTERS.
        return p_edition != GameEdition.TRIBE && !MatroxSky.For(p_edition) && p_edition != GameEdition.MASTERS;
    }

    /// <summary>
    /// Frees the render texture's GPU memory before destroying the object.
    /// </summary>
    void ReleaseGradientMap()
    {
        if (!gradientMap)
        {
            return;
        }
        gradientMap.Release();
        Destroy(gradientMap);
        gradientMap = null;
    }

    /// <summary>Composes the gradient sky on the GPU, or null where compute shaders are missing.</summary>
    static RenderTexture GradientSkyMap(SceneModel.WorldSettings p_settings, Color[] p_palette)
    {
        // A null result leaves the palette cubemap from SkyCubemap in place. The local Entry skips
        // the null check because it is only reached after the palette was checked below.
        Color Entry(int p_index)
        {
            return p_index < 0 || p_index >= p_palette.Length ? Color.gray : p_palette[p_index];
        }

        if (!SystemInfo.supportsComputeShaders || p_palette is null || p_palette.Length == 0)
        {
            return null;
        }
        ComputeShader shader = Resources.Load<ComputeShader>("Shaders/GradientSky");
        if (!shader || !shader.HasKernel("Compose"))
        {
            return null;
        }
        int kernel = shader.FindKernel("Compose");
        if (!shader.IsSupported(kernel))
        {
            return null;
        }
        // The palette goes up as linear float4 values, matching the 16-byte buffer stride.
        Vector4[] palette = new Vector4[p_palette.Length];
        for (int i = 0; i < palette.Length; i++)
        {
            palette[i] = p_palette[i].linear;
        }
        Color skyColor = p_settings.DrawSky ? Entry(p_settings.SkyColor) : Color.black;
        bool band = p_settings.DrawSky && p_settings.HorizonBand && p_settings.HorizonBandHeight > 0;
        // Without a set horizon index the band starts one entry below the ground colour.
        int horizonIndex = p_settings.HorizonIndex >= 0 ? p_settings.HorizonIndex : p_settings.GroundColor - 1;
        RenderTexture cube = PvrSky.CreateTarget(GradientFaceSize, "Gradient Sky", TextureDimension.Cube, false);
        // The kernel writes a 2D array whose six slices are then copied into the cube's faces; the
        // array is freed afterward.
        RenderTexture faces = PvrSky.CreateTarget(GradientFaceSize, "Gradient Sky Faces", TextureDimension.Tex2DArray, true);
        using (ComputeBuffer buffer = new ComputeBuffer(palette.Length, 16))
        {
            buffer.SetData(palette);
            shader.SetBuffer(kernel, "_Palette", buffer);
            shader.SetTexture(kernel, "_Result", faces);
            shader.SetInt("_Size", GradientFaceSize);
            shader.SetInt("_PaletteCount", palette.Length);
            shader.SetVector("_Ground", Entry(p_settings.GroundColor).linear);
            shader.SetVector("_Sky", skyColor.linear);
            shader.SetInt("_Band", band ? 1 : 0);
            shader.SetFloat("_BandPixels", Mathf.Max(p_settings.HorizonBandHeight, 1));
            shader.SetFloat("_HorizonIndex", horizonIndex);
            shader.SetFloat("_SkyIndex", p_settings.SkyColor);
            int groups = 64;
            shader.Dispatch(kernel, groups, groups, 6);
        }
        for (int face = 0; face < 6; face++)
        {
            Graphics.CopyTexture(faces, face, 0, cube, face, 0);
        }
        faces.Release();
        Destroy(faces);
        return cube;
    }

    /// <summary>The palette sky as a cube map, with the lux its upper hemisphere casts.</summary>
    static Cubemap SkyCubemap(SceneModel.WorldSettings p_settings, Color[] p_palette, bool p_stepped, out float p_upperLux)
    {
        // Missing palettes and out-of-range indices read as grey here as well.
        Color Entry(int p_index)
        {
            return p_palette is null || p_index < 0 || p_index >= p_palette.Length ? Color.gray : p_palette[p_index];
        }

        Color skyColor = p_settings.DrawSky ? Entry(p_settings.SkyColor) : Color.black;
        Color groundColor = Entry(p_settings.GroundColor);
        bool band = p_settings.DrawSky && p_settings.HorizonBand && p_settings.HorizonBandHeight > 0;
        float bandPixels = Mathf.Max(p_settings.HorizonBandHeight, 1);
        // Same default horizon index as the GPU gradient, so both skies band alike.
        int horizonIndex = p_settings.HorizonIndex >= 0 ? p_settings.HorizonIndex : p_settings.GroundColor - 1;

        // The colour for a view direction's height: ground below, a palette band above the horizon.
        Color At(float p_y)
        {
            if (p_y < 0f)
            {
                return groundColor.linear;
            }
            if (!band)
            {
                return skyColor.linear;
            }
            // The band position is the tangent of the elevation scaled by 160 over the band
            // height: with a 16-pixel band, a tangent of 0.05 gives t 0.5, halfway from the
            // horizon index to the sky index. Straight up reads as fully sky.
            float horizontal = Mathf.Sqrt(Mathf.Max(1f - p_y * p_y, 0f));
            float t = horizontal <= 0f ? 1f : Mathf.Clamp01(p_y / horizontal * 160f / bandPixels);
            float index = Mathf.Lerp(horizonIndex, p_settings.SkyColor, t);
            int low = Mathf.FloorToInt(index);
            // Stepped skies use the floored palette index; smooth ones blend the two neighbouring
            // entries by the fraction.
            return p_stepped ? Entry(low).linear : Color.Lerp(Entry(low), Entry(low + 1), index - low).linear;
        }

        Cubemap cube = new Cubemap(SkyFaceSize, TextureFormat.RGBAHalf, false)
        {
            name = "World Sky",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear,
        };
        Color[] pixels = new Color[SkyFaceSize * SkyFaceSize];
        for (int face = 0; face < 6; face++)
        {
            for (int row = 0; row < SkyFaceSize; row++)
            {
                float v = 1f - 2f * (row + 0.5f) / SkyFaceSize;
                for (int col = 0; col < SkyFaceSize; col++)
                {
                    float u = 2f * (col + 0.5f) / SkyFaceSize - 1f;
                    // Faces 2 and 3 are +Y and -Y in Unity's cube face order; on the side faces
                    // the vertical component of the normalised direction through the texel is v
                    // over the length of (u, v, 1), with row 0 at the top.
                    float y = face switch
                    {
                        2 => 1f,
                        3 => -1f,
                        _ => v / Mathf.Sqrt(u * u + v * v + 1f),
                    };
                    pixels[row * SkyFaceSize + col] = At(y);
                }
            }
            cube.SetPixels(pixels, (CubemapFace)face);
        }
        cube.Apply(false, true);

        // Integrates luminance times the cosine of the zenith angle over the upper hemisphere in
        // 256 elevation rings; a uniform sky of luminance L sums to pi times L, the same pi the
        // gradient branch uses.
        const int steps = 256;
        const float step = Mathf.PI * 0.5f / steps;
        float upperLux = 0f;
        for (int k = 0; k < steps; k++)
        {
            float elevation = (k + 0.5f) / steps * Mathf.PI * 0.5f;
            Color color = At(Mathf.Sin(elevation));
            upperLux += Luminance(color) * Mathf.Sin(elevation) * Mathf.Cos(elevation) * 2f * Mathf.PI * step;
        }
        p_upperLux = upperLux;
        return cube;
    }

    /// <summary>
    /// Unhooks the caustics handler, clears the shared ambient floor global, removes and destroys
    /// the profile, and releases each sky source and texture.
    /// </summary>
    void OnDestroy()
    {
        CausticsConfig.Changed -= CausticsChanged;
        SetAmbientFloor(0f);
        SharedVolume.Remove(profile);
        SharedVolume.Destroy(profile);
        profile = null;
        caustics?.Release();
        caustics = null;
        dome?.Release();
        dome = null;
        pvrSky?.Release();
        pvrSky = null;
        matroxSky?.Release();
        matroxSky = null;
        if (skyMap)
        {
            Destroy(skyMap);
        }
        ReleaseGradientMap();
    }

    /// <summary>Aims the sun along the world's light direction for a fixed phase: low and warm at
    /// dawn and dusk, dim and blue at night.</summary>
    void ApplySun(SceneModel.WorldSettings p_settings, int p_phase)
    {
        // Dawn and dusk fix the elevation at 8 degrees with 35% of dayLux and a warm tint; night
        // and infrared raise it to at least 30 degrees with nightLux and a blue tint; day keeps
        // the world light's elevation at dayLux. The final clamp holds 2..89, so a day light at 1
        // degree sits at 2.
        if (!sun)
        {
            return;
        }
        Vector3 direction = p_settings.HasLight && p_settings.Light.sqrMagnitude > 0f
            ? p_settings.Light.normalized
            : Quaternion.Euler(50f, -30f, 0f) * Vector3.back;
        float azimuth = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
        float elevation = Mathf.Asin(Mathf.Clamp(direction.y, -1f, 1f)) * Mathf.Rad2Deg;

        float lux = dayLux;
        Color color = Color.white;
        switch (p_phase)
        {
            case 0:
            case 2:
                elevation = 8f;
                lux = dayLux * 0.35f;
                color = new Color(1f, 0.72f, 0.5f);
                break;
            case 3:
            case 4:
                elevation = Mathf.Max(elevation, 30f);
                lux = nightLux;
                color = new Color(0.65f, 0.75f, 1f);
                break;
        }
        if (p_settings.HasLight && p_settings.Directional == 0)
        {
            lux *= 0.6f;
        }
        elevation = Mathf.Clamp(elevation, 2f, 89f);
        sun.transform.rotation = Quaternion.Euler(elevation, azimuth + 180f, 0f);
        sun.color = color;
        sun.intensity = lux;
    }

    /// <summary>True where the ground draws with the ground catcher material.</summary>
    static bool InvisibleGround => AssetSource.World.Game == MechWarriorGame.MW2
        ? AssetSource.World.Edition == GameEdition.DOS
        : !MercsGround && (AssetSource.World.Edition == GameEdition.DOS
            || AssetSource.World.Edition == GameEdition.WINDOWS
            || AssetSource.World.Edition == GameEdition.POWERPC
            || AssetSource.World.Edition == GameEdition.PLAYSTATION);

    /// <summary>
    /// Mercs on DOS is treated separately for ground visibility, ground texture slot and ground
    /// period.
    /// </summary>
    static bool MercsGround => AssetSource.World.Edition == GameEdition.DOS
        && AssetSource.World.Game == MechWarriorGame.MERCS;

    /// <summary>
    /// The ground object is created once and reused. It draws with the catcher material only where
    /// InvisibleGround holds and the catcher shader loads, otherwise with the lit material. Arena
    /// prefixes drop the texture so the ground keeps its palette colour.
    /// </summary>
    void ApplyGround(SceneModel.WorldSettings p_settings, Color[] p_palette, SceneLoad p_textures, string p_prefix)
    {
        if (!ground)
        {
            ground = CreateGround();
        }
        ground.SetActive(p_settings.DrawGround && !blackSky);
        GroundPlane = ground.transform;
        ground.GetComponent<MeshRenderer>().enabled = true;
        ground.GetComponent<MeshRenderer>().sharedMaterial =
            InvisibleGround && GroundCatcher() ? groundCatcher : groundLit;

        Material material = groundLit;
        Texture2D diffuse = GroundTexture(p_textures, out string cel);

        // Arenas draw their own floor, so the ground keeps its palette color.
        if (SoccerArena.IsArena(p_prefix))
        {
            diffuse = null;
        }

        float tile = GroundTile(p_prefix);
        // The sky ground's tiling gives the period directly: a ground max of 1000 with a tile of
        // 64 gives 1000 * 512 / 64 / 100 = 80.
        float skyTile = skyGround is not null && skyGround.TileGround > 0f && skyGround.GroundMax > 0f
            ? skyGround.GroundMax * 4f * 128f / skyGround.TileGround / 100f
            : 0f;
        MeshFilter filter = ground.GetComponent<MeshFilter>();
        if (filter.sharedMesh)
        {
            // The previous grid mesh is destroyed before a new one is built with the new period.
            Destroy(filter.sharedMesh);
        }
        // Without a sky-ground or Mercs period the texture repeats tile times across the ground's
        // width: a 1.6e7 half size with tile 50 gives 320000 / 50 = 6400; untextured, the period
        // is the full 320000.
        groundPeriod = GroundHalfSize * 2f / 100f /
            (diffuse ? tile : 1f);
        if (diffuse && skyTile > 0f)
        {
            groundPeriod = skyTile;
        }
        if (diffuse && MercsGround)
        {
            groundPeriod = MercsGroundPeriod(p_prefix, diffuse.width);
        }
        filter.sharedMesh = GroundGrid(groundPeriod);
        ground.transform.localPosition = Vector3.zero;
        SetGroundOffset(material, Vector2.zero);
        TextureOverrides.ResetWorld(material);
        // Ground: repeat-wrapped around the tracked camera.
        if (diffuse)
        {
            diffuse.wrapMode = TextureWrapMode.Repeat;
            material.SetTexture("_BaseColorMap", diffuse);
            material.SetColor("_BaseColor", Color.white);
            TextureOverrides.ApplyWorld(material, TextureOverrides.For(cel), diffuse);
            TextureOverrides.NoteGroundPeriod(groundPeriod);
            TextureOverrides.GroundFrost(material, groundPeriod);
        }
        else
        {
            material.SetTexture("_BaseColorMap", null);
            material.SetColor("_BaseColor", PaletteColor(p_palette, p_settings.GroundColor));
        }
        // The catcher mirrors the lit material's map and colour so both draw the same ground.
        if (groundCatcher)
        {
            groundCatcher.SetTexture("_BaseColorMap", material.GetTexture("_BaseColorMap"));
            groundCatcher.SetColor("_BaseColor", material.GetColor("_BaseColor"));
            groundCatcher.SetTextureOffset("_BaseColorMap", Vector2.zero);
        }
    }

    /// <summary>
    /// Created lazily and cached; returns null when the shader resource is absent, which keeps the
    /// lit material in use.
    /// </summary>
    Material GroundCatcher()
    {
        if (groundCatcher)
        {
            return groundCatcher;
        }
        Shader shader = Resources.Load<Shader>("Shaders/GroundCatcher");
        if (!shader)
        {
            return null;
        }
        groundCatcher = new Material(shader) { name = "Ground Catcher" };
        return groundCatcher;
    }

    /// <summary>Offsets every ground map in step, its normal map too.</summary>
    static void SetGroundOffset(Material p_material, Vector2 p_offset)
    {
        // Every world map gets the same offset, except the normal map, whose offset comes from
        // TextureOverrides.
        foreach (string map in TextureOverrides.WorldMaps)
        {
            p_material.SetTextureOffset(map, map == "_NormalMap"
                ? TextureOverrides.GroundNormalOffset(p_material, p_offset) : p_offset);
        }
    }

    /// <summary>
    /// Parented to this object so FollowCamera's snapping works in its frame; Titanium and GOLD put
    /// it on layer 6. The ground never casts shadows.
    /// </summary>
    GameObject CreateGround()
    {
        GameObject ground = new GameObject("Ground", typeof(MeshFilter), typeof(MeshRenderer));
        ground.transform.SetParent(transform, false);
        if (GameEditions.IsTitanium(AssetSource.World.Edition) || AssetSource.World.Edition == GameEdition.GOLD)
        {
            ground.layer = 6;
        }
        MeshRenderer renderer = ground.GetComponent<MeshRenderer>();
        groundLit = TextureOverrides.NewWorldMaterial(groundMaterial);
        renderer.sharedMaterial = groundLit;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        return ground;
    }

    /// <summary>Ground grid: fine inner cells around the origin, each ring of cells growing by
    /// <see cref="GroundCellGrowth"/> out to the ground's half size.</summary>
    static Mesh GroundGrid(float p_period)
    {
        // Grid lines start at 0 and grow outward symmetrically, each step 1.12 times the last: 25,
        // 53, 84.36 and so on, with the last clamped to the half size. A 160000 half size takes 59
        // steps a side, 119 lines and 14161 vertices, so 16-bit indices suffice there.
        float half = GroundHalfSize / 100f;
        List<float> xs = new List<float> { 0f };
        float step = GroundInnerCell;
        while (xs[xs.Count - 1] < half)
        {
            xs.Add(Mathf.Min(xs[xs.Count - 1] + step, half));
            xs.Insert(0, -xs[xs.Count - 1]);
            step *= GroundCellGrowth;
        }
        int n = xs.Count;
        Vector3[] vertices = new Vector3[n * n];
        Vector2[] uvs = new Vector2[n * n];
        Vector3[] normals = new Vector3[n * n];
        for (int row = 0; row < n; row++)
        {
            for (int col = 0; col < n; col++)
            {
                int i = row * n + col;
                vertices[i] = new Vector3(xs[col], 0f, xs[row]);
                // UVs are the local position over the period, so the texture stays continuous
                // across cells of different sizes.
                uvs[i] = new Vector2(xs[col] / p_period, xs[row] / p_period);
                normals[i] = Vector3.up;
            }
        }
        int[] triangles = new int[(n - 1) * (n - 1) * 6];
        int t = 0;
        for (int row = 0; row < n - 1; row++)
        {
            for (int col = 0; col < n - 1; col++)
            {
                int i = row * n + col;
                triangles[t++] = i;
                triangles[t++] = i + n + 1;
                triangles[t++] = i + 1;
                triangles[t++] = i;
                triangles[t++] = i + n;
                triangles[t++] = i + n + 1;
            }
        }
        Mesh mesh = new Mesh { name = "Ground" };
        mesh.indexFormat = n * n > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.normals = normals;
        mesh.triangles = triangles;
        mesh.RecalculateTangents();
        // Bounds span the whole flat grid with a nominal 1 unit of height.
        mesh.bounds = new Bounds(Vector3.zero, new Vector3(half * 2f, 1f, half * 2f));
        return mesh;
    }

    /// <summary>Snaps the ground to the inner cell grid around the camera and slides its UVs by
    /// the remainder of a tile, so the moving grid stays consistent with the fixed texture.</summary>
    void FollowCamera()
    {
        // The ground moves only when the camera crosses into another 25 m snap cell, and the UV
        // offset is the fractional number of periods moved: snapping to x 6425 with a period of
        // 6400 gives 0.0039. Called from LateUpdate.
        if (!ground || !ground.activeInHierarchy || groundPeriod <= 0f)
        {
            return;
        }
        Camera camera = Camera.main;
        if (!camera)
        {
            return;
        }
        // Snapping runs in the terrain's own coordinates.
        Vector3 eye = camera.transform.position;
        Transform parent = ground.transform.parent;
        if (parent)
        {
            eye = parent.InverseTransformPoint(eye);
        }
        float x = Mathf.Round(eye.x / GroundInnerCell) * GroundInnerCell;
        float z = Mathf.Round(eye.z / GroundInnerCell) * GroundInnerCell;
        Vector3 snapped = new Vector3(x, 0f, z);
        if (ground.transform.localPosition == snapped)
        {
            return;
        }
        ground.transform.localPosition = snapped;
        // The texture repeats every whole tile; only the remainder offsets it.
        float nx = x / groundPeriod;
        float nz = z / groundPeriod;
        Vector2 offset = new Vector2(nx - Mathf.Floor(nx), nz - Mathf.Floor(nz));
        SetGroundOffset(groundLit, offset);
        if (groundCatcher)
        {
            groundCatcher.SetTextureOffset("_BaseColorMap", offset);
        }
    }

    /// <summary>The texture slot the ground's texture is read from.</summary>
    static int GroundIndex => !GameEditions.IsTitanium(AssetSource.World.Edition) && AssetSource.World.Edition != GameEdition.GOLD && !MercsGround ? 8 : 74;

    /// <summary>The ground texture's period from the SKYGND.PAR line whose mission matches the
    /// prefix's first four characters, falling back to a 5000 tile over a 320000 ground.</summary>
    static float MercsGroundPeriod(string p_prefix, int p_texels)
    {
        // The first line whose mission matches the prefix's first four characters decides; a match
        // with a non-positive tile or max keeps the defaults. The file's ground max is doubled.
        // Defaults with a 256-texel texture give 320000 * 256 / 5000 / 100 = 163.84; a line with
        // ground_max 80000, tile_ground 2500 and 128 texels gives 81.92.
        float mission = 5000f;
        float groundMax = 320000f;
        string[] lines = AssetSource.World.ReadLines("SKYGND.PAR");
        if (!string.IsNullOrEmpty(p_prefix) && p_prefix.Length >= 4 && lines is not null)
        {
            foreach (string line in lines)
            {
                string name = null;
                int tile = 0;
                int max = 0;
                foreach (string pair in line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    if (eq >= 0)
                    {
                        string key = pair.Substring(0, eq);
                        string value = pair.Substring(eq + 1);
                        if (key == "mission")
                        {
                            name = value.Length > 4 ? value.Substring(0, 4) : value;
                        }
                        else if (key == "tile_ground")
                        {
                            int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out tile);
                        }
                        else if (key == "ground_max")
                        {
                            int.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out max);
                        }
                    }
                }
                if (name is not null && string.Compare(p_prefix, 0, name, 0, 4,
                    System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    if (tile <= 0 || max <= 0)
                    {
                        break;
                    }
                    mission = tile;
                    groundMax = max * 2f;
                    break;
                }
            }
        }
        return groundMax * p_texels / mission / 100f;
    }

    /// <summary>
    /// Returns frame 0 of the first container that has a texture in the ground slot; its name comes
    /// from the texture reference, falling back to the frame's texture name.
    /// </summary>
    static Texture2D GroundTexture(SceneLoad p_textures, out string p_cel)
    {
        p_cel = null;
        if (!p_textures || p_textures.textures is null)
        {
            return null;
        }
        foreach (BWDTextureContainer container in p_textures.textures)
        {
            if (container.Textures is not null &&
                container.Textures.TryGetValue(BWDTextureContainer.FaceSlot(GroundIndex), out BWDTextureID id) &&
                id.Frames is not null && id.Frames.Count > 0)
            {
                Texture2D texture = id.Frames[0].TextureReference.texture;
                if (texture)
                {
                    p_cel = id.Frames[0].TextureReference.name ?? id.Frames[0].TextureName;
                    return texture;
                }
            }
        }
        return null;
    }

    static float GroundTile(string p_prefix)
    {
        // Matched on the SKYGND.PAR line's mission, by its first four characters.
        string[] lines = AssetSource.World.ReadLines("SKYGND.PAR");
        // Prefixes shorter than four characters never match below and fall through to the default.
        if (string.IsNullOrEmpty(p_prefix) || lines is null)
        {
            return DefaultGroundTile;
        }
        foreach (string line in lines)
        {
            string name = null;
            float tile = DefaultGroundTile;
            foreach (string pair in line.Split(new[] { ' ', '\t' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq >= 0)
                {
                    string key = pair.Substring(0, eq);
                    string value = pair.Substring(eq + 1);
                    if (key == "mission")
                    {
                        name = value.Length > 4 ? value.Substring(0, 4) : value;
                    }
                    else if (key == "tile_ground")
                    {
                        float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tile);
                    }
                }
            }
            if (name is not null && p_prefix.Length >= 4 &&
                string.Compare(p_prefix, 0, name, 0, 4, System.StringComparison.OrdinalIgnoreCase) == 0)
            {
                return tile;
            }
        }
        return DefaultGroundTile;
    }

    /// <summary>
    /// The camera follow and eye-dependent sky updates run every frame. The sky reach check runs at
    /// most every 0.25 s of unscaled time and stops once it succeeds for the current apply.
    /// </summary>
    void LateUpdate()
    {
        FollowCamera();
        caustics?.Update();
        pvrSky?.Update(EyePosition());
        matroxSky?.Update(EyePosition());
        if (dome is not null)
        {
            float eyeHeight = EyeHeight();
            dome.Clear = DomeClear(eyeHeight);
            dome.Update(eyeHeight);
        }
        if (skyReached || (!world) || !world.Sky || Time.unscaledTime < nextSkyCheck)
        {
            return;
        }
        nextSkyCheck = Time.unscaledTime + 0.25f;
        Camera camera = Camera.main;
        if (!camera)
        {
            return;
        }
        // Zero-size renderer bounds are skipped so they cannot pull the union toward the origin.
        bool any = false;
        Bounds bounds = default;
        foreach (Renderer renderer in world.Sky.GetComponentsInChildren<Renderer>())
        {
            if (renderer.bounds.size == Vector3.zero)
            {
                continue;
            }
            if (!any)
            {
                bounds = renderer.bounds;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
            any = true;
        }
        if (!any)
        {
            return;
        }
        // The far clip is extended to reach past the sky's renderers.
        float distance = Vector3.Distance(camera.transform.position, bounds.center) + bounds.extents.magnitude;
        WorldFarPlane.ExtendClip(camera, distance * 1.1f);
        WorldFade.Exclude(world.Sky);
        skyReached = true;
        if (caustics is not null && caustics.ApplyFog())
        {
            SharedVolume.Commit(profile);
        }
    }

    /// <summary>
    /// Starts at -1 so the first comparison in OnValidate differs from any real value.
    /// </summary>
    float appliedDomeNits = -1f;

    /// <summary>The slider values last applied, so OnValidate reapplies only what changed.</summary>
    float appliedWhiteLux = -1f;
    float appliedFogDistance = -1f;

    /// <summary>
    /// Acts only in play mode after an apply that built a dome with sky ground settings. A changed
    /// fog distance rebuilds fog in the same order Apply uses. A changed white lux relights from
    /// the sky ground unless skyLights is 2 or an overlay sun is set, and refreshes the dome
    /// ambient only when skyAmbient is 0 and no overlay sky lux is set.
    /// </summary>
    void OnValidate()
    {
        if (!Application.isPlaying || profile is null)
        {
            return;
        }
        if (dome is null || skyGround is null)
        {
            // Wait for the mission's own apply.
            return;
        }
        if (appliedFogDistance != domeFogDistance)
        {
            appliedFogDistance = domeFogDistance;
            ApplySkyGroundFog();
            CaptureFog();
            ApplyMissionFog();
            caustics?.RetakeFog();
            ApplyWorldFar();
        }
        if (appliedWhiteLux != domeWhiteLightLux)
        {
            appliedWhiteLux = domeWhiteLightLux;
            // Never over a mission's own sun.
            if (GraphicsConfig.Current.skyLights != 2
                && !(mission?.HasSun ?? false))
            {
                ApplySkyGroundLights(domePhase);
            }
            if (GraphicsConfig.Current.skyAmbient == 0 && (mission?.SkyLux ?? 0f) <= 0f)
            {
                Color ambient = dome.Infrared
                    ? SkyGroundSettings.InfraredRamp(skyGround.Ambient, false) : skyGround.Ambient;
                domeAmbientLux = WhiteLightLux * Luminance(ambient);
                SetDomeAmbient(domeAmbientLux);
            }
        }
        if (appliedDomeNits != DomeMultiplier)
        {
            appliedDomeNits = DomeMultiplier;
            SetDomeAmbient(domeAmbientLux);
        }
        SharedVolume.Commit(profile);
    }

    /// <summary>
    /// Ground tile fallback and the smallest fog height.
    /// </summary>
    private const float DefaultGroundTile = 50f;
    /// <summary>
    /// The smallest grid cell and the snap step FollowCamera uses.
    /// </summary>
    private const float GroundInnerCell = 25f;
    private const float GroundCellGrowth = 1.12f;
    /// <summary>
    /// Matches the infrared phase index.
    /// </summary>
    public const int Infrared = 4;

    /// <summary>
    /// The scene's directional light; it may be unassigned, which most methods check before
    /// touching it.
    /// </summary>
    [SerializeField] private Light sun;
    /// <summary>
    /// Direct sun levels in lux for day and night; dawn and dusk take 35% of dayLux.
    /// </summary>
    [SerializeField] private float dayLux = 20000f;
    [SerializeField] private float nightLux = 0.5f;
    /// <summary>
    /// Sky lux for multiplier mode, chosen by PhaseSkyLux.
    /// </summary>
    [SerializeField] private float daySkyLux = 15000f;
    [SerializeField] private float nightSkyLux = 2f;
    /// <summary>
    /// Sky lux for lux mode, chosen by LuxSkyLux.
    /// </summary>
    [SerializeField] private float luxDaySky = 20000f;
    [SerializeField] private float luxTwilightSky = 2000f;
    [SerializeField] private float luxNightSky = 2f;
    [SerializeField] private VolumeProfile skyProfile;
    [SerializeField, Range(0f, 20000f)] private float domeWhiteLightLux = 10000f;
    [SerializeField, Range(0f, 50000f)] private float domeFogDistance = 15000f;
    [SerializeField] private Material groundMaterial;
    /// <summary>
    /// Divisor in multiplier mode; lux mode applies its upper value directly.
    /// </summary>
    private float skyUpperLux = 1f;

    private GameObject ground;
    /// <summary>
    /// Static, so it holds the ground of whichever instance last ran ApplyGround.
    /// </summary>
    public static Transform GroundPlane;
    private float groundPeriod;
    private VolumeProfile profile;
    private Cubemap skyMap;
    /// <summary>The mission board this lighting was built for.</summary>
    private SceneModel world;
    private bool skyReached;
    private bool simulating;
    private bool recordSun;
    /// <summary>The phase the sky is showing.</summary>
    private int sunPhase;
    private UnderwaterCaustics caustics;
    private string applyPrefix;
    private bool blackSky;
    private static Cubemap blackCube;
    /// <summary>
    /// Simulation start in seconds of the day; elapsedSeconds is a double so long runs keep their
    /// precision.
    /// </summary>
    private int clockStart;
    private int dayOfYear;
    private float lastClock;
    private double elapsedSeconds;
    /// <summary>
    /// Set by SetLuxMode, cleared by the gradient sky branch.
    /// </summary>
    private bool skyLuxMode;
    private SkyGroundSettings skyGround;
    private SkyDome dome;
    private SceneModel domeWorld;
    private Light fill;
    private PvrSky pvrSky;
    private MatroxSky matroxSky;
    private int domePhase;
    private float domeAmbientLux;
    private SceneModel hiddenWorld;
    /// <summary>
    /// The mission's overlay entry; null until ApplyMissionLighting loads one or an editor method
    /// creates it.
    /// </summary>
    private MissionLighting.Entry mission;
    private string missionPrefix;
    /// <summary>
    /// Base fog values from CaptureFog; ApplyMissionFog and the reset methods restore them.
    /// </summary>
    private bool baseFogOn;
    private float baseFogPath;
    private float baseFogHeight;
    private float baseFogFar;
    private FogColorMode baseFogColorMode;
    private Color baseFogColor;
    /// <summary>
    /// Base sun and sky values from CaptureLighting; ApplySun and ApplySky fall back to them.
    /// </summary>
    private Quaternion baseSunRotation;
    private Color baseSunColor;
    private float baseSunLux;
    private float baseSkyLux;
    private bool baseFillOn;
    /// <summary>Fog far, in meters -- the fog range and the camera clip's basis.</summary>
    private float fogFar;
    /// <summary>
    /// The far value last set, reused when a caustics change leaves the view distance alone.
    /// </summary>
    private float worldFar;
    private const bool ForceAmbientFromSky = true;
    /// <summary>Face size of the palette sky cube.</summary>
    private const int SkyFaceSize = 128;
    /// <summary>Face size of the compute-built gradient sky.</summary>
    private const int GradientFaceSize = 512;

    /// <summary>The gradient sky's cube map (see ApplySky).</summary>
    private RenderTexture gradientMap;

    /// <summary>
    /// Divided by 100 in the grid, giving a half size of 1e6 for Titanium and GOLD and 160000 for
    /// the rest.
    /// </summary>
    private static float GroundHalfSize =>
        GameEditions.IsTitanium(AssetSource.World.Edition) || AssetSource.World.Edition == GameEdition.GOLD
            ? 1e8f : 1.6e7f;

    private Material groundLit;
    private Material groundCatcher;
    private float nextSkyCheck;

    /// <summary>
    /// Global shader property that SetAmbientFloor writes and OnDestroy resets to zero.
    /// </summary>
    private static readonly int AmbientFloorId = Shader.PropertyToID("_MekAmbientFloor");
}
