using Demech2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// The cockpit's light amplification: while the sim's infrared setting is on, the view is
/// brightened and turned to a green monochrome through a layer of the shared volume.
/// </summary>
public sealed class LightAmp : MonoBehaviour
{
    /// <summary>Exposure added while amplifying, in stops.</summary>
    private const float Gain = 4f;
    private static readonly Color Green = new Color(0.35f, 1f, 0.45f);

    private static VolumeProfile s_profile;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_profile = null;
    }

    /// <summary>Lets the cockpit camera amplify light; nothing without a camera.</summary>
    public static void Attach(Camera p_camera)
    {
        if (p_camera == null || p_camera.GetComponent<LightAmp>() != null)
            return;
        p_camera.gameObject.AddComponent<LightAmp>();
    }

    private static VolumeProfile Profile()
    {
        if (s_profile != null)
            return s_profile;
        s_profile = ScriptableObject.CreateInstance<VolumeProfile>();
        s_profile.name = "Light amplification";
        ColorAdjustments color = s_profile.Add<ColorAdjustments>(true);
        color.postExposure.Override(Gain);
        color.saturation.Override(-100f);
        color.colorFilter.Override(Green);
        SharedVolume.Add(s_profile, 1002f, false);
        return s_profile;
    }

    private void LateUpdate()
    {
        bool on = SystemSettings.InfraredOn;
        if (on || s_profile != null)
            SharedVolume.SetEnabled(Profile(), on);
    }

    private void OnDestroy()
    {
        if (s_profile != null)
            SharedVolume.SetEnabled(s_profile, false);
    }
}
