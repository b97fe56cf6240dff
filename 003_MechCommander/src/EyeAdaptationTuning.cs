/*
 * Holds the automatic-exposure settings as inspector fields on a single persistent object. In
 * Awake it builds its own runtime VolumeProfile with one Exposure override, seeds the fields from
 * the Resources asset when present, and hands the profile to SharedVolume. Every change, whether
 * from LoadFrom or an inspector edit, goes through Push, which writes all fields into the override
 * and commits the profile again.
 */
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Eye adaptation (automatic exposure) settings, pushed into a shared HDRP volume. The starting
/// values come from the Exposure override in Resources/EyeAdaptation.asset.
/// </summary>
public class EyeAdaptationTuning : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Only Create assigns this. AddComponent runs Awake before the assignment returns, so Awake
    /// must not rely on Instance.
    /// </summary>
    public static EyeAdaptationTuning Instance { get; private set; }

    public ExposureMode mode = ExposureMode.Automatic;
    public float fixedExposure = 12.5f;
    public float limitMin = 5f;
    public float limitMax = 14f;
    public float compensation;

    public MeteringMode meteringMode = MeteringMode.CenterWeighted;
    public LuminanceSource luminanceSource = LuminanceSource.ColorBuffer;
    public AdaptationMode adaptationMode = AdaptationMode.Progressive;
    public float adaptationSpeedDarkToLight = 3f;
    public float adaptationSpeedLightToDark = 0.5f;
    public UnityEngine.Vector2 histogramPercentages = new UnityEngine.Vector2(40f, 90f);

    /// <summary>
    /// The one persistent instance, created on first use.
    /// </summary>
    public static EyeAdaptationTuning Create()
    {
        if (Instance != null)
        {
            return Instance;
        }
        UnityEngine.GameObject o = new UnityEngine.GameObject("Eye adaptation");
        // The object survives scene loads, which is what keeps the one profile registered for the
        // whole session.
        UnityEngine.Object.DontDestroyOnLoad(o);
        Instance = o.AddComponent<EyeAdaptationTuning>();
        return Instance;
    }

    /// <summary>
    /// This profile is built at runtime, so edits here never change the shipped asset.
    /// </summary>
    private VolumeProfile profile;
    private Exposure exposure;

    public const string AssetName = "EyeAdaptation";
    public const string AssetPath = "Assets/Resources/" + AssetName + ".asset";

    private void Awake()
    {
        profile = UnityEngine.ScriptableObject.CreateInstance<VolumeProfile>();
        profile.name = "Eye adaptation";
        // Passing true adds the Exposure with all of its parameters marked as overridden.
        exposure = profile.Add<Exposure>(true);

        VolumeProfile asset = UnityEngine.Resources.Load<VolumeProfile>(AssetName);
        if (asset != null && asset.TryGet(out Exposure shipped))
        {
            LoadFrom(shipped);
        }
        else
        {
            UnityEngine.Debug.LogError("EyeAdaptationTuning: Resources/" + AssetName + ".asset or its Exposure missing; using defaults.");
        }
        // Pushing here makes sure the profile carries values even when the asset was missing and
        // only the field defaults apply.
        Push();
        SharedVolume.Add(profile, 500f, true);
    }

    /// <summary>
    /// Turns the exposure volume on or off.
    /// </summary>
    public void SetActive(bool p_on)
    {
        SharedVolume.SetEnabled(profile, p_on);
    }

    // Inspector edits take effect at once.
    private void OnValidate()
    {
        // Unity can call OnValidate before Awake. At that point exposure is still null, and Push
        // returns early.
        Push();
    }

    /// <summary>Copies every field from a shipped profile's Exposure.</summary>
    public void LoadFrom(Exposure p_source)
    {
        mode = p_source.mode.value;
        fixedExposure = p_source.fixedExposure.value;
        limitMin = p_source.limitMin.value;
        limitMax = p_source.limitMax.value;
        compensation = p_source.compensation.value;
        meteringMode = p_source.meteringMode.value;
        luminanceSource = p_source.luminanceSource.value;
        adaptationMode = p_source.adaptationMode.value;
        adaptationSpeedDarkToLight = p_source.adaptationSpeedDarkToLight.value;
        adaptationSpeedLightToDark = p_source.adaptationSpeedLightToDark.value;
        histogramPercentages = p_source.histogramPercentages.value;
        Push();
    }

    private void Push()
    {
        if (exposure == null)
        {
            return;
        }
        WriteTo(exposure);
        SharedVolume.Commit(profile);
    }

    /// <summary>Every Exposure parameter overridden to this tuning's values.</summary>
    public void WriteTo(Exposure p_target)
    {
        Exposure e = p_target;
        // Override both sets each value and marks it active, so the profile's values win over
        // those of lower-priority volumes.
        e.mode.Override(mode);
        e.fixedExposure.Override(fixedExposure);
        e.limitMin.Override(limitMin);
        e.limitMax.Override(limitMax);
        e.compensation.Override(compensation);
        e.meteringMode.Override(meteringMode);
        e.luminanceSource.Override(luminanceSource);
        e.adaptationMode.Override(adaptationMode);
        e.adaptationSpeedDarkToLight.Override(adaptationSpeedDarkToLight);
        e.adaptationSpeedLightToDark.Override(adaptationSpeedLightToDark);
        e.histogramPercentages.Override(histogramPercentages);
    }
}
