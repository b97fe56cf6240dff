/*
 * Renders an animated sky cubemap with a compute shader for the editions accepted by For. Create
 * returns null when compute shaders, the shader resource or its Compose kernel are unavailable, so
 * callers must cope with having no sky. The constructor reads tiling and animation rate from
 * SKYGND.PAR, fetches the sky and ground textures, derives the background color and UpperLux, and
 * allocates an array target and a cube target of p_size. Each Update advances the scroll from the
 * render clock, fills six array slices and copies them into the cube exposed by Current; Release
 * frees both targets.
 */
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class MatroxSky
{
    const int SkyTexture = 140;
    const int GroundTexture = 8;
    const float FramesPerSecond = 30f;

    readonly ComputeShader shader;
    readonly int kernel;
    readonly Texture2D skyTexture;
    readonly Texture2D groundTexture;
    readonly float tileSky;
    readonly float tileGround;
    readonly float scrollSpeed;
    readonly Color background;
    /// <summary>
    /// target is the cube handed out by Current; faces is the array the kernel writes to, and its
    /// slices are copied into target afterwards.
    /// </summary>
    RenderTexture target;
    RenderTexture faces;
    /// <summary>
    /// scroll is kept in [0,1); lastClock is the render time of the previous Update.
    /// </summary>
    float scroll;
    float lastClock;

    public RenderTexture Current
    {
        get { return target; }
    }

    public float UpperLux
    {
        get;
    }

    public static bool For(GameEdition p_edition)
    {
        return p_edition == GameEdition.Final131 || p_edition == GameEdition.Platinum
            || p_edition == GameEdition.Glide202;
    }

    public static MatroxSky Create(SceneLoad p_textures, string p_prefix, int p_size)
    {
        if (!SystemInfo.supportsComputeShaders)
        {
            return null;
        }
        ComputeShader shader = Resources.Load<ComputeShader>("Shaders/MatroxSky");
        if (shader == null || !shader.HasKernel("Compose")
            || !shader.IsSupported(shader.FindKernel("Compose")))
        {
            return null;
        }
        return new MatroxSky(shader, p_textures, p_prefix, p_size);
    }

    MatroxSky(ComputeShader p_shader, SceneLoad p_textures, string p_prefix, int p_size)
    {
        shader = p_shader;
        kernel = shader.FindKernel("Compose");
        bool glide = AssetSource.World.Edition == GameEdition.Glide202;
        float animRate;
        Load(p_prefix, glide, out tileSky, out tileGround, out animRate);
        skyTexture = PvrSky.Slot(p_textures, SkyTexture);
        groundTexture = PvrSky.Slot(p_textures, GroundTexture);
        // Scroll speed scales with sky tiling, e.g. the defaults 12 and 0.0001 give 0.0012.
        scrollSpeed = tileSky * animRate;
        lastClock = SimClock.RenderTicks;

        Color sky = PvrSky.Average(skyTexture);
        // The background is black when no ground texture exists or on Glide; otherwise it is the
        // ground average.
        background = groundTexture == null || glide ? Color.black : PvrSky.Average(groundTexture);
        Color ambient = skyTexture != null ? sky : background;
        // UpperLux is pi times the Rec. 709 luminance of the linear sky average, or of the
        // background when no sky texture exists.
        UpperLux = Mathf.PI * (0.2126f * ambient.linear.r + 0.7152f * ambient.linear.g
            + 0.0722f * ambient.linear.b);

        target = PvrSky.CreateTarget(p_size, "Matrox Sky", TextureDimension.Cube, false);
        faces = PvrSky.CreateTarget(p_size, "Matrox Sky Faces",
            TextureDimension.Tex2DArray, true);
    }

    static void Load(string p_prefix, bool p_glide, out float p_tileSky,
        out float p_tileGround, out float p_animRate)
    {
        // These defaults are kept when SKYGND.PAR can't be read, and in that case the Glide values
        // below are not applied either.
        p_tileSky = 12f;
        p_tileGround = 50f;
        p_animRate = 0.0001f;
        string[] lines = AssetSource.World.ReadLines("SKYGND.PAR");
        if (lines == null)
        {
            return;
        }
        foreach (string source in lines)
        {
            string records = null;
            foreach (string token in source.Split(new[] { ' ', '\t' },
                System.StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = token.IndexOf('=');
                if (equals < 0)
                {
                    continue;
                }
                string key = token.Substring(0, equals);
                string value = token.Substring(equals + 1);
                float parsed;
                // A value that fails to parse becomes 0, and keys from every line read so far
                // stick, not only those on the matching line.
                float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture,
                    out parsed);
                switch (key)
                {
                    case "mission":
                        // Only the first four characters of mission are compared, ignoring case,
                        // against the prefix; e.g. mission=m0105x matches prefix M010a.
                        records = value.Length <= 4 ? value : value.Substring(0, 4);
                        break;
                    case "tile_sky":
                        p_tileSky = parsed;
                        break;
                    case "tile_ground":
                        p_tileGround = parsed;
                        break;
                    case "anim_rate":
                        p_animRate = parsed;
                        break;
                }
            }
            if (records != null && !string.IsNullOrEmpty(p_prefix)
                && p_prefix.Length >= 4 && string.Compare(p_prefix, 0, records, 0, 4,
                System.StringComparison.OrdinalIgnoreCase) == 0)
            {
                return;
            }
        }
        // Reached only when no line matched; Glide then replaces whatever was parsed.
        if (p_glide)
        {
            p_tileSky = 4f;
            p_tileGround = 20000f;
            p_animRate = 0.0004f;
        }
    }

    public void Update(Vector3 p_eye)
    {
        if (target == null)
        {
            return;
        }

        float clock = SimClock.RenderTicks;
        // Elapsed time is clamped at zero so a clock that steps back doesn't reverse the scroll.
        float elapsed = Mathf.Max(clock - lastClock, 0f);
        lastClock = clock;
        scroll += scrollSpeed * elapsed * FramesPerSecond / 181f;
        // Keeps scroll fractional, e.g. 1.05 becomes 0.05.
        scroll -= Mathf.Floor(scroll);

        shader.SetTexture(kernel, "_Result", faces);
        shader.SetInt("_Size", target.width);
        shader.SetVector("_Eye", p_eye);
        shader.SetFloat("_Scroll", scroll);
        // A missing texture gets tiling 0 and a black texture, so the kernel still has valid
        // inputs.
        shader.SetFloat("_TileSky", skyTexture != null ? tileSky : 0f);
        shader.SetFloat("_TileGround", groundTexture != null ? tileGround : 0f);
        shader.SetVector("_Background", new Vector3(background.r, background.g, background.b));
        shader.SetTexture(kernel, "_SkyTex", skyTexture != null ? skyTexture : Texture2D.blackTexture);
        shader.SetTexture(kernel, "_GroundTex",
            groundTexture != null ? groundTexture : Texture2D.blackTexture);
        if (skyTexture != null)
        {
            skyTexture.wrapMode = TextureWrapMode.Repeat;
        }
        if (groundTexture != null)
        {
            groundTexture.wrapMode = TextureWrapMode.Repeat;
        }

        // Rounds width/8 up per axis, e.g. a width of 100 gives 13 groups, with one group layer
        // per cube face.
        int groups = (target.width + 7) / 8;
        shader.Dispatch(kernel, groups, groups, 6);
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
        Object.Destroy(target);
        Object.Destroy(faces);
        // Nulling target makes later Update calls return at once.
        target = faces = null;
    }
}
