using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// The sky. A compute shader (`Shaders/I76Sky`) composes six cube faces every frame from the
/// palette's backdrop colour, an optional dome texture and the scrolling horizon panels. The cube
/// becomes HDRP's HDRI sky in a shared volume profile, which also sets the ambient, tonemapping and
/// sun for the time of day.
/// </summary>
public sealed class I76Sky : MonoBehaviour
{
    /// <summary>
    /// Each face of the sky cube is this many texels square; the dispatch and both render targets
    /// are sized from it.
    /// </summary>
    const int FaceSize = 512;

    const float CloudSpeed = 0.0078125f;

    /// <summary>
    /// How far the horizon panels scroll per frame.
    /// </summary>
    const float ScrollPerFrame = 0.0009990088f;

    /// <summary>
    /// The distance of the eye from the dome, passed to the shader along the view direction.
    /// </summary>
    const float DomeBack = 100f;

    /// <summary>
    /// The range the view distance is clamped to.
    /// </summary>
    const float FarMin = 100f, FarMax = 100000f;

    /// <summary>
    /// The radius of the horizon ring.
    /// </summary>
    const float RingRadius = 6000f;

    /// <summary>
    /// The priority of the sky's profile in the shared volume.
    /// </summary>
    const float LayerOrder = 10f;
    UnityEngine.Rendering.VolumeProfile profile;
    IndirectLightingController indirect;
    HDRISky hdri;
    Light sun;
    ComputeShader shader;
    int kernel;

    public static I76Sky Current { get; private set; }

    /// <summary>
    /// Whether the current time of day counts as day.
    /// </summary>
    public bool Daylight { get; private set; }

    /// <summary>
    /// Builds the sky for the world under `parent`. `skyMap` is the dome's texture, or null for a
    /// map with none.
    /// </summary>
    public static I76Sky Apply(Transform parent, Color32[] palette, Texture2D skyMap, Texture2D[] horizon, int hour,
        int viewDistance)
    {
        if (!SystemInfo.supportsComputeShaders)
        {
            return null;
        }
        var shader = Resources.Load<ComputeShader>("Shaders/I76Sky");
        if (shader == null || !shader.HasKernel("Compose"))
        {
            return null;
        }
        var sky = new GameObject("I76 Sky").AddComponent<I76Sky>();
        sky.transform.SetParent(parent, false);
        sky.far = Mathf.Clamp(viewDistance, FarMin, FarMax);
        sky.SetPanels(horizon);
        sky.Setup(shader, palette, skyMap, hour);
        return sky;
    }

