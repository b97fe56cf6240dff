using System.Collections.Generic;
using Demech2;
using MWImporter;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Fades the world toward each camera's far plane, from 75% of it to the
/// plane itself. Black mode fades through the world shaders. Alpha mode
/// fades through a full-screen pass. Excluded renderers, like mech
/// shields, stay unfaded.
/// </summary>
public static class WorldFade
{
    /// <summary>
    /// Global shader inputs read by the world shaders and the blend pass; set per camera in
    /// OnBeginCamera.
    /// </summary>
    private static readonly int EyeId = Shader.PropertyToID("_WorldFadeEye");
    private static readonly int RangeId = Shader.PropertyToID("_WorldFadeRange");
    private static readonly int EnableId = Shader.PropertyToID("_WorldFade");

    /// <summary>Renderers it stays off, like mech shields.</summary>
    private static readonly HashSet<Renderer> s_excluded = new HashSet<Renderer>();

    /// <summary>
    /// Materials on the excluded renderers, whatever their current shader.
    /// Validation marks them again while Alpha mode is on.
    /// </summary>
    private static readonly HashSet<Material> s_excludedMaterials = new HashSet<Material>();

    /// <summary>
    /// Scratch list so destroyed renderers can be removed after the HashSet walk, which can't be
    /// changed while it is enumerated.
    /// </summary>
    private static readonly List<Renderer> s_dead = new List<Renderer>();

    /// <summary>The HDRP lit/unlit shaders and their fading world counterparts.</summary>
    private static Shader s_lit;
    private static Shader s_worldLit;
    private static Shader s_unlit;
    private static Shader s_worldUnlit;
    /// <summary>
    /// Set on the first Load call even when a shader fails to load, so a missing shader is logged
    /// once and not retried.
    /// </summary>
    private static bool s_loaded;

    /// <summary>
    /// Where the stencil lives on the HDRP shaders.
    /// </summary>
    private static readonly string[,] StencilProps =
    {
        { "_StencilRef", "_StencilWriteMask" },
        { "_StencilRefDepth", "_StencilWriteMaskDepth" },
        { "_StencilRefMV", "_StencilWriteMaskMV" },
        { "_StencilRefGBuffer", "_StencilWriteMaskGBuffer" }
    };

    /// <summary>The stencil bit the Alpha pass skips. It is set on the excluded materials.</summary>
    private const int UnblendedBit = 64;

    /// <summary>
    /// False after every domain load; Init resets it so a previous session's mode doesn't carry
    /// over.
    /// </summary>
    private static bool s_alpha;
    private static CustomPassVolume s_volume;

    /// <summary>Whether the Alpha fade is on.</summary>
    public static bool AlphaOn
    {
        get { return s_alpha; }
    }

    /// <summary>Subscribes once per domain; exclusions don't survive a reload.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Init()
    {
        // Removing first keeps the handler from being attached twice if this runs again in the
        // same domain.
        RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        // A zero range tells the shaders there is no fade until a camera with a set far plane
        // renders.
        Shader.SetGlobalVector(RangeId, Vector4.zero);
        s_alpha = false;
        s_volume = null;
        s_excluded.Clear();
        s_excludedMaterials.Clear();
    }

    /// <summary>Flips the Alpha/Black fade, re-marking the exclusions.</summary>
    public static void SetAlpha(bool p_alpha)
    {
        s_alpha = p_alpha;
        if (p_alpha)
        {
            // Marking runs on every switch to Alpha, so exclusions added while Black mode was on
            // still get the stencil bit.
            MarkExcluded();
        }
        // The pass is built once and kept; turning Alpha off leaves the volume in place and the
        // pass checks AlphaOn itself.
        if (!p_alpha || s_volume != null)
        {
            return;
        }
        Shader blend = Resources.Load<Shader>("Shaders/WorldFadeBlend");
        if (blend == null)
        {
            Debug.LogError("WorldFade: Shaders/WorldFadeBlend didn't load; Alpha mode draws unfaded.");
            return;
        }
        GameObject o_holder = new GameObject("World fade pass");
        // Kept across scene loads so one global pass serves every mission; Init only drops the
        // reference on a domain reload.
        Object.DontDestroyOnLoad(o_holder);
        s_volume = o_holder.AddComponent<CustomPassVolume>();
        s_volume.isGlobal = true;
        // Drawn before the sky, so the blend covers the world geometry already in the color
        // buffer.
        s_volume.injectionPoint = CustomPassInjectionPoint.BeforeSkyRendering;
        s_volume.customPasses.Add(new WorldFadePass
        {
            name = "World fade",
            material = CoreUtils.CreateEngineMaterial(blend)
        });
    }

