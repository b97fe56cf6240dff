using System;
using System.Globalization;
using UnityEngine;
using MWImporter;

/// <summary>
/// The sky and ground lighting parameters in SKYGND.PAR.
///
/// Each line holds key=value tokens for one mission prefix: an ambient color, two light slots,
/// a fog color, fog density, a sky color, a sky drift, the ground tiling and the ground maximum.
/// </summary>
public sealed class SkyGroundSettings {
    /// <param name="Color">RGB light color, 0..1</param>
    /// <param name="Point">true when the slot's fourth value starts with P</param>
    /// <param name="Vector">Light vector, normalized unless Point is set</param>
    public struct LightSlot {
        public Color Color;
        public bool Point;
        public Vector3 Vector;
    }

    public Color Ambient;
    public LightSlot LightA;
    public LightSlot LightB;
    public Color FogColor;
    public Vector3 Density;
    public Color SkyColor;
    public Vector2 SkyAnim;
    public float TileGround;
    public float GroundMax;

    /// <summary>Fog end distance: density[2] * 10.</summary>
    public float FogEnd => Density.z * 10f;

    /// <summary>Returns the block for the mission prefix, or null when SKYGND.PAR has none.</summary>
    public static SkyGroundSettings Load(string p_prefix) {
        string[] lines = AssetSource.World.ReadLines("SKYGND.PAR");
        // Lines are read before the prefix check, so the file is read even for prefixes that get
        // null.
        if (string.IsNullOrEmpty(p_prefix) || p_prefix.Length < 4 || lines == null) {
            return null;
        }
        foreach (string raw in lines) {
            int comment = raw.IndexOf('#');
            string line = comment >= 0 ? raw.Substring(0, comment) : raw;
            // Every value is reset per line: a block never spans lines.
            SkyGroundSettings settings = null;
            string mission = null;
            float tileGround = 0f;
            float groundMax = 0f;
            foreach (string token in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)) {
                int split = token.IndexOf('=');
                if (split < 0) {
                    continue;
                }
                string key = token.Substring(0, split);
                string[] values = token.Substring(split + 1).Split(',');
                if (key == "mission") {
                    // Only the first four characters of the mission name are compared against the
                    // prefix.
                    mission = values[0].Length > 4 ? values[0].Substring(0, 4) : values[0];
                }
                // tile_ground and ground_max are kept even when they come before amb on the line,
                // unlike the other keys.
                if (key == "tile_ground") {
                    tileGround = Num(values, 0);
                }
                if (key == "ground_max") {
                    groundMax = Num(values, 0);
                }
                // amb starts the block; keys before it on the line, other than mission,
                // tile_ground and ground_max, are ignored.
                if (key == "amb") {
                    settings = new SkyGroundSettings();
                }
                if (settings == null) {
                    continue;
                }
                switch (key) {
                    case "amb":
                        settings.Ambient = Rgb(values, 0);
                        break;
                    case "wa":
                        settings.LightA = Light(values);
                        break;
                    case "wb":
                        settings.LightB = Light(values);
                        break;
                    case "fog":
                        settings.FogColor = Rgb(values, 0);
                        break;
                    case "density":
                        settings.Density = new Vector3(Num(values, 0), Num(values, 1), Num(values, 2));
                        break;
                    case "sky":
                        settings.SkyColor = Rgb(values, 0);
                        break;
                    case "skyAnim":
                        settings.SkyAnim = new Vector2(Num(values, 0), Num(values, 1));
                        break;
                }
            }
            // The first matching line wins; later lines for the same prefix are never read.
            if (settings != null && mission != null && string.Compare(p_prefix, 0, mission, 0, 4, StringComparison.OrdinalIgnoreCase) == 0) {
                settings.TileGround = tileGround;
                settings.GroundMax = groundMax;
                return settings;
            }
        }
        return null;
    }

    // Invariant-culture float; 0 when the value is missing or unreadable.
    private static float Num(string[] p_values, int p_index) {
        return p_index < p_values.Length && float.TryParse(p_values[p_index], NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : 0f;
    }

    private static Color Rgb(string[] p_values, int p_at) {
        return new Color(Num(p_values, p_at) / 255f, Num(p_values, p_at + 1) / 255f, Num(p_values, p_at + 2) / 255f, 1f);
    }

    private static LightSlot Light(string[] p_values) {
        // Values 0 to 2 are the color, 3 the point flag, 4 to 6 the vector.
        bool point = p_values.Length > 3 && p_values[3].Length > 0 && p_values[3][0] == 'P';
        Vector3 vector = new Vector3(Num(p_values, 4), Num(p_values, 5), Num(p_values, 6));
        // A zero vector stays zero instead of turning into NaN.
        if (!point && vector.sqrMagnitude > 0f) {
            vector.Normalize();
        }
        return new LightSlot { Color = Rgb(p_values, 0), Point = point, Vector = vector };
    }

    /// <summary>
    /// Thermal ramp of a 0..1 RGB color: red is the summed channel power, optionally clamped to 1,
    /// and green is that power divided by 1.5.
    /// </summary>
    public static Color InfraredRamp(Color p_color, bool p_clamp) {
        float power = p_color.r + p_color.g + p_color.b;
        if (p_clamp) {
            power = Mathf.Min(power, 1f);
        }
        // E.g. white with clamp gives power 1 and green 0.67; without clamp red is 3.
        return new Color(power, power / 1.5f, 0f, 1f);
    }
}
