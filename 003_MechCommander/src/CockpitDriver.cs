using System.Collections.Generic;
using Demech2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Drives the cockpit: the head-up display page over the eye camera's 3-D view, with the
/// simulation's cockpit run in LateUpdate and extra cameras for report panes and the
/// overhead map.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class CockpitDriver : MonoBehaviour, ICockpitView {

    private HudPage hud;
    private Demech2.Cockpit cockpit;
    private MechPilot mech;
    private CockpitCamera eye;
    private Camera eyeCamera;
    private bool cameraHooked;

    private readonly Dictionary<int, PaneCamera> paneCameras = new Dictionary<int, PaneCamera>();
    private readonly List<Renderer> hiddenRenderers = new List<Renderer>();

    private const int ScreenSlot = 0x4000_0000;

    public static CockpitDriver Attach(SceneModel p_world, MechPilot p_mech,
            CockpitCamera p_eye) {
        HudArt.UseArtResolution(HudSettings.ArtResolution);
        // This must run before the page and the cockpit are built, so each attach starts from a
        // clean state.
        Demech2.Dorcs.Reset();
        HudPage hud = HudPage.Create("Cockpit", HudArt.PageWidth, HudArt.PageHeight,
            500);
        CockpitDriver driver = hud.gameObject.AddComponent<CockpitDriver>();
        driver.hud = hud;
        driver.mech = p_mech;
        driver.eye = p_eye;
        driver.eyeCamera = (p_eye != null)
            ? p_eye.GetComponent<Camera>()
            : null;
        LightAmp.Attach(driver.eyeCamera);
        driver.cockpit = new MfdCockpit(hud, p_world, new CockpitMechRender(p_mech), driver) {
            RadarBackdrop = HudSettings.RadarBackdrop
        };
        return driver;
    }

    private void LateUpdate() {
        if (cockpit == null || mech == null) {
            return;
        }

        // Must be set before any of the drawing below and before cockpit.Frame reads it.
        Demech2.Cockpit.DeltaTime = Time.deltaTime;
        hud.Begin();
        if (SystemSettings.EnhancedVisionOn) {
            EnhancedVision.Draw(hud, eyeCamera);
        }
        if (CheatCodes.ShowBoundingSpheres) {
            EnhancedVision.DrawBoundingSpheres(hud, eyeCamera);
        }
        // The cockpit simulation steps only on frames that DorcsView reports as advancing. All
        // drawing still runs between Begin and End.
        bool advancing = DorcsView.Frame(hud, eyeCamera);
        if (advancing) {
            cockpit.Frame();
        }
        hud.End();

        // Satellite view: the eye camera only frames the head-up display then, so the picture
        // behind it never pans. Outside of that, a non-rendering eye camera would only cost
        // the screen clear and the blit of the texture it renders into.
        if (eyeCamera != null && advancing
                && eyeCamera.enabled == Demech2.Cockpit.IsSatelliteView) {
            eyeCamera.enabled = !Demech2.Cockpit.IsSatelliteView;
        }
        ReleaseIdlePaneCameras();
    }

    private void OnDestroy() {
        cockpit?.Release();
        ReleasePaneCameras();
    }

    /// <summary>Current eye position in game units.</summary>
    public Vector3 EyeUnits {
        get {
            return (eyeCamera != null)
                ? WorldSounds.ToUnits(eyeCamera.transform.position)
                : Vector3.zero;
        }
    }

    /// <summary>Current heading, in degrees.</summary>
    public float EyeHeading {
        get {
            return (eyeCamera != null)
                ? eyeCamera.transform.eulerAngles.y
                : 0.0f;
        }
    }

    /// <summary>Current roll, in degrees.</summary>
    public float EyeRoll {
        get {
            return (eyeCamera != null)
                ? eyeCamera.transform.eulerAngles.z
                : 0.0f;
        }
    }

    /// <summary>The unity camera behind the viewpoint.</summary>
    public Camera EyeCamera {
        get { return eyeCamera; }
    }

    /// <summary>The vertical field of view the viewpoint is using.</summary>
    public float VerticalFov {
        get { return (eyeCamera != null) ? eyeCamera.fieldOfView : 60.0f; }
    }

    /// <summary>The position of the eye's holder in game units, or the mech's own.</summary>
    public Vector3 EyeObjectUnits {
        get {
            Transform holder = (eye != null) ? eye.transform.parent : null;
            return (holder != null)
                ? WorldSounds.ToUnits(holder.position)
                : new Vector3(mech.Sim.Position.x, mech.Sim.ObjectY,
                    mech.Sim.Position.z);
        }
    }

    /// <summary>The ray the eye looks along, in game units.</summary>
    public bool AimRay(out Vector3 p_origin, out Vector3 p_direction) {
        p_origin = p_direction = Vector3.zero;
        if (eye == null || !eye.AimRay(out Vector3 l_origin, out Vector3 l_direction)) {
            return false;
        }

        p_origin = WorldSounds.ToUnits(l_origin);
        Vector3 l_ahead = WorldSounds.ToUnits(l_origin + l_direction) - p_origin;
        p_direction = l_ahead.normalized;
        return true;
    }

    /// <summary>Where a world position, in game units, lands on the head-up display.</summary>
    public bool ProjectToPage(Vector3 p_units, out Vector2 p_page, out float p_depth) {
        p_page = Vector2.zero;
        p_depth = 0;
        if (eyeCamera == null) {
            return false;
        }

        Vector3 l_screen = eyeCamera.WorldToScreenPoint(WorldSounds.ToWorld(p_units));
        // The depth goes out scaled by 100, the same ratio of game units to scene units that
        // SetUpMapCamera uses.
        p_depth = l_screen.z * 100;
        // Behind the camera the projection comes out mirrored through the screen centre.
        // Reflecting it back keeps off-screen markers on the side the target really lies on.
        if (l_screen.z < 0) {
            Rect l_pixels = eyeCamera.pixelRect;
            l_screen.x = 2 * l_pixels.center.x - l_screen.x;
            l_screen.y = 2 * l_pixels.center.y - l_screen.y;
        }
        p_page = hud.ScreenToPage(new Vector2(l_screen.x, l_screen.y));
        // The page position is filled in even when this returns false, so callers can still clamp
        // a marker for a point behind the eye.
        return l_screen.z > eyeCamera.nearClipPlane;
    }

    /// <summary>A transform's position, in game units.</summary>
    public Vector3 UnitsOf(Transform p_transform) {
        return WorldSounds.ToUnits(p_transform.position);
    }

    /// <summary>Another camera's view of the arena, as a drawable render texture.</summary>
    public Texture RenderViewToPane(int p_slot, float p_fovX, Vector3 p_position,
            float p_heading, float p_pitch, float p_roll, Pane p_target,
            bool p_hideMech) {
        PaneCamera l_pane = PreparePaneCamera(p_slot, p_target);
        if (l_pane == null) {
            return null;
        }

        int l_width = l_pane.Texture.width;
        int l_height = l_pane.Texture.height;
        l_pane.Camera.transform.SetPositionAndRotation(WorldSounds.ToWorld(p_position),
            Quaternion.Euler(p_pitch, p_heading, p_roll));
        l_pane.Camera.nearClipPlane = eyeCamera.nearClipPlane;
        WorldFarPlane.CopyTo(eyeCamera, l_pane.Camera);
        // Horizontal FOV to vertical: tan(v/2) = (1/p_fovX) * height / width, so p_fovX works as
        // the tangent of half the horizontal angle. For example, p_fovX 1 on a 256x128 texture
        // gives 2*atan(0.5), about 53.1 degrees.
        l_pane.Camera.fieldOfView = 2 * Mathf.Atan(1f / p_fovX * l_height / l_width) * Mathf.Rad2Deg;
        l_pane.HideMech = p_hideMech;
        return l_pane.Texture;
    }

    /// <summary>The overhead view, rendered into a pane's texture.</summary>
    public Texture RenderMapViewToPane(int p_slot, Vector3 p_center, float p_width,
            float p_far, Pane p_target, Pane p_texture) {
        PaneCamera l_pane = PreparePaneCamera(p_slot, p_texture);
        if (l_pane == null) {
            return null;
        }

        // A HUD packet's texture is sampled from its stretched rectangle; trilinear keeps
        // the edges clean.
        if (!l_pane.Map) {
            l_pane.Texture.filterMode = FilterMode.Trilinear;
        }
        SetUpMapCamera(l_pane, p_center, p_width, p_far, p_target);
        return l_pane.Texture;
    }

    /// <summary>The overhead view, drawn straight onto the screen over a pane's area.</summary>
    public void RenderMapViewToScreen(int p_slot, Vector3 p_center, float p_width,
            float p_far, Pane p_target, Color p_background) {
        if (eyeCamera == null) {
            return;
        }

        // The high bit keeps on-screen map cameras apart from texture pane cameras that use the
        // same slot number.
        int l_slot = p_slot | ScreenSlot;
        if (!paneCameras.TryGetValue(l_slot, out PaneCamera l_pane)) {
            GameObject l_object = new GameObject("Satellite camera " + p_slot);
            l_object.transform.SetParent(transform, false);
            l_pane = new PaneCamera {
                Camera = l_object.AddComponent<Camera>()
            };
            // A bare camera renders nothing: it needs the eye's HD settings as a start.
            l_pane.Camera.CopyFrom(eyeCamera);
            GraphicsConfig.ApplyCamera(l_pane.Camera);
            paneCameras[l_slot] = l_pane;
            DrawUnlit(l_pane.Camera);
        }
        HookPaneCameras();

        Camera l_camera = l_pane.Camera;
        l_camera.targetTexture = null;
        l_camera.targetDisplay = eyeCamera.targetDisplay;
        // Above the eye view's own copy of the screen, and below the head-up display's.
        l_camera.depth = eyeCamera.depth + 1f;
        Vector2 l_spread = hud.SpreadOf(p_target);
        // Page Y grows downwards while screen Y grows upwards, so the bottom-left corner comes
        // from (X0, Y1 + 1). The +1 takes in the last pixel row and column.
        Vector2 l_fromBot = hud.PageToScreen(new Vector2(p_target.X0, p_target.Y1 + 1)
            + l_spread);
        Vector2 l_fromTop = hud.PageToScreen(new Vector2(p_target.X1 + 1, p_target.Y0)
            + l_spread);
        // Guards against a zero-sized screen, which would otherwise mean dividing by zero.
        float l_width = Mathf.Max(1, Screen.width);
        float l_height = Mathf.Max(1, Screen.height);
        // The rect is clamped to the screen, so a pane partly off the page only draws its visible
        // part.
        l_camera.rect = Rect.MinMaxRect(Mathf.Clamp01(l_fromBot.x / l_width),
            Mathf.Clamp01(l_fromBot.y / l_height),
            Mathf.Clamp01(l_fromTop.x / l_width),
            Mathf.Clamp01(l_fromTop.y / l_height));
        SetUpMapCamera(l_pane, p_center, p_width, p_far, p_target);
        l_camera.clearFlags = CameraClearFlags.SolidColor;
        l_camera.backgroundColor = p_background;

        // A frame camera keeps its own rect in step with its settings: without these, HDRP
        // drew the map back over its whole target on the next frame.
        if (l_camera.TryGetComponent<HDAdditionalCameraData>(out HDAdditionalCameraData l_data)) {
            l_data.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
            l_data.backgroundColorHDR = p_background.linear;
            l_data.clearDepth = true;
        }

        l_camera.enabled = true;
        // Stamping the frame keeps ReleaseIdlePaneCameras from turning this camera off at the end
        // of this LateUpdate.
        l_pane.LastFrame = Time.frameCount;
    }

    /// <summary>
    /// Wireframe shapes are drawn with the `c_any_liteenv` flag, which the cockpit's light
    /// table maxes out: a lit report would reduce them to black rectangles.
    /// </summary>
    private static void DrawUnlit(Camera p_camera) {
        Shader l_shader = Resources.Load<Shader>("Shaders/SatelliteUnlit");
        if (l_shader == null) {
            Debug.LogError("CockpitDriver: Shaders/SatelliteUnlit didn't load.");
            return;
        }

        CustomPassVolume l_volume = p_camera.gameObject.AddComponent<CustomPassVolume>();
        l_volume.isGlobal = true;
        l_volume.targetCamera = p_camera;
        l_volume.injectionPoint = CustomPassInjectionPoint.BeforeTransparent;
        List<CustomPass> l_passes = l_volume.customPasses;
        DrawRenderersCustomPass l_unlit = new DrawRenderersCustomPass {
            name = "Satellite unlit",
            targetColorBuffer = CustomPass.TargetBuffer.Camera,
            targetDepthBuffer = CustomPass.TargetBuffer.Custom,
            layerMask = -1,
            renderQueueType = CustomPass.RenderQueueType.AllOpaque,
            clearFlags = ClearFlag.Depth,
            overrideMode = DrawRenderersCustomPass.OverrideMaterialMode.Shader,
            overrideShader = l_shader,
            overrideShaderPassName = "SatelliteUnlit",
            overrideDepthState = true,
            depthCompareFunction = CompareFunction.LessEqual,
            depthWrite = true
        };
        l_passes.Add(l_unlit);
    }

    private PaneCamera PreparePaneCamera(int p_slot, Pane p_target) {
        if (eyeCamera == null) {
            return null;
        }

        if (!paneCameras.TryGetValue(p_slot, out PaneCamera l_pane)) {
            GameObject l_object = new GameObject("Pane camera " + p_slot);
            l_object.transform.SetParent(transform, false);
            l_pane = new PaneCamera {
                Camera = l_object.AddComponent<Camera>()
            };
            // The eye's settings, but drawn before the eye itself.
            l_pane.Camera.CopyFrom(eyeCamera);
            GraphicsConfig.ApplyCamera(l_pane.Camera);
            // Pane cameras render before the eye, so their textures already hold this frame's
            // picture when the HUD draws them.
            l_pane.Camera.depth = eyeCamera.depth - 1;
            paneCameras[p_slot] = l_pane;
        }
        HookPaneCameras();

        // Panel pixels follow the display resolution, far below the artwork pixels.
        float l_scale = hud.Scale;
        // The size has a floor of 8 pixels, so a tiny or empty pane still gets a usable texture.
        int l_width = Mathf.Max(8, Mathf.RoundToInt(p_target.Width * l_scale));
        int l_height = Mathf.Max(8, Mathf.RoundToInt(p_target.Height * l_scale));
        // The texture is only rebuilt when its size changes. The old one is released first so GPU
        // memory does not pile up.
        if (l_pane.Texture == null
                || l_pane.Texture.width != l_width
                || l_pane.Texture.height != l_height) {
            if (l_pane.Texture != null) {
                l_pane.Texture.Release();
            }

            l_pane.Texture = new RenderTexture(l_width, l_height, 24) {
                name = "Pane " + p_slot,
                // Point samples would skip the thin wireframe lines: filtering turns the
                // view into anti-aliased line art.
                filterMode = (l_pane.Map) ? FilterMode.Trilinear : FilterMode.Bilinear
            };
            l_pane.Camera.targetTexture = l_pane.Texture;
        }

        l_pane.Camera.enabled = true;
        l_pane.LastFrame = Time.frameCount;
        return l_pane;
    }

    /// <summary>
    /// Reports only ask for the views they use, so a camera that is no longer drawn switches
    /// itself off instead of rendering every frame for nothing.
    /// </summary>
    private void ReleaseIdlePaneCameras() {
        // Any camera that was not requested during this frame gets turned off here. A request made
        // during the frame sets LastFrame to the current frame count.
        foreach (PaneCamera l_pane in paneCameras.Values) {
            if (l_pane.Camera.enabled && l_pane.LastFrame < Time.frameCount) {
                l_pane.Camera.enabled = false;
            }
        }
    }

    private void ReleasePaneCameras() {
        // This unhooks the pipeline callbacks before the cameras go away, so they never fire for a
        // destroyed driver.
        if (cameraHooked) {
            RenderPipelineManager.beginCameraRendering -= BeginPaneCamera;
            RenderPipelineManager.endCameraRendering -= EndPaneCamera;
            cameraHooked = false;
        }
        foreach (PaneCamera l_pane in paneCameras.Values) {
            if (l_pane.Texture != null) {
                l_pane.Texture.Release();
            }
        }
        paneCameras.Clear();
    }

    /// <summary>
    /// 3-D report panes that ask for it draw the view without the cockpit's own mech.
    /// </summary>
    private void BeginPaneCamera(ScriptableRenderContext p_context, Camera p_camera) {
        if (SystemSettings.EnhancedVisionOn && p_camera != eyeCamera && IsPaneCamera(p_camera)) {
            EnhancedView.ShowHiddenShapes(true);
        }
        foreach (PaneCamera l_pane in paneCameras.Values) {
            if (l_pane.Camera != p_camera || !l_pane.HideMech || mech == null) {
                continue;
            }

            // Only renderers that were enabled get recorded, so ones that were already hidden stay
            // hidden after EndPaneCamera.
            hiddenRenderers.Clear();
            foreach (Renderer l_renderer in mech.GetComponentsInChildren<Renderer>()) {
                if (l_renderer.enabled) {
                    l_renderer.enabled = false;
                    hiddenRenderers.Add(l_renderer);
                }
            }
        }
    }

    /// <summary>The mech comes back once its report's picture is drawn.</summary>
    private void EndPaneCamera(ScriptableRenderContext p_context, Camera p_camera) {
        if (SystemSettings.EnhancedVisionOn && p_camera != eyeCamera && IsPaneCamera(p_camera)) {
            EnhancedView.ShowHiddenShapes(false);
        }
        // This must balance BeginPaneCamera for every camera that renders. The clear stops a
        // second restore.
        if (hiddenRenderers.Count == 0) {
            return;
        }

        foreach (Renderer l_renderer in hiddenRenderers) {
            // A renderer may have been destroyed while the camera was drawing.
            if (l_renderer != null) {
                l_renderer.enabled = true;
            }
        }
        hiddenRenderers.Clear();
    }

    private bool IsPaneCamera(Camera p_camera) {
        foreach (PaneCamera l_pane in paneCameras.Values) {
            if (l_pane.Camera == p_camera) {
                return true;
            }
        }

        return false;
    }

    private static void SetUpMapCamera(PaneCamera p_pane, Vector3 p_center, float p_width,
            float p_far, Pane p_target) {
        Camera l_camera = p_pane.Camera;
        // These HD settings are applied once per camera, the first time it is used as a map. The
        // Map flag also selects trilinear filtering for its texture.
        if (!p_pane.Map) {
            p_pane.Map = true;
            // The overhead view is drawn without atmospheric scattering.
            if (!l_camera.TryGetComponent<HDAdditionalCameraData>(out HDAdditionalCameraData l_data)) {
                l_data = l_camera.gameObject.AddComponent<HDAdditionalCameraData>();
            }
            l_data.customRenderingSettings = true;
            // Setting the override-mask bit is what makes HDRP honour the custom value on the next
            // line.
            l_data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)FrameSettingsField.AtmosphericScattering] = true;
            l_data.renderingPathCustomFrameSettings
                .SetEnabled(FrameSettingsField.AtmosphericScattering, false);
            GraphicsConfig.MarkMapCamera(l_camera, l_data);
        }
        l_camera.usePhysicalProperties = false;
        l_camera.orthographic = true;
        l_camera.transform.SetPositionAndRotation(WorldSounds.ToWorld(p_center),
            Quaternion.Euler(90, 0, 0));
        l_camera.nearClipPlane = 0.01f;
        l_camera.farClipPlane = Mathf.Max(0.02f, p_far / 100f);
        // PLAN's world is measured in game units (100 to the meter) while this arena scene
        // sits one unit per meter: the breadth is shrunk to match.
        float l_size = p_width / 100f;
        // Page aspect in fixed point: the pixel aspect is scaled by 65536. For example, a 160x80
        // pane with a pixel aspect of 65536 gives 2.0, and a breadth of 4000 game units then gives
        // an orthographic size of 40 / 2 / 2 = 10.
        float l_pageAspect = (p_target.X1 - p_target.X0 + 1f)
            / Mathf.Max(1, p_target.Y1 - p_target.Y0 + 1)
            * HudArt.PixelAspect / 65536f;
        // The orthographic size is half the view's height, so the breadth over the aspect, halved,
        // makes the view p_width game units across.
        l_camera.orthographicSize = l_size / l_pageAspect / 2;
        l_camera.aspect = l_pageAspect;
        // Map views always show the mech.
        p_pane.HideMech = false;
    }

    private void HookPaneCameras() {
        if (cameraHooked) {
            return;
        }

        // The guard flag keeps these handlers from being added twice.
        RenderPipelineManager.beginCameraRendering += BeginPaneCamera;
        RenderPipelineManager.endCameraRendering += EndPaneCamera;
        cameraHooked = true;
    }

    private sealed class PaneCamera {
        public Camera Camera;
        public RenderTexture Texture;
        public bool HideMech;
        public bool Map;
        public int LastFrame;
    }
}

