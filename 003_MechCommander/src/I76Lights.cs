/*
 * Builds Unity lights for world objects and decides each frame which of them are switched on. A
 * single registry component, created on first Add, keeps one entry per owner transform. AddLobj
 * decodes records and passes them to Add, which makes a disabled light under the owner, and SetLit
 * and Remove act on that entry by owner. LateUpdate prunes entries whose owner was destroyed, then
 * enables lit lights in front of the main camera up to a cap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

// Visible lights from LOBJ chunks. Type 1 is a spot light aimed along its
// direction; anything else is a point light. No lights are made in daylight.
public sealed class I76Lights : MonoBehaviour
{
    private const int MaxLights = 512;
    // Culling only: at most this many lights are on at once.
    private const int MaxShown = 24;

    private const int ConeType = 1;
    // An effect's light: a point light, as any type but ConeType gives.
    public const int Effect = 0;
    private const float MinRadius = 20f;
    private const float MinCone = 0.17453292f;
    private const float MaxCone = 1.5707963f;
    private const float Lumens = 6000f;

    private static I76Lights s_instance;

    /// <summary>
    /// Entry.Lit is the requested state, while Light.enabled is the culling result that LateUpdate
    /// writes.
    /// </summary>
    private readonly List<Entry> entries = new List<Entry>();

    private static I76Lights Instance
    {
        get
        {
            if (s_instance == null)
            {
                // Created on first need; when the component is destroyed, OnDestroy clears the
                // reference and the next access makes a fresh one.
                s_instance = new GameObject("I76Lights").AddComponent<I76Lights>();
            }
            return s_instance;
        }
    }

    // Each LOBJ chunk of at least 76 bytes: type at 0, direction at 28, position at 40,
    // cone at 60 and radius at 64.
    public static void AddLobj(Transform p_owner, byte[] p_data)
    {
        if (p_data == null)
        {
            return;
        }
        foreach (var chunk in I76Catalog.Chunks(p_data))
        {
            string kind = chunk.Item1;
            int at = chunk.Item2;
            int length = chunk.Item3;
            if (kind != "LOBJ" || length < 76)
            {
                continue;
            }
            Add(p_owner, BitConverter.ToInt32(p_data, at),
                BitConverter.ToSingle(p_data, at + 64),
                BitConverter.ToSingle(p_data, at + 60),
                I76Geo.Vec(p_data, at + 28), I76Geo.Vec(p_data, at + 40));
        }
    }

    public static void Add(Transform p_owner, int p_type,
        float p_radius, float p_cone = 0f, Vector3? p_dir = null, Vector3 p_at = default(Vector3))
    {
        // Daylight is checked only when a light is added, so lights made before a change to
        // daylight are kept.
        if (p_owner == null || (I76Sky.Current != null && I76Sky.Current.Daylight))
        {
            return;
        }
        I76Lights registry = Instance;
        // One light per owner: repeated records read as one.
        if (registry.entries.Count >= MaxLights || registry.entries.Exists(
            delegate(Entry t_entry) { return t_entry.Owner == p_owner; }))
        {
            return;
        }
        // The radius is raised to at least 20 and the cone is clamped before building, so a zero
        // cone from an effect light still gives a value inside the range.
        if (p_radius < MinRadius)
        {
            p_radius = MinRadius;
        }
        p_cone = Mathf.Clamp(p_cone, MinCone, MaxCone);
        GameObject host = new GameObject("I76 light");
        host.transform.SetParent(p_owner, false);
        host.transform.localPosition = p_at;
        Vector3 dir = p_dir ?? Vector3.forward;
        if (p_type == ConeType && dir.sqrMagnitude > 1e-6f)
        {
            // A spot light shines along its transform's forward, so this points the light opposite
            // to dir. A zero-length direction keeps the owner's orientation.
            host.transform.localRotation = Quaternion.LookRotation(-dir);
        }
        Light light = host.AddComponent<Light>();
        host.AddComponent<HDAdditionalLightData>();
        light.type = p_type == ConeType ? UnityEngine.LightType.Spot : UnityEngine.LightType.Point;
        light.lightUnit = UnityEngine.Rendering.LightUnit.Lumen;
        light.intensity = Lumens;
        light.range = p_radius;
        if (p_type == ConeType)
        {
            // The cone is taken as a half-angle in radians, while spotAngle is a full angle in
            // degrees: a cone of 0.5 gives about 57.3.
            light.spotAngle = p_cone * 2f * Mathf.Rad2Deg;
        }
        light.shadows = LightShadows.None;
        // Starts off; LateUpdate turns it on when it passes the culling.
        light.enabled = false;
        registry.entries.Add(new Entry
        {
            Owner = p_owner, Light = light,
            Lit = true,
        });
    }

    public static void SetLit(Transform p_owner, bool p_lit)
    {
        if (s_instance == null)
        {
            return;
        }
        Entry entry = s_instance.entries.Find(delegate(Entry t_entry) { return t_entry.Owner == p_owner; });
        if (entry != null)
        {
            entry.Lit = p_lit;
        }
    }

    public static void Remove(Transform p_owner)
    {
        if (s_instance == null)
        {
            return;
        }
        List<Entry> entries = s_instance.entries;
        int index = entries.FindIndex(delegate(Entry t_entry) { return t_entry.Owner == p_owner; });
        if (index < 0)
        {
            return;
        }
        if (entries[index].Light != null)
        {
            Destroy(entries[index].Light.gameObject);
        }
        // Swap-with-last, like the private Remove: the last entry moves into the freed index.
        entries[index] = entries[entries.Count - 1];
        entries.RemoveAt(entries.Count - 1);
    }

    // Drops entries whose owner is gone, then turns on up to MaxShown lit lights in front of the camera.
    private void LateUpdate()
    {
        Camera camera = Camera.main;
        int shown = 0;
        // Walks backwards because each removal moves the last entry into the removed slot, and
        // that entry has then already been checked.
        for (int at = entries.Count - 1; at >= 0; at--)
        {
            if (entries[at].Owner == null)
            {
                Remove(at);
            }
        }
        foreach (Entry entry in entries)
        {
            bool on = false;
            if (entry.Lit && shown < MaxShown && camera != null && entry.Light != null)
            {
                // Uses the owner's world position rather than the light's offset, and tests only
                // the half-space in front of the camera, with no distance check. Lights take slots
                // in list order, so the first 24 lit entries in front win.
                on = Vector3.Dot(entry.Light.transform.parent.TransformPoint(Vector3.zero) -
                    camera.transform.position, camera.transform.forward) > 0f;
            }
            if (on)
            {
                shown++;
            }
            // Enabled is changed only when it differs, so unchanged lights are not rewritten each
            // frame.
            if (entry.Light != null && entry.Light.enabled != on)
            {
                entry.Light.enabled = on;
            }
        }
    }

    // Swap-with-last: list order carries no meaning.
    private void Remove(int p_index)
    {
        if (entries[p_index].Light != null)
        {
            Destroy(entries[p_index].Light.gameObject);
        }
        entries[p_index] = entries[entries.Count - 1];
        entries.RemoveAt(entries.Count - 1);
    }

    private void OnDestroy()
    {
        if (s_instance == this)
        {
            s_instance = null;
        }
    }

    private sealed class Entry
    {
        public Transform Owner;
        public Light Light;
        public bool Lit;
    }
}
