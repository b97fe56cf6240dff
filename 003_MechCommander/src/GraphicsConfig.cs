/*
 * Keeps one set of graphics settings, applies it to the display, to HDRP volume profiles, and to
 * cameras and directional lights. Current loads the JSON file lazily or falls back to defaults.
 * Save copies the settings, writes them and then runs Apply. Apply sets the screen, frame pacing
 * and HDR, then rebuilds the shared volume, the lights and the cameras, in that order. A scene
 * brightness in lux, set from outside, drives the fixed exposure and a night tint. Map cameras get
 * a second volume of their own. ResetStatics drops the settings, both profiles and the map camera
 * set, so the next game starts fresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;

/// <summary>
/// Graphics settings: stored per game, applied to the screen, the render volumes and every
/// camera and light.
///
/// Effect choices run in one direction: off is 0, and a higher number is a stronger effect.
/// Only the sky order is its own — "sky or ambient" and "light record" have no strength to rank.
/// </summary>
public static class GraphicsConfig
{
  /// <summary>
  /// Effect levels, stored in Settings.reflections, globalIllumination and occlusion; each value is
  /// also an index into EffectNames.
  /// </summary>
  public const int EffectOff = 0;
  public const int EffectScreenSpace = 1;
  public const int EffectRayTraced = 2;

  /// <summary>
  /// Three with the current EffectNames, so valid levels run 0 to 2.
  /// </summary>
  public static int EffectCount => EffectNames.Length;

  /// <summary>Whether the level takes its light from the sky settings.</summary>
  public const int SkyAmbientScaled = 0;
  public const int SkyAmbientFromSky = 1;

  /// <summary>What the level's light data contributes alongside them.</summary>
  public const int SkyLightsBoth = 0;
  /// <summary>
  /// Sky light values index SkyLightNames in the same order.
  /// </summary>
  public const int SkyLightsSun = 1;
  public const int SkyLightsRecord = 2;

  public const int SkyStyleOriginal = 0;
  public const int SkyStyleSmooth = 1;

  /// <summary>
  /// ApplyTonemap picks ACES only for TonemapAces; every other value renders Neutral.
  /// </summary>
  public const int TonemapNeutral = 0;
  public const int TonemapAces = 1;

  /// <summary>All current builds carry the ray tracing path.</summary>
  public const bool RayTracingAvailable = true;

  /// <summary>
  /// Returns the stored level unchanged, so a stored ray traced level always renders ray traced.
  /// </summary>
  public static int ApplicableEffect(int p_value)
  {
    return p_value;
  }

  /// <summary>The lowest fixed exposure, EV100, however dark the scene is.</summary>
  public const float NightVisionFloorEv = 5f;

  /// <summary>Background lux where the night tint starts, and where it is complete.</summary>
  private const float PurkinjeStartLux = 3f;
  private const float PurkinjeFullLux = 0.1f;
  /// <summary>
  /// Saturation at full night tint; it scales with the tint amount, so half tint gives -40.
  /// </summary>
  private const float PurkinjeSaturation = -80f;

  /// <summary>The exposure the world is shown at: the metered one, floored.</summary>
  public static float FixedExposureEv =>
    Mathf.Max(MeterEv, NightVisionFloorEv);

  /// <summary>The exposure metered from the scene's light.</summary>
  private static float MeterEv => Mathf.Log(Mathf.Max(sceneLux, 0.01f) * 100f / 250f, 2f);

  /// <summary>Background brightness in lux — the scene's own once a level has settled in.</summary>
  public static float SceneLux => sceneLux;

  /// <summary>
  /// The starting value meters to log2(15000 × 100 / 250) = log2(6000), about 12.55 EV, well above
  /// the 5 EV floor; 10 lux would meter 2 EV and be floored to 5.
  /// </summary>
  private static float sceneLux = 15000f;

  /// <summary>
  /// Re-runs the volume only once a profile exists; before that the value just waits for the first
  /// ApplyVolume. It re-applies Current, so a previewed but unsaved change gives way to the saved
  /// settings.
  /// </summary>
  public static void SetSceneLux(float p_lux)
  {
    sceneLux = p_lux;
    if (overrides != null)
      ApplyVolume(Current);
  }

  /// <summary>Cameras that show the map; they get their own volume and no bloom.</summary>
  private static readonly HashSet<Camera> mapCameras = new HashSet<Camera>();

  /// <summary>
  /// The camera sees layer 0 plus MapVolumeLayer, so it picks up the map volume. Registering it in
  /// mapCameras makes every later ApplyCamera keep bloom off. The map volume is built on first use
  /// and refreshed before the camera is set up.
  /// </summary>
  public static void MarkMapCamera(Camera p_camera, HDAdditionalCameraData p_data)
  {
    mapCameras.Add(p_camera);
    p_data.volumeLayerMask = (1 << MapVolumeLayer) | 1;
    SetFrame(p_data, FrameSettingsField.Bloom, false);
    EnsureMapVolume();
    ApplyMapVolume();
    ApplyCamera(p_camera);
  }

  /// <summary>Whether the screen can show HDR.</summary>
  public static bool HdrAvailable => HDROutputSettings.main.available;

  /// <summary>On only when both the setting and the screen agree.</summary>
  public static bool HdrActive => Current.hdr && HdrAvailable;

  public static string FilePath => GameFiles.SimFile("graphics.json");

  private static Settings current;

  /// <summary>
  /// Loads on first read: the file if it exists and parses, otherwise Defaults, which are not
  /// written to disk.
  /// </summary>
  public static Settings Current
  {
    get
    {
      if (current == null)
        current = Load() ?? Defaults();
      return current;
    }
  }

  /// <summary>
  /// Forget the loaded settings so the next read loads them from disk afresh, and nothing
  /// the last game stored stays in effect.
  /// </summary>
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
  private static void ResetStatics()
  {
    // GameReset.ForgetGame also calls this between games. Nulling both profiles makes the next
    // ApplyVolume and MarkMapCamera build new ones, and sceneLux returns to its initial 15000.
    current = null;
    hooked = false;
    overrides = null;
    mapOverrides = null;
    mapCameras.Clear();
    sceneLux = 15000f;
  }

  /// <summary>
  /// Passes false for p_screen, so at startup the resolution and window mode change only if a
  /// settings file exists.
  /// </summary>
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
  private static void ApplyAtStart()
  {
    Apply(Current, false);
  }

  /// <summary>
  /// Takes the display's current resolution and the quality level's vSync; every other field keeps
  /// its initializer.
  /// </summary>
  private static Settings Defaults()
  {
    var l_resolution = Screen.currentResolution;
    return new Settings
    {
      width = l_resolution.width,
      height = l_resolution.height,
      vSync = QualitySettings.vSyncCount > 0,
    };
  }

  /// <summary>
  /// A missing file returns null without a warning. IO, access and argument errors are logged and
  /// also return null, and Current then uses Defaults.
  /// </summary>
  private static Settings Load()
  {
    try
    {
      if (!File.Exists(FilePath))
        return null;
      return JsonUtility.FromJson<Settings>(File.ReadAllText(FilePath));
    }
    catch (Exception l_exception) when (l_exception is IOException ||
                                        l_exception is UnauthorizedAccessException ||
                                        l_exception is ArgumentException)
    {
      Debug.LogWarning($"GraphicsConfig: {FilePath} could not be read: {l_exception.Message}");
      return null;
    }
  }

  /// <summary>
  /// Stores a copy, so later edits to p_settings by the caller do not reach Current. A failed write
  /// is only logged, and the settings are still applied.
  /// </summary>
  public static void Save(Settings p_settings)
  {
    current = p_settings.Clone();

    try
    {
      File.WriteAllText(FilePath, JsonUtility.ToJson(current, true));
    }
    catch (Exception l_exception) when (l_exception is IOException ||
                                        l_exception is UnauthorizedAccessException)
    {
      Debug.LogWarning($"GraphicsConfig: {FilePath} could not be written: {l_exception.Message}");
    }

    Apply(current, true);
  }

  /// <summary>
  /// Resolutions worth offering, widest first.
  /// </summary>
  public static List<Vector2Int> Resolutions()
  {
    // One entry per width and height, so refresh rate variants collapse into one.
    var l_resolutions = new List<Vector2Int>();
    foreach (var l_resolution in Screen.resolutions)
    {
      var l_size = new Vector2Int(l_resolution.width, l_resolution.height);
      if (!l_resolutions.Contains(l_size))
        l_resolutions.Add(l_size);
    }

    var l_current = Screen.currentResolution;
    var l_size_ = new Vector2Int(l_current.width, l_current.height);
    // The current size is added if the list lacks it, so the active resolution can always be
    // offered.
    if (!l_resolutions.Contains(l_size_))
      l_resolutions.Add(l_size_);

    // Wider first, then taller: 1920×1080, 2560×1440 and 1920×1200 sort to 2560×1440, 1920×1200,
    // 1920×1080.
    l_resolutions.Sort((a, b) => b.x == a.x ? b.y.CompareTo(a.y) : b.x.CompareTo(a.x));
    return l_resolutions;
  }

  private static void Apply(Settings p_settings, bool p_screen)
  {
    // With no file and no explicit save, the window is left as the player launched it.
    if (p_screen || File.Exists(FilePath))
    {
      var l_mode = p_settings.mode == WindowMode.Exclusive
        ? FullScreenMode.ExclusiveFullScreen
        : p_settings.mode == WindowMode.Windowed
          ? FullScreenMode.Windowed
          : FullScreenMode.FullScreenWindow;

      // A width or height of 0 skips the resolution change, and the editor never resizes.
      if (p_settings.width > 0 && p_settings.height > 0 && !Application.isEditor)
        Screen.SetResolution(p_settings.width, p_settings.height, l_mode);
    }

    QualitySettings.vSyncCount = p_settings.vSync ? 1 : 0;
    // A frame cap of -1 leaves Unity's platform default rate.
    Application.targetFrameRate = p_settings.frameCap;

    // Hooks once per reset cycle. Scene loads re-apply lights and cameras to the new scene's
    // objects, and dynamic resolution reads Current.renderScale as a percentage each time it asks.
    if (!hooked)
    {
      hooked = true;
      SceneManager.sceneLoaded += (scene, mode) =>
      {
        ApplyLights();
        ApplyCameras();
      };
      DynamicResolutionHandler.SetDynamicResScaler(() => Current.renderScale,
                                                   DynamicResScalePolicyType.ReturnsPercentage);
    }

    // hdrRequested remembers an earlier request to enter HDR, so turning HDR off asks to leave it.
    // A request is sent only when the display's HDR state differs from the setting.
    if (p_settings.hdr || hdrRequested)
    {
      if (HdrAvailable && HDROutputSettings.main.active != p_settings.hdr)
        HDROutputSettings.main.RequestHDRModeChange(p_settings.hdr);
      hdrRequested = p_settings.hdr;
    }

    ApplyVolume(p_settings);
    ApplyLights();
    ApplyCameras();
  }

  /// <summary>
  /// Shows a change immediately, without writing it or rebuilding the cameras.
  /// </summary>
  public static void Preview(Settings p_settings)
  {
    // Only the volume changes; cameras, lights, screen mode and render scale stay as Current has
    // them.
    ApplyVolume(p_settings);
  }

  private static bool hooked;

  private static bool hdrRequested;
  /// <summary>
  /// Null until the first ApplyVolume; SetSceneLux checks it to know whether there is a volume to
  /// update.
  /// </summary>
  private static VolumeProfile overrides;
  private static VolumeProfile mapOverrides;

  private static readonly Color PurkinjeTint = new Color(0.8f, 0.9f, 1f);

  /// <summary>
  /// Parallel to AcesPresets: index i shows AcesPresetNits[i] nits.
  /// </summary>
  public static readonly int[] AcesPresetNits = { 1000, 2000, 4000 };

  private static readonly HDRACESPreset[] AcesPresets =
  { HDRACESPreset.ACES1000Nits, HDRACESPreset.ACES2000Nits, HDRACESPreset.ACES4000Nits };

  /// <summary>
  /// Step tables for the settings screens. ApplyTonemap writes paperWhite, minNits and maxNits
  /// straight from Settings without snapping them to these.
  /// </summary>
  public static readonly float[] HighlightBoosts = { 1f, 1.5f, 2f, 3f, 4f, 6f, 8f, 12f, 16f };
  public static readonly float[] MinNitsSteps = { 0f, 0.005f, 0.01f, 0.02f, 0.05f, 0.1f, 0.2f, 0.5f, 1f };
  public static readonly float[] MaxNitsSteps =
  { 400f, 500f, 600f, 700f, 800f, 1000f, 1200f, 1400f, 1600f, 2000f, 2500f, 3000f, 4000f };
  public static readonly float[] PaperWhiteSteps =
  { 80f, 100f, 120f, 140f, 160f, 180f, 200f, 240f, 280f, 320f, 360f, 400f };

  /// <summary>
  /// Map cameras get a volume with only what their job needs: no bloom, and the metered
  /// exposure without the floor.
  /// </summary>
  private static void EnsureMapVolume()
  {
    // Built once and kept across scene loads. Priority 1002 is above the 1000 the main profile is
    // registered with, and only cameras whose volume mask includes MapVolumeLayer see it, even
    // though it is global.
    if (mapOverrides != null)
      return;

    mapOverrides = ScriptableObject.CreateInstance<VolumeProfile>();
    mapOverrides.name = "Satellite view";

    var l_object = new GameObject("Satellite view volume") { layer = MapVolumeLayer };
    UnityEngine.Object.DontDestroyOnLoad(l_object);
    var l_volume = l_object.AddComponent<Volume>();
    l_volume.isGlobal = true;
    l_volume.priority = 1002f;
    l_volume.sharedProfile = mapOverrides;
  }

  /// <summary>
  /// Uses MeterEv without the floor, so at 10 lux map cameras show 2 EV while the world is held at
  /// 5.
  /// </summary>
  private static void ApplyMapVolume()
  {
    if (mapOverrides == null)
      return;

    Get<Bloom>(mapOverrides).intensity.Override(0f);
    var l_exposure = Get<Exposure>(mapOverrides);
    l_exposure.mode.Override(ExposureMode.Fixed);
    l_exposure.fixedExposure.Override(MeterEv);
  }

  /// <summary>
  /// The profile is created and registered on first call. Each Get adds its component if missing,
  /// with no parameters overridden until an Override call. Commit publishes the finished profile.
  /// </summary>
  private static void ApplyVolume(Settings p_settings)
  {
    if (overrides == null)
    {
      overrides = ScriptableObject.CreateInstance<VolumeProfile>();
      overrides.name = "Graphics settings";
      SharedVolume.Add(overrides, 1000f, true);
    }

    var l_reflections = Get<ScreenSpaceReflection>();
    l_reflections.enabled.Override(p_settings.reflections != EffectOff);
    l_reflections.tracing.Override(ApplicableEffect(p_settings.reflections) == EffectRayTraced
      ? RayCastingMode.RayTracing
      : RayCastingMode.RayMarching);

    var l_recursive = Get<RecursiveRendering>();
    l_recursive.enable.Override(p_settings.Recursive);
    // Depth is clamped to 1–10, so a stored 0 still writes 1 here, while Recursive reports false
    // for it.
    l_recursive.maxDepth.Override(Mathf.Clamp(p_settings.recursiveDepth, 1, MaxRecursiveDepth));
    l_recursive.minSmoothness.Override(0.9f);
    l_recursive.rayLength.Override(RecursiveRayLength);
    int l_noRecursive = BandRenderer.NoRecursiveLayer;
    // Casts against every layer except BandRenderer's, for example all bits but bit 8 when that
    // layer is 8; a negative layer means all layers.
    l_recursive.layerMask.Override((LayerMask) (l_noRecursive >= 0 ? ~(1 << l_noRecursive) : ~0));
    RecursiveSurfaces.SetOn(p_settings.Recursive);
    WorldFade.SetAlpha(p_settings.alphaFade);

    var l_gi = Get<GlobalIllumination>();
    l_gi.enable.Override(p_settings.globalIllumination != EffectOff);
    l_gi.tracing.Override(ApplicableEffect(p_settings.globalIllumination) == EffectRayTraced
      ? RayCastingMode.RayTracing
      : RayCastingMode.RayMarching);

    var l_occlusion = Get<ScreenSpaceAmbientOcclusion>();
    // Only the tracing choice is set here; SSAO is switched on or off by the camera frame setting
    // in ApplyCamera.
    l_occlusion.rayTracing.Override(ApplicableEffect(p_settings.occlusion) == EffectRayTraced);

    Get<ContactShadows>().enable.Override(p_settings.contactShadows);

    Get<MotionBlur>().intensity.Override(p_settings.motionBlur && !MotionBlurLocked ? 0.5f : 0f);

    // Scales the default bloom by a 0–100 percentage: the default 50 gives 0.1, and 150 clamps to
    // 0.2.
    Get<Bloom>().intensity.Override(DefaultBloomIntensity *
                                    Mathf.Clamp(p_settings.bloomIntensity, 0, 100) / 100f);

    ApplyEyeAdaptation(p_settings);

    // The fixed exposure stands in whenever eye adaptation is off.
    var l_exposure = Get<Exposure>();
    // With eye adaptation on, this component is inactive and the fixed exposure below does not
    // apply.
    l_exposure.active = !p_settings.eyeAdaptation;
    l_exposure.mode.Override(ExposureMode.Fixed);
    l_exposure.fixedExposure.Override(FixedExposureEv);
    ApplyNightVision();
    ApplyMapVolume();
    ApplyTonemap(p_settings);

    SharedVolume.Commit(overrides);
  }

  /// <summary>
  /// Interpolates on log10 of lux and clamps to 0–1: 3 lux or more gives 0 and disables the
  /// component, 0.1 lux or less gives 1, and about 0.55 lux gives 0.5, meaning saturation -40 and a
  /// filter halfway to the tint.
  /// </summary>
  private static void ApplyNightVision()
  {
    // From none at 3 lux to full at 0.1 lux, on a log scale.
    float l_amount = Mathf.InverseLerp(Mathf.Log10(3f), Mathf.Log10(0.1f), Mathf.Log10(Mathf.Max(sceneLux, 1e-3f)));

    var l_color = Get<ColorAdjustments>();
    l_color.active = l_amount > 0f;
    l_color.saturation.Override(PurkinjeSaturation * l_amount);
    // Whites stay white at no amount, and move toward the tint as it grows.
    l_color.colorFilter.Override(Color.Lerp(Color.white, PurkinjeTint, l_amount));
  }

  private static void ApplyEyeAdaptation(Settings p_settings)
  {
    EyeAdaptationTuning.Create().SetActive(p_settings.eyeAdaptation);
  }

  /// <summary>
  /// The tonemapping component runs only when HDR is both requested and available; otherwise
  /// EnhancedView gets true and the HDR fields below are left untouched.
  /// </summary>
  private static void ApplyTonemap(Settings p_settings)
  {
    bool l_hdr = p_settings.hdr && HdrAvailable;
    var l_tonemapping = Get<Tonemapping>();
    l_tonemapping.active = l_hdr;
    EnhancedView.EnhancedTonemap(!l_hdr);
    if (!l_hdr)
      return;

    l_tonemapping.mode.Override(p_settings.tonemap == TonemapAces
      ? TonemappingMode.ACES
      : TonemappingMode.Neutral);

    // Out-of-range indices clamp to the table, so 5 selects the 4000 nit preset.
    l_tonemapping.acesPreset.Override(AcesPresets[Mathf.Clamp(p_settings.acesPreset, 0, AcesPresets.Length - 1)]);

    // Automatic detection is off so the stored paper white and nit limits apply as given.
    l_tonemapping.detectPaperWhite.Override(false);
    l_tonemapping.paperWhite.Override(p_settings.paperWhite);
    l_tonemapping.detectBrightnessLimits.Override(false);
    l_tonemapping.minNits.Override(p_settings.minNits);
    l_tonemapping.maxNits.Override(p_settings.maxNits);
  }

  private static T Get<T>() where T : VolumeComponent
  {
    return Get<T>(overrides);
  }

  /// <summary>
  /// Returns the profile's existing component, or adds one whose parameters start without
  /// overrides.
  /// </summary>
  private static T Get<T>(VolumeProfile p_profile) where T : VolumeComponent
  {
    if (!p_profile.TryGet<T>(out var l_component))
      l_component = p_profile.Add<T>(false);
    return l_component;
  }

  /// <summary>
  /// Applies the settings to every camera, inactive ones included.
  /// </summary>
  public static void ApplyCameras()
  {
    foreach (var l_camera in UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Include,
                                                                          FindObjectsSortMode.None))
      ApplyCamera(l_camera);
  }

  /// <summary>
  /// HDRP uses a custom frame value only if its mask bit is set, so the bit is set before the
  /// value.
  /// </summary>
  private static void SetFrame(HDAdditionalCameraData p_data, FrameSettingsField p_field, bool p_on)
  {
    p_data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint) (int) p_field] = true;
    p_data.renderingPathCustomFrameSettings.SetEnabled(p_field, p_on);
  }

  /// <summary>
  /// One edition check used by both the volume intensity and the camera frame setting, so motion
  /// blur stays off there whatever is stored.
  /// </summary>
  public static bool MotionBlurLocked => GameEditions.IsTitanium(GameFiles.Edition);

  public static void ApplyCamera(Camera p_camera)
  {
    // Scene view and preview cameras are skipped, and cameras with HdrCalibration are left
    // completely alone.
    if (p_camera == null || p_camera.cameraType != CameraType.Game)
      return;
    if (p_camera.TryGetComponent<HdrCalibration>(out _))
      return;

    var l_settings = Current;
    if (!p_camera.TryGetComponent<HDAdditionalCameraData>(out var l_data))
      l_data = p_camera.gameObject.AddComponent<HDAdditionalCameraData>();

    // Only a render scale under 100 lets the camera take part in dynamic resolution.
    p_camera.allowDynamicResolution = l_settings.renderScale < 100;

    l_data.antialiasing = l_settings.antialiasing switch
    {
      Antialiasing.Fxaa => HDAdditionalCameraData.AntialiasingMode.FastApproximateAntialiasing,
      Antialiasing.Smaa => HDAdditionalCameraData.AntialiasingMode.SubpixelMorphologicalAntiAliasing,
      Antialiasing.Taa => HDAdditionalCameraData.AntialiasingMode.TemporalAntialiasing,
      _ => HDAdditionalCameraData.AntialiasingMode.None,
    };

    // Under enhanced vision without outlining, only antialiasing and dynamic resolution are set;
    // frame settings keep what they had.
    if (Demech2.SystemSettings.EnhancedVisionOn && !EnhancedView.Outlining)
      return;

    l_data.customRenderingSettings = true;
    SetFrame(l_data, FrameSettingsField.SSR, l_settings.reflections != EffectOff);
    SetFrame(l_data, FrameSettingsField.TransparentSSR, l_settings.reflections != EffectOff);
    SetFrame(l_data, FrameSettingsField.SSGI, l_settings.globalIllumination != EffectOff);
    SetFrame(l_data, FrameSettingsField.SSAO, l_settings.occlusion != EffectOff);
    // Only what a picked technique needs — the unused path keeps the asset's default cost.
    SetFrame(l_data, FrameSettingsField.RayTracing, l_settings.UsesRayTracing);

    // Map cameras stay without bloom.
    SetFrame(l_data, FrameSettingsField.Bloom, l_settings.bloom && !mapCameras.Contains(p_camera));
    SetFrame(l_data, FrameSettingsField.ContactShadows, l_settings.contactShadows);
    SetFrame(l_data, FrameSettingsField.MotionBlur, l_settings.motionBlur && !MotionBlurLocked);
    SetFrame(l_data, FrameSettingsField.AtmosphericScattering, l_settings.fog);
  }

  /// <summary>
  /// Applies the shadow settings to every directional light.
  /// </summary>
  private static void ApplyLights()
  {
    // Unlike ApplyCameras, this search skips inactive objects.
    foreach (var l_light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
    {
      if (l_light.type == LightType.Directional)
        ApplyLight(l_light);
    }
  }

  public static void ApplyLight(Light p_light)
  {
    // Level 0 means off; levels 1–4 match ShadowNames "Low" to "Ultra" and map to shadow
    // resolution levels 0–3, so the default 3 uses level 2.
    int l_level = Current.shadows;

    // The level's own sun casts no shadows.
    bool l_sun = WorldEnvironment.Current != null && WorldEnvironment.Current.LightObjectSun == p_light;
    p_light.shadows = l_level > 0 && !l_sun ? LightShadows.Soft : LightShadows.None;

    if (!p_light.TryGetComponent<HDAdditionalLightData>(out var l_data))
      return;

    // Set on every directional light with HD data, even with shadows off; at level 0 the
    // resolution and ray traced flag keep their previous values.
    l_data.angularDiameter = SunAngularDiameter;
    if (l_level > 0)
    {
      l_data.SetShadowResolutionOverride(false);
      l_data.SetShadowResolutionLevel(l_level - 1);

      l_data.useRayTracedShadows = Current.rayTracedShadows;
    }
  }

  private const float SunAngularDiameter = 15f;

  /// <summary>
  /// The first entry, -1, is the no-cap choice and the Settings default.
  /// </summary>
  public static readonly int[] FrameCaps = { -1, 30, 60, 120, 144, 240 };

  /// <summary>
  /// Percentages; 100 turns dynamic resolution off for the camera.
  /// </summary>
  public static readonly int[] RenderScales = { 50, 67, 75, 85, 100 };

  public static readonly string[] ShadowNames = { "Off", "Low", "Medium", "High", "Ultra" };

  public static readonly string[] EffectNames = { "Off", "Ray marched", "Ray traced" };
  public static readonly string[] EffectAlphaNames = { "Dither", "Alpha" };
  public static readonly string[] DistanceFadeNames = { "Dither", "Alpha" };

  public static readonly float[] BloomSteps = { 0f, 10f, 20f, 30f, 40f, 50f, 60f, 70f, 80f, 90f, 100f };
  /// <summary>
  /// Texture sizes; Settings.skyDetail stores the size itself, not an index.
  /// </summary>
  public static readonly int[] SkyDetails = { 256, 512, 1024, 2048 };

  public static readonly string[] SkyAmbientNames = { "Scaled to amb", "From sky" };
  public static readonly string[] SkyLightNames = { "Sun and fill", "Sun only", "Light record" };
  public static readonly string[] SkyStyleNames = { "Original", "Smooth" };

  public static readonly string[] TonemapNames = { "Neutral", "ACES" };

  public const float DefaultBloomIntensity = 0.2f;

  public const int MaxRecursiveDepth = 10;
  private const float RecursiveRayLength = 100000f;
  private const int MapVolumeLayer = 31;

  /// <summary>
  /// Serialized with JsonUtility to FilePath. The field initializers are the defaults, and the int
  /// effect fields hold EffectOff..EffectRayTraced.
  /// </summary>
  [Serializable]
  public sealed class Settings
  {
    public int width;
    public int height;

    public WindowMode mode;
    /// <summary>
    /// -1 is FrameCaps[0], meaning no cap.
    /// </summary>
    public int frameCap = -1;
    public bool vSync = true;

    public int renderScale = 100;

    public Antialiasing antialiasing;

    public int shadows = 3;

    /// <summary>
    /// Ray traced reflections with depth 4 make Recursive true by default.
    /// </summary>
    public int reflections = (int)EffectRayTraced;
    public int recursiveDepth = 4;
    public int globalIllumination = EffectOff;
    public int occlusion = (int)EffectScreenSpace;

    public bool rayTracedShadows;
    public bool contactShadows;
    public bool motionBlur;

    public bool bloom = true;
    public int bloomIntensity = 50;
    public bool eyeAdaptation = true;

    public bool fog = true;
    public bool realisticExplosions;
    public bool additiveEffects = true;
    public bool alphaEffects;
    public bool caustics = true;
    public bool alphaFade;
    public bool simulateSun;

    public int skyAmbient = SkyAmbientScaled;
    public int skyLights = SkyLightsBoth;
    public int skyDetail = 512;
    public int skyStyle = SkyStyleSmooth;

    public bool hdr;

    public int tonemap = TonemapNeutral;
    public int acesPreset;
    public float highlightBoost = 2f;
    public float minNits = 0.005f;
    public float maxNits = 1000f;
    public float paperWhite = 200f;

    /// <summary>Recursive rendering rides on ray-traced reflections.</summary>
    public bool Recursive => reflections == EffectRayTraced && recursiveDepth > 0;

    /// <summary>
    /// Shadows count only when enabled: rayTracedShadows with shadows 0 adds nothing.
    /// </summary>
    public bool UsesRayTracing =>
      reflections == EffectRayTraced || globalIllumination == EffectRayTraced || occlusion == EffectRayTraced ||
      (rayTracedShadows && shadows > 0);

    /// <summary>
    /// Every field is a value type, so the shallow copy is fully independent.
    /// </summary>
    public Settings Clone()
    {
      return (Settings)MemberwiseClone();
    }
  }

  /// <summary>
  /// Borderless is 0, the default, and maps to FullScreenWindow in Apply.
  /// </summary>
  public enum WindowMode
  {
    Borderless,
    Exclusive,
    Windowed,
  }

  /// <summary>
  /// Off, and any value not listed, maps to no antialiasing in ApplyCamera.
  /// </summary>
  public enum Antialiasing
  {
    Off,
    Fxaa,
    Smaa,
    Taa,
  }
}
