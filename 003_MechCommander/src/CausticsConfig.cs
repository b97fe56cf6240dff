/*
 * Keeps one set of caustics, water, haze and light-shaft settings per game edition, cached in
 * memory and stored as JSON next to the game's files. Current fills the cache for the active
 * edition the first time it is asked: it reads the edition's own file, then the shared legacy
 * file, and otherwise uses the field defaults. Save clones the given settings into the cache and
 * writes them to the edition's file. The edition is read again at every call, so switching
 * editions switches both the object Current returns and the file Save writes. Listeners hear of
 * changes only when a caller invokes NotifyChanged, because neither Save nor the Current setter
 * raises Changed.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Caustics settings, saved per game edition: <c>caustics_&lt;edition&gt;.json</c>.
/// </summary>
public static class CausticsConfig
{
    /// <summary>
    /// Serializable so that JsonUtility reads and writes every public field and the inspector shows
    /// them with their Header, Tooltip and Range attributes. Range only limits the inspector's
    /// sliders, so values that come from a hand-edited file are not clamped.
    /// </summary>
    [Serializable]
    public sealed class Settings
    {
        // ---------------- Old procedural pattern (unused: the caustics come from the waves) ----------------
        [Header("Old procedural pattern (unused: the caustics come from the waves)")]
        [Tooltip("How many frames one loop of the animation has. More is smoother, slower to rebuild.")]
        [Range(8, 128)] public int frames = 64;
        [Tooltip("How many big cells span one tile of the pattern. More = smaller, busier big ripples.")]
        [Range(1, 16)] public int coarseCells = 5;
        [Tooltip("How many small cells span one tile, laid over the big ones. More = finer detail.")]
        [Range(1, 32)] public int fineCells = 9;
        [Tooltip("Thickness of the bright lines between the big cells. Higher = fatter, softer lines.")]
        [Range(0.005f, 0.3f)] public float coarseWidth = 0.07f;
        [Tooltip("Thickness of the bright lines between the small cells.")]
        [Range(0.005f, 0.3f)] public float fineWidth = 0.06f;
        [Tooltip("How bright the small cells' lines are compared with the big cells' lines. 0 hides them.")]
        [Range(0f, 1f)] public float fineWeight = 0.7f;
        [Tooltip("Light between the lines (the dark parts of the pattern). 0 = black between lines.")]
        [Range(0f, 1f)] public float floor = 0.3f;
        [Tooltip("How much brighter the lines are than the dark parts.")]
        [Range(0f, 10f)] public float gain = 0.9f;
        [Tooltip("The wind's direction in degrees: the way most waves run.")]
        [Range(0f, 360f)] public float windDirection = 0f;

        // ---------------- Caustics on surfaces ----------------
        [Header("Caustics on surfaces")]
        [Tooltip("Size in metres of one tile of the waves (and so of their caustics).")]
        [Range(1f, 3000f)] public float tileMetres = 16f;
        [Tooltip("Seconds for the animation to loop once. Higher = slower ripples.")]
        [Range(0.5f, 60f)] public float loopSeconds = 8f;
        [Tooltip("Brightness of each of the two caustic lights, as a fraction of the sun's.")]
        [Range(0f, 20f)] public float lightShare = 0.5f;
        [Tooltip("Titanium: the water's refractive index; the light bends this much at the surface (1 = straight through, 1.333 = water).")]
        [Range(1f, 2f)] public float refractiveIndex = 1.333f;

        // ---------------- View ----------------
        [Header("View")]
        [Tooltip("How far you see in metres (the world's far plane, its distance fade and the shadows' reach), so the water reaches the horizon. -1 = the mission's own.")]
        public float viewDistanceMetres = 5000f;

        // ---------------- Water surface ----------------
        [Header("Water surface and waves")]
        [Tooltip("Draws the water's surface: from below, the sky through Snell's window and the deep water mirrored outside it; from above, reflection and refraction.")]
        public bool showSurface = true;
        [Tooltip("How bright the sky is through the surface (Snell's window from below, the reflection from above).")]
        [Range(0f, 20f)] public float surfaceBrightness = 1f;
        /// <summary>
        /// The three-argument Color constructor sets alpha to 1.
        /// </summary>
        [Tooltip("The deep water's colour: what the surface mirrors outside Snell's window, and the water's haze toward the surface.")]
        public Color surfaceTint = new Color(0.020f, 0.120f, 0.200f);
        [Tooltip("The waves' heights, x what the wind's spectrum gives them. Taller = stronger caustics and a more broken-up surface.")]
        [Range(0f, 10f)] public float waveHeight = 1f;
        [Tooltip("Wind speed in m/s: the spectrum's peak (higher = longer, taller waves).")]
        [Range(0.5f, 30f)] public float windSpeed = 5f;
        [Tooltip("0 = waves all run with the wind, 1 = every way alike.")]
        [Range(0f, 1f)] public float turbulence = 0.3f;
        /// <summary>
        /// Has no Range, so any int is accepted as a seed.
        /// </summary>
        [Tooltip("Which random set of waves is drawn from the spectrum.")]
        public int waveSeed = 1;
        [Tooltip("How fast the waves move, against real deep-water waves of their size.")]
        [Range(0f, 10f)] public float waveSpeed = 1f;
        [Tooltip("The depth in metres where the waves focus the light into the sharpest caustic lines.")]
        [Range(0.1f, 500f)] public float causticFocus = 20f;
        [Tooltip("From above: how far the waves bend what's seen through the surface.")]
        [Range(0f, 0.5f)] public float waterDistortion = 0.05f;

        // ---------------- Distance ----------------
        [Header("Caustic light boxes (resolutions apply on the next load)")]
        [Tooltip("Width in metres of the area round the camera that gets caustics and shadows (never less than the shafts' reach, twice depthExtentMetres). Bigger = more coverage, blurrier shadows.")]
        [Range(16f, 2048f)] public float boxMetres = 256f;
        [Tooltip("How far in metres each light reaches along its direction, centred on the camera.")]
        [Range(10f, 5000f)] public float boxRangeMetres = 1000f;
        [Tooltip("How far in metres from the camera geometry casts shadows (HDRP's Max Shadow Distance). Too short and the tunnel lets light and shafts through. -1 = enough to cover the boxes.")]
        public float shadowDistanceMetres = -1f;
        /// <summary>
        /// Neither this nor cookieResolution has a Range, so any int typed in is kept as it is.
        /// </summary>
        [Tooltip("Shadow map size for each light. Higher = sharper tunnel edges, more memory.")]
        public int shadowResolution = 1024;
        [Tooltip("Texture size of the pattern stretched across each box. Higher = crisper pattern.")]
        public int cookieResolution = 1024;

        // ---------------- Haze ----------------
        [Header("Underwater haze (the mission's fog)")]
        [Tooltip("The haze evenly thick at every height, as Titanium's fog is. Off: the mission's own fog shape (DOS keeps it to the bottom 50 m).")]
        public bool uniformHaze = true;
        [Tooltip("How far in metres you see through the haze: lower = murkier. -1 = the mission's own distance.")]
        public float hazeMetres = -1f;
        [Tooltip("Past the far plane the background is the fog's edge color: the sky fogged as if it were at the far plane (DOS also stretches the volumetric fog there).")]
        public bool matchFogEdge = true;

        // ---------------- Shafts ----------------
        [Header("Light shafts (volumetric fog)")]
        [Tooltip("Height of the water's surface, where shafts start, in game units (1 unit = 1 cm; 32767 = 327.67 m).")]
        public int surfaceUnits = 32767;
        [Tooltip("How far in metres the shafts reach down from the surface.")]
        [Range(1f, 1000f)] public float shaftLengthMetres = 100f;
        [Tooltip("Over how many metres at their lower end the shafts fade out.")]
        [Range(0f, 1000f)] public float shaftFadeMetres = 30f;
        [Tooltip("How strongly the caustic lights show in the fog, i.e. shaft brightness. 0 = no shafts.")]
        [Range(0f, 16f)] public float volumetricDimmer = 1f;
        [Tooltip("The shafts' fog thickness: lower = denser, stronger shafts. -1 = as thick as the mission's fog.")]
        public float meanFreePath = -1f;
        [Tooltip("The caustic lights' colour: tints the shafts and the caustics on surfaces. The haze keeps its own colour.")]
        public Color shaftColor = Color.white;
        [Tooltip("How much of the sky's ambient light fills the fog. Lower = darker haze, so the shafts stand out.")]
        [Range(0f, 1f)] public float ambientInFog = 1f;
        [Tooltip("Forward scattering: the glow looking toward the light's source. 0 = none, 0.6 = about 2.5x toward it, 0.9 = an intense spot.")]
        [Range(-1f, 1f)] public float anisotropy = 0.6f;
        [Tooltip("How tight the halo is, its light kept (tighter = brighter centre): 8 = broad haze (about 27 degrees), 256 = a distinct glow (about 6), 2000+ = a sun-like spot.")]
        [Range(1f, 8192f)] public float glowTightness = 256f;
        [Tooltip("Unused: the waves themselves break the sun up now.")]
        [Range(0f, 1f)] public float glowBreakup = 0.8f;
        /// <summary>
        /// Has no initializer, so a freshly constructed Settings has a glow of 0.
        /// </summary>
        [Tooltip("The sun seen through the surface (Snell's window from below, its glint from above), broken up by the waves. 0 = none.")]
        [Range(0f, 200f)] public float glow;
        [Tooltip("How many steps each view ray takes through the water for the shafts. More = smoother, slower.")]
        [Range(1, 64)] public int shaftSteps = 32;
        [Tooltip("How far in metres from the camera the shafts are drawn.")]
        [Range(10f, 1000f)] public float depthExtentMetres = 250f;
        [Tooltip("Shaft detail versus cost: 0 = cheapest and blurriest, 1 = sharpest.")]
        [Range(0f, 1f)] public float quality = 0.25f;

        /// <summary>
        /// Every field is a value type (int, float, bool or the Color struct), so this shallow copy
        /// shares no state with the original.
        /// </summary>
        public Settings Clone() => (Settings)MemberwiseClone();
        /// <summary>Everything the caustic pattern is made from.</summary>
        public string PatternKey =>
            $"{frames},{coarseCells},{fineCells},{coarseWidth},{fineWidth},{fineWeight},{floor},{gain}";
    }

    /// <summary>
    /// Holds one cached Settings object per edition. Current fills it lazily, and Save and the
    /// Current setter overwrite it.
    /// </summary>
    private static readonly Dictionary<GameEdition, Settings> s_byEdition = new Dictionary<GameEdition, Settings>();

    /// <summary>
    /// Cleared by ResetStatics, so subscribers must register again after each play-mode start.
    /// </summary>
    public static event Action Changed;
    public static void NotifyChanged() => Changed?.Invoke();

    /// <summary>
    /// Read on every use, so the cache key and the file path always follow whichever edition the
    /// world holds at that moment.
    /// </summary>
    public static GameEdition Edition => AssetSource.World.Edition;

    public static string FilePath => FilePathFor(Edition);

    /// <summary>
    /// The enum is interpolated by its member name, so each edition gets a file named caustics_
    /// followed by that name and .json.
    /// </summary>
    private static string FilePathFor(GameEdition p_edition) =>
        GameFiles.SimFile($"caustics_{p_edition}.json");

    /// <summary>
    /// Shared fallback that Load reads for any edition that has no file of its own yet.
    /// </summary>
    private static string LegacyPath => GameFiles.SimFile("caustics.json");

    /// <summary>The settings of whichever edition is loaded, read from its own file.</summary>
    public static Settings Current
    {
        get
        {
            // The edition is captured once, so the lookup and the store use the same key even if
            // the world changes in between.
            GameEdition edition = Edition;
            if (!s_byEdition.TryGetValue(edition, out Settings settings))
            {
                // Defaults are cached as well, so a missing file is looked for only once per
                // edition until the statics are reset.
                settings = Load() ?? new Settings();
                s_byEdition[edition] = settings;
            }

            // Returns the shared cached instance, so edits made through it are seen by every
            // reader without any save.
            return settings;
        }
        // Replaces the cached object only: nothing is written to disk and Changed is not raised.
        set => s_byEdition[Edition] = value;
    }

    /// <summary>
    /// SubsystemRegistration runs at the start of play, so a cache and subscribers left over from
    /// an earlier session in the editor do not carry into the next one.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_byEdition.Clear();
        Changed = null;
    }

    /// <summary>
    /// Falls back to the legacy file only when the edition file is missing or unreadable, and
    /// returns null when neither can be read.
    /// </summary>
    public static Settings Load() => Read(FilePath) ?? Read(LegacyPath);

    /// <summary>
    /// Returns null instead of throwing, so a missing file, an I/O or permission failure, or an
    /// ArgumentException from the JSON parser makes Load fall through to its next source.
    /// </summary>
    private static Settings Read(string p_path)
    {
        try
        {
            if (!File.Exists(p_path))
            {
                return null;
            }

            return JsonUtility.FromJson<Settings>(File.ReadAllText(p_path));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            Debug.LogWarning($"CausticsConfig: {p_path} could not be read: {e.Message}");
            return null;
        }
    }

    public static void Save(Settings p_settings)
    {
        // Cloning means later edits to the caller's object do not reach the cache until Save is
        // called again.
        Settings saved = p_settings.Clone();
        // The cache is updated before the write, so Current returns the new values even if writing
        // the file fails.
        s_byEdition[Edition] = saved;
        try
        {
            // Passing true writes indented JSON.
            File.WriteAllText(FilePath, JsonUtility.ToJson(saved, true));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A failed write is only logged, so the settings last until the statics are reset and
            // are then lost.
            Debug.LogWarning($"CausticsConfig: {FilePath} could not be written: {e.Message}");
        }
    }
}
