using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// An underwater strike's water: two caustic lights that follow the sun bent through the surface
/// and ripple over the ground, and the water's haze laid over the mission's fog. Its look comes
/// from CausticsConfig.
/// </summary>
public sealed class UnderwaterCaustics
{
    /// <summary>
    /// The map codes (a mission prefix's first four letters) of the underwater strikes. The
    /// project's data doesn't mark any map as one, so none is listed.
    /// </summary>
    private static readonly HashSet<string> s_strikes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The haze's reach down from the surface when it is even, in metres.</summary>
    private const float HazeDepth = 1000f;

    public static bool IsUnderwaterStrike(string p_prefix)
    {
        return p_prefix != null && p_prefix.Length >= 4 && s_strikes.Contains(p_prefix.Substring(0, 4));
    }

    /// <summary>Whether a world of this prefix gets the water.</summary>
    public static bool For(string p_prefix) => IsUnderwaterStrike(p_prefix);

    private readonly Light sun;
    private readonly VolumeProfile profile;
    private readonly Light[] lights = new Light[2];
    private float appliedView = float.NaN;

    /// <summary>The mission's own fog, taken before the haze goes over it and put back on Release.</summary>
    private bool taken;
    private bool fogOn;
    private FogColorMode fogMode;
    private Color fogColor;
    private float fogFreePath, fogBase, fogTop;

    private UnderwaterCaustics(Light p_sun, VolumeProfile p_profile)
    {
        sun = p_sun;
        profile = p_profile;
    }

    public static UnderwaterCaustics Create(SceneModel p_world, Light p_sun, VolumeProfile p_profile, Transform p_parent)
    {
        UnderwaterCaustics water = new UnderwaterCaustics(p_sun, p_profile);
        for (int i = 0; i < water.lights.Length; i++)
        {
            GameObject holder = new GameObject("Caustic light " + i);
            holder.transform.SetParent(p_parent, false);
            holder.AddComponent<HDAdditionalLightData>();
            Light light = holder.AddComponent<Light>();
            light.type = LightType.Directional;
            light.shadows = LightShadows.Hard;
            water.lights[i] = light;
        }
        water.RetakeFog();
        water.ViewDistanceChanged();
        water.Update();
        return water;
    }

    private static CausticsConfig.Settings Look => CausticsConfig.Current;

    /// <summary>How far shadows must reach: the setting, or the farthest corner of the lights' boxes.</summary>
    public float ShadowDistance
    {
        get
        {
            CausticsConfig.Settings look = Look;
            if (look.shadowDistanceMetres > 0f)
                return look.shadowDistanceMetres;
            float half = Mathf.Max(look.boxMetres, 2f * look.depthExtentMetres) * 0.5f;
            return Mathf.Sqrt(2f * half * half + look.boxRangeMetres * look.boxRangeMetres * 0.25f);
        }
    }

    /// <summary>True once after the view distance setting changed.</summary>
    public bool ViewDistanceChanged()
    {
        float view = Look.viewDistanceMetres;
        if (view == appliedView)
            return false;
        appliedView = view;
        return true;
    }

    /// <summary>Takes the mission's fog as it stands now as the base the haze goes over.</summary>
    public void RetakeFog()
    {
        if (profile == null || !profile.TryGet(out Fog fog))
            return;
        taken = true;
        fogOn = fog.enabled.value;
        fogMode = fog.colorMode.value;
        fogColor = fog.color.value;
        fogFreePath = fog.meanFreePath.value;
        fogBase = fog.baseHeight.value;
        fogTop = fog.maximumHeight.value;
    }

    /// <summary>Lays the haze over the taken fog; true when that changed the profile.</summary>
    public bool ApplyFog()
    {
        if (!taken || !profile.TryGet(out Fog fog))
            return false;
        CausticsConfig.Settings look = Look;
        float surface = look.surfaceUnits / 100f;
        bool changed = Set(fog.enabled, true);
        changed |= Set(fog.meanFreePath, look.hazeMetres > 0f ? look.hazeMetres : fogFreePath);
        changed |= Set(fog.baseHeight, look.uniformHaze ? surface - HazeDepth : fogBase);
        changed |= Set(fog.maximumHeight, look.uniformHaze ? surface : fogTop);
        if (look.matchFogEdge)
        {
            changed |= Set(fog.colorMode, FogColorMode.ConstantColor);
            changed |= Set(fog.color, look.surfaceTint);
        }
        return changed;
    }

    private static bool Set<T>(VolumeParameter<T> p_parameter, T p_value)
    {
        if (p_parameter.overrideState && Equals(p_parameter.value, p_value))
            return false;
        p_parameter.Override(p_value);
        return true;
    }

    /// <summary>Each frame: the lights follow the sun through the surface, centred on the eye.</summary>
    public void Update()
    {
        CausticsConfig.Settings look = Look;
        Vector3 down = sun != null ? sun.transform.forward : Vector3.down;
        Camera camera = Camera.main;
        Vector3 eye = camera != null ? camera.transform.position : Vector3.zero;
        for (int i = 0; i < lights.Length; i++)
        {
            Light light = lights[i];
            if (light == null)
                continue;
            // The second light leans with the wind a little, so the two patterns cross.
            Vector3 wind = Quaternion.Euler(0f, look.windDirection, 0f) * Vector3.forward;
            Vector3 through = Refract(down + (i == 1 ? wind * 0.05f : Vector3.zero), look.refractiveIndex);
            light.transform.rotation = Quaternion.LookRotation(through, Vector3.forward);
            light.transform.position = eye - through * look.boxRangeMetres * 0.5f;
            light.intensity = (sun != null ? sun.intensity : 1f) * look.lightShare;
            light.color = look.shaftColor;
        }
    }

    /// <summary>Light going p_down bent through a flat surface into water of index p_index.</summary>
    private static Vector3 Refract(Vector3 p_down, float p_index)
    {
        Vector3 d = p_down.normalized;
        if (d.y >= 0f)
            d.y = -0.01f;
        Vector3 flat = new Vector3(d.x, 0f, d.z);
        float sinIn = Mathf.Min(flat.magnitude, 1f);
        float sinOut = sinIn / Mathf.Max(p_index, 1f);
        Vector3 across = flat.sqrMagnitude > 1e-8f ? flat.normalized * sinOut : Vector3.zero;
        return across + Vector3.down * Mathf.Sqrt(1f - sinOut * sinOut);
    }

    /// <summary>Takes the lights down and gives the mission its own fog back.</summary>
    public void Release()
    {
        foreach (Light light in lights)
            if (light != null)
                UnityEngine.Object.Destroy(light.gameObject);
        if (!taken || profile == null || !profile.TryGet(out Fog fog))
            return;
        fog.enabled.Override(fogOn);
        fog.colorMode.Override(fogMode);
        fog.color.Override(fogColor);
        fog.meanFreePath.Override(fogFreePath);
        fog.baseHeight.Override(fogBase);
        fog.maximumHeight.Override(fogTop);
    }
}