    /// <summary>Sets the fade for the camera that is about to render.</summary>
    private static void OnBeginCamera(ScriptableRenderContext p_context, Camera p_camera)
    {
        float o_far;
        // Cameras without a far plane from WorldFarPlane get the zero range, so their view is left
        // unfaded.
        if (p_camera != null && WorldFarPlane.TryGet(p_camera, out o_far) && o_far > 0f)
        {
            Shader.SetGlobalVector(EyeId, p_camera.transform.position);
            // x is where the fade starts, y where it ends, z picks Alpha (1) or Black (0). For a
            // far plane of 2000 the fade runs from 1500 to 2000.
            Shader.SetGlobalVector(RangeId, new Vector4(o_far * 0.75f, o_far, s_alpha ? 1f : 0f, 0f));
        }
        else
        {
            Shader.SetGlobalVector(RangeId, Vector4.zero);
        }
    }

    /// <summary>
    /// Marks the excluded renderers' materials so the Alpha pass skips them.
    /// Destroyed renderers are dropped.
    /// </summary>
    private static void MarkExcluded()
    {
        foreach (Renderer o_renderer in s_excluded)
        {
            // Unity's overloaded null check is true for destroyed renderers, which are then
            // dropped from the set.
            if (o_renderer == null)
            {
                s_dead.Add(o_renderer);
                continue;
            }
            foreach (Material o_material in o_renderer.sharedMaterials)
            {
                if (o_material != null)
                {
                    s_excludedMaterials.Add(o_material);
                }
                // Called for null too; Unblended returns at once on a null material.
                Unblended(o_material);
            }
        }
        foreach (Renderer o_gone in s_dead)
        {
            s_excluded.Remove(o_gone);
        }
        s_dead.Clear();
    }

    /// <summary>Sets the stencil bit so the pass skips the material.</summary>
    private static void Unblended(Material p_material)
    {
        if (p_material == null)
        {
            return;
        }
        Shader o_shader = p_material.shader;
        // Each row is a ref/write-mask pair; a pair is changed only when the shader has both
        // properties.
        for (int i_prop = 0; i_prop < StencilProps.GetLength(0); i_prop++)
        {
            string t_ref = StencilProps[i_prop, 0];
            string t_write = StencilProps[i_prop, 1];
            if (o_shader.FindPropertyIndex(t_ref) < 0 || o_shader.FindPropertyIndex(t_write) < 0)
            {
                continue;
            }
            // Stencil values are stored as floats on the material, so they are read and written
            // back as integers.
            int i_refValue = (int)p_material.GetFloat(t_ref);
            int i_writeValue = (int)p_material.GetFloat(t_write);
            // Already marked in both ref and mask: nothing to change, so the material isn't
            // touched again.
            if ((i_refValue & i_writeValue & UnblendedBit) != 0)
            {
                continue;
            }
            p_material.SetFloat(t_ref, i_refValue | UnblendedBit);
            p_material.SetFloat(t_write, i_writeValue | UnblendedBit);
        }
    }

    /// <summary>Loads the shaders on first use: the HDRP ones and the world ones.</summary>
    private static bool Load()
    {
        if (!s_loaded)
        {
            s_loaded = true;
            s_lit = Shader.Find("HDRP/Lit");
            s_worldLit = Resources.Load<Shader>("Shaders/WorldLit");
            s_unlit = Shader.Find("HDRP/Unlit");
            s_worldUnlit = Resources.Load<Shader>("Shaders/WorldUnlit");
            if (s_worldLit == null || s_worldUnlit == null)
            {
                Debug.LogError("WorldFade: Shaders/WorldLit or WorldUnlit didn't load; those materials won't fade.");
            }
        }
        // Always true; a failed load leaves the world shaders null, and Counterpart then finds no
        // pair for them.
        return true;
    }

    /// <summary>The world/plain pair for a shader, in the direction asked for.</summary>
    private static Shader Counterpart(Shader p_shader, bool p_toPlain)
    {
        if (p_shader == null)
        {
            return null;
        }
        // Only the four known shaders have a counterpart; any other shader gives null and is left
        // as it is.
        if (p_toPlain)
        {
            if (p_shader == s_worldLit)
            {
                return s_lit;
            }
            return p_shader == s_worldUnlit ? s_unlit : null;
        }
        if (p_shader == s_lit)
        {
            return s_worldLit;
        }
        return p_shader == s_unlit ? s_worldUnlit : null;
    }

