/*
 * Applies look changes for soccer maps at different stages of world loading. Prepare must run
 * first: it records the world and loads its field settings into shared static state. Tint later
 * uses that state and acts only on the same world object. SkyPalette is independent of that state,
 * loads the field again and returns a modified copy of the palette.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Scene changes for the soccer maps.</summary>
public static class SoccerArena {
    /// <summary>
    /// Set by Prepare and compared by reference in Tint.
    /// </summary>
    private static SceneModel s_world;
    private static SoccerField s_field;

    public static bool IsArena(string p_prefix) {
        return SoccerField.IsSoccerMap(p_prefix);
    }

    /// <summary>Remembers the world being loaded so <see cref="Tint"/> only touches its own objects.</summary>
    public static void Prepare(SceneModel p_world, string p_prefix) {
        // A non-soccer prefix clears both fields, so a previously prepared arena is never tinted
        // afterwards.
        s_world = IsArena(p_prefix) ? p_world : null;
        s_field = s_world != null ? SoccerField.Load(p_prefix) : null;
    }

    /// <summary>
    /// Returns a copy of the palette with the horizon-to-sky range set to the field's sky color
    /// and the ground color replaced.
    /// </summary>
    public static Color[] SkyPalette(SceneModel.WorldSettings p_settings, Color[] p_palette, string p_prefix) {
        if (!IsArena(p_prefix) || p_palette == null) {
            // Non-soccer maps get the original array back, not a copy.
            return p_palette;
        }
        SoccerField field = SoccerField.Load(p_prefix);
        // Cloned so the caller's palette is left unchanged.
        Color[] palette = (Color[]) p_palette.Clone();
        // A negative HorizonIndex falls back to the entry just before the ground color.
        int horizon = p_settings.HorizonIndex >= 0 ? p_settings.HorizonIndex : p_settings.GroundColor - 1;
        int start = Mathf.Max(0, Mathf.Min(horizon, p_settings.SkyColor));
        // The range runs from the lower index to one past the higher, clamped to the palette.
        // Horizon 10 and sky 4 recolor entries 4 through 11.
        int end = Mathf.Min(palette.Length - 1, Mathf.Max(horizon, p_settings.SkyColor) + 1);
        for (int i = start; i <= end; i++) {
            palette[i] = field.skyColor;
        }
        if (p_settings.GroundColor >= 0 && p_settings.GroundColor < palette.Length) {
            // Written after the range, so the ground color wins if the two overlap.
            palette[p_settings.GroundColor] = field.groundColor;
        }
        return palette;
    }

    /// <summary>Repaints the world's static meshes after the world has been built: goalposts in the post color, the rest in the terrain color.</summary>
    public static void Tint(SceneModel p_world) {
        // Only acts on the world passed to Prepare, and only when that world is a soccer map.
        if (p_world == null || p_world != s_world || s_field == null) {
            return;
        }
        List<string> posts = new List<string>();
        HashSet<string> terrain = new HashSet<string>();
        // A set, so a renderer reached through several static entries is recolored only once.
        HashSet<MeshRenderer> renderers = new HashSet<MeshRenderer>();
        foreach (SceneModel.StaticEntry entry in p_world.Statics) {
            if (entry.Mesh != null) {
                renderers.UnionWith(entry.Mesh.GetComponentsInChildren<MeshRenderer>(true));
            }
        }
        foreach (MeshRenderer renderer in renderers) {
            // Sky and sky-dome renderers keep their materials.
            if (p_world.Sky != null && renderer.transform.IsChildOf(p_world.Sky)) {
                continue;
            }
            if (p_world.SkyDome != null && renderer.transform.IsChildOf(p_world.SkyDome)) {
                continue;
            }
            string name = renderer.gameObject.name.ToUpperInvariant();
            // Goalposts are recognized by the upper-cased name prefix.
            bool post = name.StartsWith("S_1GOAL");
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++) {
                if (materials[i] == null) {
                    continue;
                }
                // Each slot gets a fresh material copy, so the shared originals used elsewhere are
                // not changed.
                Material tinted = new Material(materials[i]);
                Recolor(tinted, post ? s_field.postColor : s_field.terrainColor);
                if (post) {
                    // Metallic and smoothness are set only on posts, and only where the shader has
                    // those properties.
                    if (tinted.HasProperty("_Metallic")) {
                        tinted.SetFloat("_Metallic", s_field.postMetallic);
                    }
                    if (tinted.HasProperty("_Smoothness")) {
                        tinted.SetFloat("_Smoothness", s_field.postSmoothness);
                    }
                }
                materials[i] = tinted;
            }
            // Writing the array back is what applies the new materials to the renderer.
            renderer.sharedMaterials = materials;
            if (post) {
                posts.Add(renderer.gameObject.name);
            } else {
                // Terrain is logged by the first word of its upper-cased name, so duplicates
                // collapse.
                terrain.Add(name.Split(' ')[0]);
            }
        }
        Debug.Log("SoccerArena: posts [" + string.Join(", ", posts) + "], terrain [" + string.Join(", ", terrain) + "]");
    }

    /// <summary>
    /// Removes the base texture so the flat color shows. It sets _BaseColor, or _Color when
    /// _BaseColor is absent, and turns emission black.
    /// </summary>
    private static void Recolor(Material p_material, Color p_color) {
        if (p_material.HasProperty("_BaseColorMap")) {
            p_material.SetTexture("_BaseColorMap", null);
        }
        if (p_material.HasProperty("_BaseColor")) {
            p_material.SetColor("_BaseColor", p_color);
        } else if (p_material.HasProperty("_Color")) {
            p_material.color = p_color;
        }
        if (p_material.HasProperty("_EmissiveColor")) {
            p_material.SetColor("_EmissiveColor", Color.black);
        }
    }
}
