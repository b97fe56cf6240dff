/*
 * Switches enhanced vision on and off and keeps what is needed to undo it. Apply(true) registers
 * collision shapes with EnhancedVision, takes entity statics back to renderers and hides band
 * rendering. When not outlining, it also hides the shapes' renderers and the sky, saves and
 * overrides the main camera's HDRP data, and enables a shared volume profile. Apply(false)
 * restores these from the static fields and then calls Reset, so each on call should be matched by
 * an off call within the scene.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Demech2;

public static class EnhancedView
{
    private static VolumeProfile s_profile;

    public static bool Outlining { get; private set; }

    /// <summary>
    /// Clears the cached profile before Reset, so a new run starts without one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_profile = null;
        Reset();
    }

    /// <summary>Forgets this scene's shapes and hidden renderers.</summary>
    public static void Reset()
    {
        // Only forgets state; hidden renderers are not turned back on. ShowHiddenShapes(true) has
        // to run first, as Apply(false) does.
        Outlining = false;
        s_hidden.Clear();
        EnhancedVision.Shapes.Clear();
        s_hiddenSky = null;
        s_staticsWereEntities = false;
        BandRenderer.Hidden = false;
        SharedVolume.SetEnabled(s_profile, false);
    }

    /// <summary>
    /// Turns enhanced vision on or off. Wireframe level 2 outlines the world as drawn; level 1
    /// hides it, with the sky, the camera's effects and its clear colour turned to black.
    /// </summary>
    public static void Apply(bool p_on)
    {
        // Statics are toggled only when the world has a WorldEntities component.
        SceneModel l_world = CombatSession.World;
        WorldEntities l_entities = l_world != null ? l_world.GetComponent<WorldEntities>() : null;
        Camera l_camera = Camera.main;
        if (!p_on)
        {
            ShowHiddenShapes(true);
            if (s_hiddenSky != null)
                s_hiddenSky.SetActive(true);
            if (s_staticsWereEntities && l_entities != null)
                l_entities.SetStatics(true);
            // The camera was only changed while the profile was on.
            if (SharedVolume.IsEnabled(s_profile) && l_camera != null
                && l_camera.TryGetComponent(out HDAdditionalCameraData l_saved))
            {
                l_saved.clearColorMode = s_clearMode;
                l_saved.backgroundColorHDR = s_clearColor;
                l_saved.customRenderingSettings = s_customSettings;
                l_saved.renderingPathCustomFrameSettings = s_frameSettings;
                l_saved.renderingPathCustomFrameSettingsOverrideMask = s_frameMask;
            }
            Reset();
            // Settings changed meanwhile were left to the enhanced view.
            GraphicsConfig.ApplyCamera(l_camera);
            return;
        }

        // Level 2 outlines the world while it stays drawn; any other level takes the hiding path
        // below.
        Outlining = SystemSettings.Wireframe == 2;
        // Statics drawn as entities have no enabled renderer, so they are drawn per renderer again.
        s_staticsWereEntities = l_entities != null && l_entities.Converted && WorldEntities.StaticsAsEntities;
        if (s_staticsWereEntities)
            l_entities.SetStatics(false);
        BandRenderer.Hidden = true;
        // Only a sky that was active is hidden and remembered, so turning off reactivates just
        // that object.
        if (!Outlining && l_world != null && l_world.Sky != null && l_world.Sky.gameObject.activeSelf)
        {
            s_hiddenSky = l_world.Sky.gameObject;
            s_hiddenSky.SetActive(false);
        }
        if (ShapeCollision.AllShapes != null)
            foreach (CollisionShape l_shape in ShapeCollision.AllShapes)
                AddEnhancedShape(l_shape);
        // Outlining or a missing camera stops before the camera and profile change. The profile
        // then stays off, and Apply(false) leaves the camera alone.
        if (Outlining || l_camera == null)
            return;

        if (!l_camera.TryGetComponent(out HDAdditionalCameraData l_data))
            l_data = l_camera.gameObject.AddComponent<HDAdditionalCameraData>();
        // These five camera values are saved before they are overwritten, and Apply(false) writes
        // them back.
        s_clearMode = l_data.clearColorMode;
        s_clearColor = l_data.backgroundColorHDR;
        s_customSettings = l_data.customRenderingSettings;
        s_frameSettings = l_data.renderingPathCustomFrameSettings;
        s_frameMask = l_data.renderingPathCustomFrameSettingsOverrideMask;
        l_data.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
        l_data.backgroundColorHDR = Color.black;
        l_data.customRenderingSettings = true;
        foreach (FrameSettingsField l_field in s_offFeatures)
        {
            // The override mask bit must be set, or the camera ignores the field.
            l_data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)l_field] = true;
            l_data.renderingPathCustomFrameSettings.SetEnabled(l_field, false);
        }
        SharedVolume.SetEnabled(EnhancedProfile(), true);
    }

    public static void ShowHiddenShapes(bool p_shown)
    {
        foreach (Renderer r in s_hidden)
            if (r != null)
                r.forceRenderingOff = !p_shown;
    }

    /// <summary>
    /// Picks a colour index from the kind bits, checked in the order 0x200, 0x400, 0x100. For 0x100
    /// shapes, bits 4 to 7 of Flags decide: 0 gives 7, 1 to 11 give 3, and 12 to 15 give 11, so
    /// Flags 0x35 gives 3. All other shapes get 8.
    /// </summary>
    public static int WireframeColor(CollisionShape p_shape)
    {
        int l_kind = p_shape.Kind;
        if ((l_kind & 0x200) != 0)
            return 7;
        if ((l_kind & 0x400) != 0)
            return 11;
        if ((l_kind & 0x100) != 0)
        {
            int l_direction = (p_shape.Flags & 0xF0) >> 4;
            return l_direction < 1 ? 7 : l_direction < 12 ? 3 : 11;
        }
        return 8;
    }

    public static void AddEnhancedShape(CollisionShape p_shape)
    {
        // Shapes on inactive meshes, or with no vertices, are not registered.
        if (p_shape.Mesh == null || !p_shape.Mesh.gameObject.activeInHierarchy
            || p_shape.ModelVertices.Length == 0)
            return;

        // In outline mode, sky meshes are left out.
        if (Outlining && IsSky(p_shape.Mesh))
            return;

        // A shape already in the list is ignored, so each shape is registered once.
        foreach (EnhancedVision.Entry l_shape in EnhancedVision.Shapes)
            if (l_shape.Shape == p_shape)
                return;

        var l_rendererList = new List<Renderer>((ShapeRenderers(p_shape.Mesh)));
        if (l_rendererList.Count == 0)
            return;
        EnhancedVision.Shapes.Add(new EnhancedVision.Entry { Shape = p_shape, Sources = l_rendererList.ToArray() });
        if (Outlining)
            return;
        // Only renderers still being drawn are hidden and recorded, so showing them again leaves
        // renderers hidden elsewhere alone.
        foreach (Renderer l_renderer in l_rendererList)
            if (!l_renderer.forceRenderingOff)
            {
                l_renderer.forceRenderingOff = true;
                s_hidden.Add(l_renderer);
            }
    }

    /// <summary>Whether the mesh belongs to the level's sky.</summary>
    private static bool IsSky(Transform p_mesh)
    {
        SceneModel l_world = CombatSession.World;
        if (l_world == null)
            return false;
        // True for meshes under either the sky or the sky dome transform.
        return (l_world.Sky != null && p_mesh.IsChildOf(l_world.Sky))
            || (l_world.SkyDome != null && p_mesh.IsChildOf(l_world.SkyDome));
    }

    /// <summary>
    /// Every renderer inside one node, stopping at child shapes; meshes are taken in too
    /// when nothing else is found.
    /// </summary>
    public static Renderer[] ShapeRenderers(Transform p_mesh)
    {
        // The second pass includes UseMesh children, and runs only when the first pass finds
        // nothing.
        var l_result = new List<Renderer>();
        CollectRenderers(p_mesh, l_result, false);
        if (l_result.Count == 0)
            CollectRenderers(p_mesh, l_result, true);
        return l_result.ToArray();
    }

    private static void CollectRenderers(Transform p_mesh, List<Renderer> p_renderers, bool p_meshes)
    {
        if (p_mesh.TryGetComponent(out Renderer l_renderer))
            p_renderers.Add(l_renderer);
        foreach (Transform l_child in p_mesh)
        {
            if (!p_meshes && l_child.GetComponent<UseMesh>() != null)
                continue;
            if (ShapeRegistry.Of(l_child) != null)
                continue;
            if (ViewHiddenTwin.IsStandIn(l_child))
                continue;
            CollectRenderers(l_child, p_renderers, p_meshes);
        }
    }

    const float EnhancedExposure = 13f;

    private static VolumeProfile EnhancedProfile()
    {
        // Built once and cached. It is registered with SharedVolume at 1001, and its tonemapping
        // override is active when HDR is not.
        if (s_profile != null)
            return s_profile;
        var l_profile = ScriptableObject.CreateInstance<VolumeProfile>();
        l_profile.name = "Enhanced vision";
        l_profile.Add<Fog>(true).enabled.Override(false);
        l_profile.Add<Bloom>(true).intensity.Override(0f);
        l_profile.Add<Tonemapping>(true).mode.Override(TonemappingMode.None);
        var l_exposure = l_profile.Add<Exposure>(true);
        l_exposure.mode.Override(ExposureMode.Fixed);
        l_exposure.fixedExposure.Override(EnhancedExposure);
        s_profile = l_profile;
        SharedVolume.Add(l_profile, 1001f, false);
        EnhancedTonemap(!GraphicsConfig.HdrActive);
        return s_profile;
    }

    /// <summary>
    /// Sets whether the profile's tonemapping override is active.
    /// </summary>
    public static void EnhancedTonemap(bool p_none)
    {
        // Returns without a profile or when already in the requested state, so Commit runs only on
        // a change.
        if (s_profile == null || !s_profile.TryGet(out Tonemapping l_tone)
            || l_tone.active == p_none)
            return;
        l_tone.active = p_none;
        SharedVolume.Commit<Tonemapping>();
    }

    /// <summary>
    /// HDRP frame features turned off on the camera when not outlining; each one also gets its
    /// override mask bit set.
    /// </summary>
    private static readonly FrameSettingsField[] s_offFeatures =
    {
        FrameSettingsField.ShadowMaps,
        FrameSettingsField.ContactShadows,
        FrameSettingsField.ScreenSpaceShadows,
        FrameSettingsField.SSR,
        FrameSettingsField.TransparentSSR,
        FrameSettingsField.SSAO,
        FrameSettingsField.SSGI,
        FrameSettingsField.SubsurfaceScattering,
        FrameSettingsField.Transmission,
        FrameSettingsField.Refraction,
        FrameSettingsField.Distortion,
        FrameSettingsField.Decals,
        FrameSettingsField.Water,
        FrameSettingsField.RayTracing,
        FrameSettingsField.AtmosphericScattering,
        FrameSettingsField.Volumetrics,
        FrameSettingsField.VolumetricClouds,
        FrameSettingsField.ReflectionProbe,
        FrameSettingsField.PlanarProbe,
        FrameSettingsField.SkyReflection,
        FrameSettingsField.DepthOfField,
        FrameSettingsField.MotionBlur,
        FrameSettingsField.PaniniProjection,
        FrameSettingsField.Bloom,
        FrameSettingsField.LensFlareScreenSpace,
        FrameSettingsField.LensFlareDataDriven,
        FrameSettingsField.LensDistortion,
        FrameSettingsField.ChromaticAberration,
        FrameSettingsField.Vignette,
        FrameSettingsField.Tonemapping,
        FrameSettingsField.FilmGrain,
        FrameSettingsField.Dithering,
        FrameSettingsField.Antialiasing,
    };

    /// <summary>
    /// Renderers this class forced off, so ShowHiddenShapes touches only those.
    /// </summary>
    private static readonly List<Renderer> s_hidden = new List<Renderer>();
    /// <summary>
    /// Camera values saved by Apply(true) and restored by Apply(false).
    /// </summary>
    private static HDAdditionalCameraData.ClearColorMode s_clearMode;
    private static Color s_clearColor;
    private static bool s_customSettings;
    private static FrameSettings s_frameSettings;
    private static FrameSettingsOverrideMask s_frameMask;
    /// <summary>
    /// The sky object that Apply hid, or null if none was hidden.
    /// </summary>
    private static GameObject s_hiddenSky;
    /// <summary>
    /// Whether statics were moved off entity drawing and must be switched back.
    /// </summary>
    private static bool s_staticsWereEntities;
}
