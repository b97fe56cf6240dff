/*
 * Renders sky and ground layers into a cube map around the eye using a compute shader. Create
 * checks for compute support and a usable "Compose" kernel. The constructor reads tiling,
 * animation rate and fog from SKYGND.PAR, takes texture slots 140 and 8, derives the background
 * colour, fog colour and UpperLux from texture averages and ambient light, and allocates the cube
 * target and a writable six-slice array. Each Update advances the scroll from the render clock,
 * and Compose dispatches the kernel into the array and copies each slice onto a cube face. Release
 * frees both textures, after which Update does nothing.
 */
using System;
using System.Globalization;
using MWImporter;
using BWD = MWImporter.BWD;
using UnityEngine;
using UnityEngine.Rendering;

/// The sky and ground layers composed into a cube map around the eye, with fog,
/// from the mission's sky textures and the settings in SKYGND.PAR.
public sealed class PvrSky
{
    private const int SkyTexture = 140;
    private const int GroundTexture = 8;

    /// <summary>
    /// Layer periods are these extents divided by the tile counts: tile_sky 12 gives about 5.33e6.
    /// </summary>
    private const float SkyExtent = 64e6f;
    private const float GroundExtent = 16e6f;

    private const float FramesPerSecond = 30f;
    private const float TicksPerSecond = 181f;

    private readonly ComputeShader shader;
    private readonly int kernel;
    private readonly Texture2D skyTexture;
    private readonly Texture2D groundTexture;
    private readonly float skyPeriod;
    private readonly float groundPeriod;
    private readonly float scrollSpeed;
    private RenderTexture target;
    private RenderTexture faces;
    /// <summary>
    /// Kept in [0,1) by Update.
    /// </summary>
    private float scroll;
    private float lastClock;

    public RenderTexture Current { get { return target; } }

    public float FogDensity { get; set; }

    /// <summary>
    /// Keeps the file's value while callers may change FogDensity.
    /// </summary>
    public float FileFogDensity { get; }

    public Color Background { get; private set; }

    public Color FogColor { get; private set; }

    /// The luminance of the sky's average colour, scaled by π.
    public float UpperLux { get; private set; }

    /// Null when the graphics API cannot run the compose shader.
    public static PvrSky Create(SceneModel.WorldSettings p_settings, SceneLoad p_textures, string p_prefix, int p_size)
    {
        if (!SystemInfo.supportsComputeShaders)
        {
            return null;
        }
        ComputeShader shader = Resources.Load<ComputeShader>("Shaders/PvrSky");
        // HasKernel is tested first because FindKernel throws for a missing kernel.
        if (shader == null || !shader.HasKernel("Compose")
            || !shader.IsSupported(shader.FindKernel("Compose")))
        {
            return null;
        }
        return new PvrSky(shader, p_settings, p_textures, p_prefix, p_size);
    }

    private PvrSky(ComputeShader p_shader, SceneModel.WorldSettings p_settings,
        SceneLoad p_textures, string p_prefix, int p_size)
    {
        shader = p_shader;
        kernel = shader.FindKernel("Compose");

        float tileSky, tileGround, animRate, fog;
        Load(p_prefix, out tileSky, out tileGround, out animRate, out fog);
        FileFogDensity = FogDensity = fog;
        Texture2D sky = Slot(p_textures, SkyTexture);
        Texture2D ground = Slot(p_textures, GroundTexture);
        // A layer is drawn only when its tile count is above 1; otherwise it stays null and its
        // period is 0.
        if (sky != null && tileSky > 1f)
        {
            skyTexture = sky;
        }
        if (ground != null && tileGround > 1f)
        {
            groundTexture = ground;
        }
        skyPeriod = skyTexture != null ? SkyExtent / tileSky : 0f;
        groundPeriod = groundTexture != null ? GroundExtent / tileGround : 0f;
        // With the defaults this is 12 × 0.0001 = 0.0012, set even when there is no sky layer.
        scrollSpeed = tileSky * animRate;
        lastClock = SimClock.RenderTicks;

        // Grey ambient from Ambient × 3 / 256, so 64 gives 0.75; black when the settings have no
        // light.
        Color ambient = Color.white * (p_settings.HasLight ? p_settings.Ambient * 3f / 256f : 0f);
        Color skyMean = Average(sky);
        Color groundMean = Average(ground);
        // The first matching case wins. A negative tile_ground with a ground texture makes both
        // colours the ground mean; with no ground layer, the sky mean or the ambient is used; when
        // the sky is not drawn, the ground and ambient are averaged; otherwise all three are.
        if (tileGround < 0f && ground != null)
        {
            Background = FogColor = groundMean;
        }
        else if (groundTexture == null)
        {
            if (sky != null && skyTexture != null && tileSky != 1f)
            {
                Background = skyMean;
                FogColor = (ambient + skyMean) * 0.5f;
            }
            else
            {
                Background = FogColor = ambient;
            }
        }
        else if (!p_settings.DrawSky || tileSky == 1f)
        {
            Background = FogColor = (groundMean + ambient) * 0.5f;
        }
        else
        {
            Background = FogColor = (groundMean + ambient + skyMean) / 3f;
        }
        // Each channel is clamped to 0..1 and alpha is set to 1.
        Background = Clamp(Background);
        FogColor = Clamp(FogColor);

        Color background = skyTexture != null ? skyMean : Background;
        // Rec. 709 luminance weights on linear values; pure white gives π, about 3.14.
        UpperLux = Mathf.PI * (0.2126f * background.linear.r + 0.7152f * background.linear.g
            + 0.0722f * background.linear.b);

        // Compute shaders can write only into random-write textures, so the kernel fills the
        // six-slice array, which is then copied into the cube map.
        target = CreateTarget(p_size, "PowerVR Sky", TextureDimension.Cube, false);
        faces = CreateTarget(p_size, "PowerVR Sky Faces", TextureDimension.Tex2DArray, true);
    }