    /// <summary>Swaps in the fading world counterpart of the material's shader.</summary>
    public static void Adopt(Material p_material)
    {
        if (p_material == null || !Load())
        {
            return;
        }
        // Materials that already use a world shader, or an unrelated one, get null and are left
        // alone.
        Shader o_world = Counterpart(p_material.shader, false);
        if (o_world != null)
        {
            Swap(p_material, o_world);
        }
    }

    public static void Adopt(Material[] p_materials)
    {
        if (p_materials == null)
        {
            return;
        }
        foreach (Material o_material in p_materials)
        {
            Adopt(o_material);
        }
    }

    /// <summary>Validates a material's keywords under its plain HDRP shader.</summary>
    public static void Validate(Material p_material)
    {
        if (p_material == null)
        {
            return;
        }
        // Needed so Counterpart can recognise the world shaders on the first call.
        Load();
        Shader o_world = p_material.shader;
        Shader o_plain = Counterpart(o_world, true);
        if (o_plain == null)
        {
            HDMaterial.ValidateMaterial(p_material);
        }
        else
        {
            // HDRP validation only knows its own shaders, so the keywords are set under the plain
            // shader and then carried back to the world one by Swap.
            p_material.shader = o_plain;
            HDMaterial.ValidateMaterial(p_material);
            Swap(p_material, o_world);
        }
        // Validation can rewrite the stencil properties, so an excluded material gets its Alpha
        // bit again afterwards.
        if (s_alpha && s_excludedMaterials.Contains(p_material))
        {
            Unblended(p_material);
        }
    }

    /// <summary>
    /// Keeps the fade off a hierarchy. It puts the plain shaders back, or
    /// turns the fade flag off.
    /// </summary>
    public static void Exclude(Transform p_root)
    {
        if (p_root == null || !Load())
        {
            return;
        }
        // Shared materials appear on many renderers; each one is handled once per call.
        HashSet<Material> o_seen = new HashSet<Material>();
        foreach (Renderer o_renderer in p_root.GetComponentsInChildren<Renderer>(true))
        {
            s_excluded.Add(o_renderer);
            foreach (Material o_material in o_renderer.sharedMaterials)
            {
                if (o_material == null || !o_seen.Add(o_material))
                {
                    continue;
                }
                s_excludedMaterials.Add(o_material);
                Shader o_plain = Counterpart(o_material.shader, true);
                if (o_plain != null)
                {
                    Swap(o_material, o_plain);
                }
                else if (o_material.HasProperty(EnableId))
                {
                    o_material.SetFloat(EnableId, 0f);
                }
            }
        }
        // In Black mode the plain shader or the cleared flag is enough; the stencil bit matters
        // only to the Alpha pass.
        if (s_alpha)
        {
            MarkExcluded();
        }
    }

    /// <summary>Swaps shaders, keeping the keywords and the render queue.</summary>
    private static void Swap(Material p_material, Shader p_shader)
    {
        // Setting a shader can reset the keywords and the render queue, so both are read before
        // and written back after.
        string[] o_keywords = p_material.shaderKeywords;
        int i_queue = p_material.renderQueue;
        p_material.shader = p_shader;
        p_material.shaderKeywords = o_keywords;
        p_material.renderQueue = i_queue;
    }
}

/// <summary>The Alpha fade, as an HDRP full-screen pass.</summary>
internal sealed class WorldFadePass : CustomPass
{
    /// <summary>The fade material.</summary>
    public Material material;

    /// <summary>No editor view to touch.</summary>
    protected override bool executeInSceneView
    {
        get { return false; }
    }

    protected override void Execute(CustomPassContext p_context)
    {
        if (material == null || !WorldFade.AlphaOn)
        {
            return;
        }
        float o_far;
        // Cameras without a set far plane get no blend, like the zero range OnBeginCamera gives
        // them.
        if (!WorldFarPlane.TryGet(p_context.hdCamera.camera, out o_far) || o_far <= 0f)
        {
            return;
        }
        CoreUtils.SetRenderTarget(p_context.cmd, p_context.cameraColorBuffer, p_context.cameraDepthBuffer);
        CoreUtils.DrawFullScreen(p_context.cmd, material);
    }