/// <summary>
/// PLAY.CPP's cockpit sound callbacks, played on the cockpit bus.
/// </summary>
public static class CockpitSamples {

    private const int PlayLast = 512;
    private const int PlayFirst = 1024;

    private static Transform s_holder;

    /// <summary>Plays one of the cockpit's sounds.</summary>
    public static void Play(int p_id, int p_volume, float p_master, int p_pan, int p_flags) {
        AudioClip l_clip = WorldSounds.Clip(p_id);
        if (l_clip == null || !SoundLimits.MayStart(p_id)) {
            return;
        }

        Transform l_holder = Holder();
        string l_name = "Cockpit sound " + p_id;
        // `c_sfx_first`/`c_sfx_last`: one of each kind per sound number. "First" keeps what is
        // already playing and "last" replaces it.
        if ((p_flags & (PlayFirst | PlayLast)) != 0) {
            // A matching "first" sound ends the call before anything is destroyed. Each matching
            // "last" sound is destroyed, and the new one then starts.
            foreach (Transform l_child in l_holder) {
                if (l_child.name != l_name
                        || !l_child.TryGetComponent<CockpitSoundFlags>(out CockpitSoundFlags l_existing)) {
                    continue;
                }
                if ((l_existing.Value & PlayFirst) != 0
                        && (p_flags & PlayFirst) != 0) {
                    return;
                }
                if ((l_existing.Value & PlayLast) != 0
                        && (p_flags & PlayLast) != 0) {
                    Object.Destroy(l_child.gameObject);
                }
            }
        }

        GameObject l_object = new GameObject(l_name);
        l_object.transform.SetParent(l_holder, false);
        CockpitSoundFlags l_marker = l_object.AddComponent<CockpitSoundFlags>();
        l_marker.Value = p_flags;
        l_marker.Voice = CockpitBus.Play(l_clip,
            Mathf.Clamp01(p_volume / 100f) * p_master,
            Mathf.Clamp((p_pan - 64) / 64f, -1f, 1f));
        // This registers the sound's object with SoundLimits, after MayStart has passed.
        SoundLimits.Started(p_id, l_object);
    }

    private static Transform Holder() {
        // The holder is created lazily and again if its object has been destroyed.
        if (s_holder == null) {
            s_holder = new GameObject("CockpitSounds").transform;
        }
        return s_holder;
    }
}

/// <summary>A cockpit sound's flags, for the `c_sfx_first`/`c_sfx_last` rule.</summary>
public sealed class CockpitSoundFlags : MonoBehaviour {

    /// <summary>The flags the sound was started with.</summary>
    public int Value;

    /// <summary>The sound itself, kept to stop it with the GameObject.</summary>
    public CockpitBus.Voice Voice;

    private void Update() {
        // Once the voice ends or goes missing, the marker goes too. After that it no longer blocks
        // "first" sounds with the same number.
        if (Voice == null || !Voice.IsPlaying) {
            Object.Destroy(gameObject);
        }
    }

    private void OnDestroy() {
        Voice?.Stop();
    }
}