    void SetPanels(Texture2D[] panels)
    {
        // The panel height is half the chord between the ring's point at 90 degrees and the point
        // at 67.5 degrees. For the radius of 6000 that is about 1170.
        var corner = new Vector2(Mathf.Cos(Mathf.PI / 2f), Mathf.Sin(Mathf.PI / 2f)) * RingRadius;
        var ccw = new Vector2(Mathf.Cos(Mathf.PI / 2f * 0.75f), Mathf.Sin(Mathf.PI / 2f * 0.75f)) * RingRadius;
        panelHeight = (corner - ccw).magnitude * 0.5f;

        if (panels == null || panels.Length == 0 || panels[0] == null)
        {
            return;
        }
        // The array takes its size from the first panel. Later panels of another size are
        // resampled to match, because every layer of a Texture2DArray must share one size.
        int w = panels[0].width, h = panels[0].height;
        var horizonArray = new Texture2DArray(w, h, panels.Length, TextureFormat.RGBA32, true)
        {
            name = "I76 horizon"
        };
        horizonArray.wrapMode = TextureWrapMode.Clamp;
        horizonArray.filterMode = FilterMode.Trilinear;
        this.panels = horizonArray;
        for (int layer = 0; layer < panels.Length; layer++)
        {
            var texture = panels[layer];
            var pixels = texture.GetPixels32();
            if (texture.width != w || texture.height != h)
            {
                // A panel of another size is resampled nearest-neighbour on the CPU.
                var resized = new Color32[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        resized[y * w + x] = pixels[(y * texture.height / h) * texture.width + x * texture.width / w];
                pixels = resized;
            }
            for (int i = 0; i < pixels.Length; i++)
            {
                // Fully transparent texels are cleared to transparent black.
                if (pixels[i].a == 0)
                {
                    pixels[i] = new Color32(0, 0, 0, 0);
                }
            }
            this.panels.SetPixels32(pixels, layer, 0);
        }
        // Mipmaps are rebuilt from the uploaded layers, and the CPU copy is released. After this
        // the array can no longer be written with SetPixels32.
        this.panels.Apply(true, true);
    }

    void Setup(ComputeShader shader, Color32[] palette, Texture2D skyMap, int hour)
    {
        this.shader = shader;
        kernel = shader.FindKernel("Compose");
        this.skyMap = skyMap;
        view = Camera.main;
        // Palette entry 239 is the backdrop colour, so the palette must hold at least 240 entries.
        Color32 backdrop = palette[239];
        fill = new Vector4(backdrop.r / 255f, backdrop.g / 255f, backdrop.b / 255f, 1f);
        target = PvrSky.CreateTarget(FaceSize, "I76 Sky", TextureDimension.Cube, false);
        faces = PvrSky.CreateTarget(FaceSize, "I76 Sky Faces", TextureDimension.Tex2DArray, true);
        Compose();
        Color linear = ((Color)palette[239]).linear;
        // Rec. 709 luminance of the linear backdrop, times pi, gives the upper-hemisphere lux of a
        // uniform sky of that colour.
        float upperLux = Mathf.PI * (0.2126f * linear.r + 0.7152f * linear.g + 0.0722f * linear.b);
        // Shifting the hour by two before dividing by three makes the first period start at 22:00.
        // The extra 24 keeps a negative hour non-negative, so -1 maps to 23, then (23 + 2) % 24 *
        // 8 / 24 gives period 0.
        var time = TimesOfDay[(hour % 24 + 24 + 2) % 24 * 8 / 24];
        intensity = time.Intensity;
        Daylight = time.Daylight;
        // The profile must exist before ApplyTuning writes into its components, and the sun must
        // be found before its intensity is set.
        SetVolume(upperLux);
        SetSun(time);
        Current = this;
        ApplyTuning();
        // The profile is only registered once it is fully configured.
        SharedVolume.Add(profile, LayerOrder, true);
    }

    [SerializeField, Range(0f, 1f)]
    float ambient = 1f;

    [SerializeField]
    float skyLux = 20000f;

    [SerializeField]
    float sunLux = 20000f;

    float intensity = 1f;

    /// <summary>
    /// Eight three-hour periods starting at 22:00: whether it is day, the sun's angle from the
    /// vertical in degrees, and the light's intensity.
    /// </summary>
    static readonly (bool Daylight, float SunDegrees, float Intensity)[] TimesOfDay =
    {
        (false, 30f, 0.09375f),
        (false, 70f, 0.03125f),
        (true, 75f, 0.625f),
        (true, 55f, 1f),
        (true, 10f, 1f),
        (true, 45f, 1f),
        (true, 70f, 1f),
        (true, 75f, 1f),
    };

    void SetVolume(float upperLux)
    {
        profile = ScriptableObject.CreateInstance<UnityEngine.Rendering.VolumeProfile>();
        profile.name = "I76 Sky";
        var env = profile.Add<VisualEnvironment>(true);
        env.skyType.Override((int)SkyType.HDRI);
        env.skyAmbientMode.Override(SkyAmbientMode.Dynamic);
        indirect = profile.Add<IndirectLightingController>(true);
        hdri = profile.Add<HDRISky>(true);
        hdri.hdriSky.Override(target);
        hdri.updateMode.Override(EnvironmentUpdateMode.Realtime);
        hdri.skyIntensityMode.Override(SkyIntensityMode.Lux);
        // A floor of 0.0001 keeps the lux positive for a black backdrop.
        hdri.upperHemisphereLuxValue.Override(Mathf.Max(upperLux, 0.0001f));
        tonemapping = profile.Add<Tonemapping>(true);
        tonemapping.mode.Override(TonemappingMode.ACES);
        // Fog is added with its override disabled, so this profile leaves fog to other volumes.
        var fog = profile.Add<Fog>(false);
        fog.enabled.Override(false);
    }

    /// <summary>
    /// Whether the ACES tonemapping is on.
    /// </summary>
    public bool Aces
    {
        get => tonemapping != null && tonemapping.active;
        set
        {
            if (tonemapping == null || tonemapping.active == value)
            {
                return;
            }
            tonemapping.active = value;
            // Changes to the component only reach the shared volume after a commit.
            SharedVolume.Commit(profile);
        }
    }

    void SetSun((bool Daylight, float SunDegrees, float Intensity) time)
    {
        // The first directional light found becomes the sun. FindObjectsSortMode.None gives no
        // order, so with several directional lights the choice is arbitrary.
        foreach (Light candidate in FindObjectsByType<Light>(FindObjectsSortMode.None))
        {
            if (candidate.type == LightType.Directional)
            {
                sun = candidate;
                break;
            }
        }
        if (sun == null)
        {
            return;
        }

        // The sun's angle from the vertical, as a rotation about x.
        float pitch = time.SunDegrees * Mathf.Deg2Rad;
        Vector3 towards = -new Vector3(Mathf.Sin(pitch), Mathf.Cos(pitch), 0f);
        // Vector3.forward is the up hint, because the sun direction lies in the x-y plane and may
        // be near vertical.
        sun.transform.rotation = Quaternion.LookRotation(towards, Vector3.forward);

        // White by day, a cool blue at night.
        sun.color = time.Daylight ? Color.white : new Color(0.7f, 0.75f, 1f);
    }

    void ApplyTuning()
    {
        if (indirect != null)
        {
            indirect.indirectDiffuseLightingMultiplier.Override(ambient);
        }
        if (hdri != null)
        {
            // A floor of 0.02 keeps the sky faintly lit even in the darkest period.
            hdri.desiredLuxValue.Override(skyLux * Mathf.Max(intensity, 0.02f));
        }
        if (sun != null)
        {
            sun.intensity = sunLux * intensity;
        }
    }

    void LateUpdate()
    {
        if (target == null)
        {
            return;
        }
        // The two panel layers scroll in opposite directions. The remainder keeps each value
        // inside (-1, 1) so float precision does not drift over long sessions.
        scroll.x = (scroll.x - ScrollPerFrame) % 1f;
        scroll.y = (scroll.y + ScrollPerFrame) % 1f;
        Compose();
    }

    Vector4 fill;
    Vector2 scroll;
    Camera view;
    float far;
    UnityEngine.Rendering.HighDefinition.Tonemapping tonemapping;
    RenderTexture target;
    RenderTexture faces;
    Texture2D skyMap;
    Texture2DArray panels;
    static Texture2DArray emptyPanels;
    float panelHeight;

    void Compose()
    {
        if (view == null)
        {
            view = Camera.main;
        }
        // The eye, in sim coordinates.
        var eye = view != null ? I76Origin.ToSim(view.transform.position) : Vector3.zero;
        // Horizon panels can be switched off in settings without freeing the array.
        var showHorizon = panels != null && I76Settings.HorizonTextures != 0;
        shader.SetTexture(kernel, "_Result", faces);
        shader.SetInt("_Size", FaceSize);
        shader.SetVector("_Scroll", scroll);
        shader.SetFloat("_HasDome", skyMap != null ? 1f : 0f);
        shader.SetVector("_DomeEye", view != null ? -DomeBack * view.transform.forward : Vector3.zero);
        shader.SetVector("_Fill", fill);
        shader.SetTexture(kernel, "_SkyTex", skyMap != null ? skyMap : Texture2D.blackTexture);
        shader.SetFloat("_HasPanels", showHorizon ? 1f : 0f);
        shader.SetTexture(kernel, "_Panels", panels != null ? panels : (emptyPanels != null ? emptyPanels : (emptyPanels = EmptyPanels())));
        // A point's height over the panel's plane is its height over the eye, dropped by the
        // eye's own height, times the ring's magnification.
        shader.SetFloat("_PanelBase", -eye.y * (RingRadius / far + 0.2f));
        shader.SetFloat("_PanelHeight", panelHeight);
        shader.SetVector("_PanelSize", panels != null ? new Vector2(panels.width, panels.height) : Vector2.one);
        // Thread groups are assumed to be 8x8, with one group layer per cube face; the size is
        // rounded up to cover all 512 texels.
        const int Groups = (FaceSize + 7) / 8;
        shader.Dispatch(kernel, Groups, Groups, 6);
        // The kernel writes into a 2D array because a cube target is not used as a random-write
        // target here. Each slice is then copied into the matching cube face.
        for (int face = 0; face < 6; face++)
        {
            Graphics.CopyTexture(faces, face, 0, target, face, 0);
        }
    }

    static Texture2DArray EmptyPanels()
    {
        // No horizon: a single clear texel stands in.
        var layer = new Texture2DArray(1, 1, 1, TextureFormat.RGBA32, false)
        {
            name = "I76 no horizon"
        };
        layer.SetPixels32(new[] { new Color32(0, 0, 0, 0) }, 0, 0);
        layer.Apply(false, true);
        return layer;
    }

    void OnDestroy()
    {
        if (Current == this)
        {
            Current = null;
        }
        if (panels != null)
        {
            Destroy(panels);
        }
        // Remove is called even when profile is null.
        SharedVolume.Remove(profile);
        if (profile != null)
        {
            Destroy(profile);
        }
        if (target != null)
        {
            target.Release();
        }
        if (faces != null)
        {
            faces.Release();
        }
        // Release frees the GPU memory; Destroy then removes the texture objects themselves.
        Destroy(target);
        Destroy(faces);
    }
}