    protected override void Cleanup()
    {
        // The pass owns the material it was given in SetAlpha.
        CoreUtils.Destroy(material);
    }
}

/// <summary>
/// Each camera's far plane for the fade, and the clip distance it sets.
/// </summary>
public static class WorldFarPlane
{
    /// <summary>The ground's layer. It is not distance-culled on the editions that draw it to the horizon.</summary>
    public const int GroundLayer = 6;

    /// <summary>The clip distance for the ground on those editions.</summary>
    public const float GroundReach = 1000000f;

    /// <summary>The part of the far plane that the fade spans.</summary>
    public const float FadeBand = 0.25f;

    /// <summary>The clip distance over the cutoff, so the fade can finish.</summary>
    public const float ClipMargin = 1.05f;

    /// <summary>
    /// Keyed by camera and never pruned; a destroyed camera's entry stays until the domain reloads.
    /// </summary>
    private static readonly Dictionary<Camera, float> s_far = new Dictionary<Camera, float>();
    private static readonly Dictionary<Camera, float> s_reach = new Dictionary<Camera, float>();

    /// <summary>Sets the far plane and applies the clip distance.</summary>
    public static void Set(Camera p_camera, float p_far)
    {
        if (p_camera == null)
        {
            return;
        }
        s_far[p_camera] = p_far;
        Apply(p_camera);
    }

    /// <summary>Extends the clip distance; the cutoff and the fade stay.</summary>
    public static void ExtendClip(Camera p_camera, float p_reach)
    {
        if (p_camera == null)
        {
            return;
        }
        s_reach[p_camera] = p_reach;
        Apply(p_camera);
    }

    /// <summary>
    /// Sets the clip distance. On the editions with a horizon-wide ground,
    /// every other layer is culled at it.
    /// </summary>
    private static void Apply(Camera p_camera)
    {
        float o_far;
        float o_extra;
        // The clip is the larger of the far plane times 1.05 (or the camera's own clip when unset)
        // and any extension. A far plane of 2000 with no extension gives 2100.
        float o_clip = Mathf.Max(s_far.TryGetValue(p_camera, out o_far)
            ? o_far * ClipMargin : p_camera.farClipPlane,
            s_reach.TryGetValue(p_camera, out o_extra) ? o_extra : 0f);
        // Other editions have no horizon-wide ground: all-zero cull distances mean every layer
        // uses the far clip.
        if (!GameEditions.IsTitanium(AssetSource.World.Edition) && AssetSource.World.Edition != GameEdition.SiMW)
        {
            p_camera.layerCullDistances = new float[32];
            p_camera.farClipPlane = o_clip;
            return;
        }
        // The far clip goes out to at least GroundReach for the ground, and the per-layer
        // distances cull every other layer at the usual clip.
        p_camera.farClipPlane = Mathf.Max(o_clip, GroundReach);
        float[] o_culls = new float[32];
        for (int i_layer = 0; i_layer < o_culls.Length; i_layer++)
        {
            o_culls[i_layer] = o_clip;
        }
        // Zero makes the ground layer use the camera's far clip, not a cull distance of its own.
        o_culls[GroundLayer] = 0f;
        p_camera.layerCullDistances = o_culls;
    }

    /// <summary>The far plane; the camera's own clip distance when unset.</summary>
    public static float Get(Camera p_camera)
    {
        if (p_camera == null)
        {
            return 0f;
        }
        float o_far;
        return s_far.TryGetValue(p_camera, out o_far) ? o_far : p_camera.farClipPlane;
    }

    /// <summary>The far plane when one is set.</summary>
    public static bool TryGet(Camera p_camera, out float p_far)
    {
        // Only a far plane given through Set counts; the camera's own clip is not reported here.
        return s_far.TryGetValue(p_camera, out p_far);
    }

    /// <summary>Copies a camera's far plane and clip extension to another.</summary>
    public static void CopyTo(Camera p_from, Camera p_to)
    {
        if (p_from == null || p_to == null)
        {
            return;
        }
        float o_reach;
        if (s_reach.TryGetValue(p_from, out o_reach))
        {
            s_reach[p_to] = o_reach;
        }
        else
        {
            // The target gets no extension when the source has none, rather than keeping an old
            // one.
            s_reach.Remove(p_to);
        }
        // Set also applies the clip; a source with no far plane gives the target its own clip
        // distance as a fixed far plane.
        Set(p_to, Get(p_from));
    }
}
