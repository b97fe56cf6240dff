using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>One profile every mod and theme's volumes resolve into - its components named once for all</summary>
/// <remarks>Layers are found by their profile's identity. Each component type is composed anew from the
/// enabled layers' active components, in apply order: a later layer's overridden value wins.</remarks>
public static class SharedVolume
{
    /// <summary>The shared volume's priority</summary>
    private const float Priority = 100;

    /// <summary>
    /// A profile laid into the shared one, with its sort key and switch.
    /// </summary>
    private sealed class Layer
    {
        public VolumeProfile Profile;
        public float Order;
        public bool Enabled;
    }

    /// <summary>Every layer, in apply order - by order, equal orders as they were added</summary>
    private static readonly List<Layer> s_layers = new();

    /// <summary>
    /// Scratch list reused by Remove to avoid an allocation per call.
    /// </summary>
    private static readonly List<System.Type> s_types = new();

    private static VolumeProfile s_profile;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        // The profile and its holder belong to the previous session's scene, so only the reference
        // is dropped; the next Profile access makes new ones.
        s_layers.Clear();
        s_profile = null;
    }

    /// <summary>The resolved profile itself - for the few cases one can't point volumes at</summary>
    public static VolumeProfile Profile
    {
        get
        {
            if (s_profile != null)
                return s_profile;

            s_profile = ScriptableObject.CreateInstance<VolumeProfile>();
            s_profile.name = "Shared";

            // Held by a global volume of its own
            GameObject holder = new GameObject("Shared volume");
            // DontDestroyOnLoad is only valid in play mode; in the editor the holder stays a scene
            // object.
            if (Application.isPlaying)
                Object.DontDestroyOnLoad(holder);

            Volume volume = holder.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = Priority;
            volume.sharedProfile = s_profile;
            return s_profile;
        }
    }

    /// <summary>A layer of a pack's profile - or its switch, when it's laid there already</summary>
    public static void Add(VolumeProfile p_profile, float p_order, bool p_enabled = true)
    {
        if (p_profile == null)
            return;

        // Adding a profile already laid changes only its switch; its order stays as first given.
        if (Find(p_profile) != null)
        {
            SetEnabled(p_profile, p_enabled);
            return;
        }

        int index = s_layers.Count;
        // Scans back from the end past strictly greater orders, so orders 1, 2, 2 plus a new 2
        // lands after both 2s.
        while (index > 0 && s_layers[index - 1].Order > p_order) // Equal orders keep the order they were added in
            index--;

        s_layers.Insert(index, new Layer { Profile = p_profile, Order = p_order, Enabled = p_enabled });
        Commit(p_profile);
    }

    /// <summary>Takes a layer's adjustments back off</summary>
    public static void Remove(VolumeProfile p_profile)
    {
        Layer layer = Find(p_profile);
        if (layer == null)
            return;

        // The adjustments the layer touched - composed anew from the rest
        s_types.Clear();
        // Every type in the shared profile is gathered, as a destroyed layer's components can't be
        // read, so each can be recomposed from the layers that remain.
        if (s_profile != null)
            foreach (VolumeComponent component in s_profile.components)
                if (component != null)
                    s_types.Add(component.GetType());

        s_layers.Remove(layer);
        foreach (System.Type type in s_types)
            Compose(type);
    }

    /// <summary>Switches a layer's adjustments on or off</summary>
    public static void SetEnabled(VolumeProfile p_profile, bool p_enabled)
    {
        Layer layer = Find(p_profile);
        if (layer == null || layer.Enabled == p_enabled)
            return;

        layer.Enabled = p_enabled;
        Commit(p_profile);
    }

    public static bool IsEnabled(VolumeProfile p_profile)
    {
        return Find(p_profile)?.Enabled == true;
    }

    /// <summary>Recomposes the adjustments after a profile has changed</summary>
    public static void Commit(VolumeProfile p_profile)
    {
        // An unknown profile changes nothing, so Commit can't add components to the shared profile
        // for it.
        if (p_profile == null || Find(p_profile) == null)
            return;

        foreach (VolumeComponent component in p_profile.components)
            if (component != null)
                Compose(component.GetType());
    }

    /// <summary>A copy of a profile, with copies of its components</summary>
    public static VolumeProfile Copy(VolumeProfile p_source)
    {
        VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
        profile.name = p_source.name;
        foreach (VolumeComponent component in p_source.components)
            if (component != null)
                profile.components.Add(Object.Instantiate(component));

        return profile;
    }

    /// <summary>Destroys a profile made at run time, with its components</summary>
    public static void Destroy(VolumeProfile p_profile)
    {
        if (p_profile == null)
            return;

        foreach (VolumeComponent component in p_profile.components)
            if (component != null)
                Object.Destroy(component);

        Object.Destroy(p_profile);
    }

    /// <summary>Recomposes one adjustment's value out of the layers</summary>
    public static void Commit<T>() where T : VolumeComponent
    {
        Compose(typeof(T));
    }

    private static Layer Find(VolumeProfile p_profile)
    {
        // ReferenceEquals is used so a destroyed profile, which Unity compares equal to null, can
        // still be found and removed.
        if (ReferenceEquals(p_profile, null))
            return null;

        foreach (Layer layer in s_layers)
            if (ReferenceEquals(layer.Profile, p_profile))
                return layer;

        return null;
    }

    private static void Compose(System.Type p_type)
    {
        VolumeProfile profile = Profile;

        VolumeComponent component = null;
        foreach (VolumeComponent existing in profile.components)
            if (existing != null && existing.GetType() == p_type)
                component = existing;

        // Added with no overrides; every parameter is then rebuilt below.
        if (component == null)
            component = profile.Add(p_type, false);

        var parameters = component.parameters;
        // Every override is cleared first, so a value a removed or disabled layer set doesn't
        // linger.
        component.active = true;
        for (int i = 0; i < parameters.Count; i++)
            parameters[i].overrideState = false;

        foreach (Layer layer in s_layers)
            if (layer.Enabled && layer.Profile != null)
                foreach (VolumeComponent source in layer.Profile.components)
                {
                    if (source == null || !source.active || source.GetType() != p_type)
                        continue;

                    var sourceParameters = source.parameters;
                    // Parameters are matched by index, relying on components of one type listing
                    // them in the same order.
                    for (int i = 0; i < sourceParameters.Count && i < parameters.Count; i++)
                        if (sourceParameters[i].overrideState)
                        {
                            // Layers run in apply order, so the last enabled layer overriding a
                            // parameter sets its value.
                            parameters[i].SetValue(sourceParameters[i]);
                            parameters[i].overrideState = true;
                        }
                }
    }
}