    private static Color Clamp(Color p_color)
    {
        return new Color(Mathf.Clamp01(p_color.r), Mathf.Clamp01(p_color.g), Mathf.Clamp01(p_color.b), 1f);
    }

    /// The settings of the first stanza whose mission matches the prefix, or of the
    /// last stanza read, over the defaults.
    private static void Load(string p_prefix, out float p_tileSky, out float p_tileGround,
        out float p_animRate, out float p_fog)
    {
        // These defaults stand when the file is missing or a key is absent.
        p_tileSky = 12f;
        p_tileGround = 50f;
        p_animRate = 0.0001f;
        p_fog = 0f;
        string[] lines = AssetSource.World.ReadLines("SKYGND.PAR");
        if (lines == null)
        {
            return;
        }
        // Each line is one stanza. Values carry over between stanzas, so a key missing from the
        // matching stanza keeps the value of an earlier one.
        foreach (string stanza in lines)
        {
            string mission = null;
            /// Tokens are split on spaces and tabs only.
            foreach (string token in stanza.Split(new[] { ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = token.IndexOf('=');
                if (eq < 0)
                {
                    continue;
                }
                string key = token.Substring(0, eq);
                string value = token.Substring(eq + 1);
                float number;
                // A value that doesn't parse leaves 0, so "tile_sky=x" sets the tile count to 0.
                float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
                switch (key)
                {
                case "mission":
                    mission = value.Length > 4 ? value.Substring(0, 4) : value;
                    break;
                case "tile_sky":    p_tileSky = number; break;
                case "tile_ground": p_tileGround = number; break;
                case "anim_rate":   p_animRate = number; break;
                case "fog":         p_fog = number; break;
                }
            }
            // "mission=abcdef" is cut to "abcd" and matches the prefix "ABCD12" regardless of
            // case; a prefix shorter than 4 never matches, so the last stanza's values remain.
            if (mission != null && !string.IsNullOrEmpty(p_prefix) && p_prefix.Length >= 4
                && string.Compare(p_prefix, 0, mission, 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }
        }
    }

    internal static Texture2D Slot(SceneLoad p_textures, int p_index)
    {
        if (p_textures == null || p_textures.textures == null)
        {
            return null;
        }
        // The first container whose slot holds a frame with a texture wins.
        foreach (BWD.BWDTextureContainer container in p_textures.textures)
        {
            BWD.BWDTextureID id;
            if (container.Textures != null
                && container.Textures.TryGetValue(BWD.BWDTextureContainer.FaceSlot(p_index), out id)
                && id.Frames != null && id.Frames.Count > 0)
            {
                Texture2D texture = id.Frames[0].TextureReference.texture;
                if (texture != null)
                {
                    return texture;
                }
            }
        }
        return null;
    }

    /// The mean of a 16×16 downsample of the texture, returned in gamma space.
    /// Empty slots read as black.
    internal static Color Average(Texture2D p_texture)
    {
        if (p_texture == null)
        {
            return Color.black;
        }
        /// Read the GPU copy back.
        RenderTexture gpu = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGBHalf,
            RenderTextureReadWrite.Linear);
        // Blitting into a 16×16 temporary target downsamples the texture on the GPU.
        Graphics.Blit(p_texture, gpu);
        // ReadPixels reads from the active target, so it is swapped in and the caller's target is
        // restored afterwards.
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = gpu;
        Texture2D readable = new Texture2D(16, 16, TextureFormat.RGBAHalf, false, true);
        readable.ReadPixels(new Rect(0, 0, 16, 16), 0, 0, false);
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(gpu);
        Color sum = Color.black;
        foreach (Color pixel in readable.GetPixels())
        {
            sum += pixel;
        }
        UnityEngine.Object.Destroy(readable);
        // Divides by the 256 pixels read, then converts the result to gamma space.
        sum /= 16f * 16f;
        return new Color(sum.r, sum.g, sum.b, 1f).gamma;
    }

    internal static RenderTexture CreateTarget(int p_size, string p_name,
        TextureDimension p_dimension, bool p_write)
    {
        RenderTexture tex = new RenderTexture(p_size, p_size, 0, RenderTextureFormat.ARGBHalf,
            RenderTextureReadWrite.Linear) { name = p_name };
        tex.dimension = p_dimension;
        // The face array needs six slices; the cube map keeps a depth of 1.
        tex.volumeDepth = p_dimension == TextureDimension.Tex2DArray ? 6 : 1;
        tex.enableRandomWrite = p_write;
        tex.useMipMap = false;
        tex.wrapMode = TextureWrapMode.Clamp;
        tex.filterMode = FilterMode.Bilinear;
        tex.Create();
        return tex;
    }

    /// Advance the scroll by the render clock and recompose around the eye.
    public void Update(Vector3 p_eye)
    {
        if (target == null)
        {
            return;
        }

        float lastIndex = SimClock.RenderTicks;
        // A clock that runs backwards advances the scroll by zero.
        float skyDeltaT = Mathf.Max(lastIndex - lastClock, 0f);
        lastClock = lastIndex;
        // At 0.0012 per tick scaled by 30/181, 181 ticks add 0.036.
        scroll += scrollSpeed * skyDeltaT * FramesPerSecond / TicksPerSecond;
        scroll -= Mathf.Floor(scroll);
        Compose(p_eye);
    }

    private static Vector2 Repeats(Vector3 p_eye, float p_period)
    {
        if (p_period <= 0f)
        {
            return Vector2.zero;
        }
        // Fraction of the eye's position in periods: x = 12e6 with a period of 5.33e6 gives 2.25,
        // and so 0.25.
        double u = p_eye.x / p_period;
        double v = p_eye.z / p_period;
        return new Vector2((float)(u - Math.Floor(u)), (float)(v - Math.Floor(v)));
    }

    private void Compose(Vector3 p_eye)
    {
        shader.SetTexture(kernel, "_Result", faces);
        shader.SetInt("_Size", target.width);
        shader.SetFloat("_EyeY", p_eye.y);
        // The scroll moves the sky along both axes equally.
        Vector2 skyRepeat = Repeats(p_eye, skyPeriod) + new Vector2(scroll, scroll);
        shader.SetVector("_SkyEye", skyRepeat);
        shader.SetVector("_GroundEye", Repeats(p_eye, groundPeriod));
        shader.SetFloat("_SkyPeriod", skyPeriod);
        shader.SetFloat("_GroundPeriod", groundPeriod);
        shader.SetFloat("_FogDensity", FogDensity);
        shader.SetVector("_FogColor", new Vector3(FogColor.r, FogColor.g, FogColor.b));
        shader.SetVector("_Background", new Vector3(Background.r, Background.g, Background.b));
        // An absent layer is bound to Unity's black texture, so the kernel always has both inputs.
        shader.SetTexture(kernel, "_SkyTex", skyTexture != null ? skyTexture : Texture2D.blackTexture);
        shader.SetTexture(kernel, "_GroundTex", groundTexture != null ? groundTexture : Texture2D.blackTexture);
        /// Both layers repeat.
        if (skyTexture != null)
        {
            skyTexture.wrapMode = TextureWrapMode.Repeat;
        }
        if (groundTexture != null)
        {
            groundTexture.wrapMode = TextureWrapMode.Repeat;
        }
        // Rounds up: a 100-pixel face gives 13 groups per axis; z covers the six faces.
        int groups = (target.width + 7) / 8;
        shader.Dispatch(kernel, groups, groups, 6);
        /// Each face is copied into the cube map separately.
        for (int face = 0; face < 6; face++)
        {
            Graphics.CopyTexture(faces, face, 0, target, face, 0);
        }
    }

    public void Release()
    {
        if (target != null)
        {
            target.Release();
        }
        if (faces != null)
        {
            faces.Release();
        }
        // Release frees the GPU memory, Destroy frees the objects, and the null fields make Update
        // return early.
        UnityEngine.Object.Destroy(target);
        UnityEngine.Object.Destroy(faces);
        target = faces = null;
    }
}
