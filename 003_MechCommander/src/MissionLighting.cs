using System;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Per-mission lighting overrides: sun, sky and fog values, kept one file per mission in
/// <c>MissionLighting/&lt;GAME&gt;/&lt;EDITION&gt;/&lt;MISSION&gt;.ini</c>. The file is divided into
/// sections by its <c>[Name]</c> lines, and each section holds <c>Key = Value</c> lines.
/// </summary>
public static class MissionLighting
{
    public const string Folder = "MissionLighting";

    public static string FilePath(MechWarriorGame p_game, GameEdition p_edition, string p_mission)
    {
        // The mission part is upper-cased so that "m01a" and "M01A" name the same file on
        // case-sensitive file systems.
        return Path.Combine(GameFiles.AppFolder, Folder, p_game.ToString(), p_edition.ToString(), p_mission.ToUpperInvariant() + ".ini");
    }

    /// <summary>
    /// The lighting file of the mission named by the first four letters of <paramref name="p_prefix"/>,
    /// or null when there is none or it cannot be read.
    /// </summary>
    public static Entry For(string p_prefix)
    {
        if (string.IsNullOrEmpty(p_prefix))
        {
            return null;
        }
        // Only the first four characters name the mission, so every prefix sharing them shares one
        // file: "M01A_NIGHT" reads M01A.ini.
        string mission = p_prefix.Length > 4 ? p_prefix.Substring(0, 4) : p_prefix;
        string file = FilePath(AssetSource.World.Game, AssetSource.World.Edition, mission);
        // A missing file is the normal case for a mission without overrides, so it returns null
        // without a warning.
        if (!File.Exists(file))
        {
            return null;
        }
        try
        {
            // Only I/O and access errors are caught; a value that does not parse is logged line by
            // line by Parse and skipped, never thrown.
            return Parse(File.ReadAllLines(file), file);
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            Debug.LogWarning("MissionLighting: " + file + ": " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Writes the values a mission got without a file as commented-out sections---its sun, if it
    /// had one, and its sky lux---so that overriding them is a matter of uncommenting them. Never
    /// writes over an existing file.
    /// </summary>
    public static void WriteBlank(string p_prefix, Vector3? p_toSun, Color p_color, float p_lux, float p_skyLux)
    {
        if (string.IsNullOrEmpty(p_prefix))
        {
            return;
        }
        string mission = p_prefix.Length > 4 ? p_prefix.Substring(0, 4) : p_prefix;
        string file = FilePath(AssetSource.World.Game, AssetSource.World.Edition, mission);
        // An existing file may hold the user's own edits, so it is left alone rather than
        // refreshed.
        if (File.Exists(file))
        {
            return;
        }
        // Invariant culture keeps the decimal point a period, which TryFloat expects when the file
        // is read back.
        CultureInfo c = CultureInfo.InvariantCulture;
        StringBuilder b = new StringBuilder();
        // Every value line starts with ';', so Parse skips them all and the file changes nothing
        // until uncommented.
        b.AppendLine("; " + mission.ToUpperInvariant() + " (auto-generated: the values it got without a file; uncomment to override)");
        if (p_toSun.HasValue)
        {
            Vector3 to = p_toSun.Value.normalized;
            // Azimuth is measured from +Z toward +X, matching SunForward: a sun direction of (1,
            // 0, 0) gives 90.
            float azimuth = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            // Clamped because rounding can leave y a hair past 1 after normalizing, and Asin of
            // that is NaN.
            float elevation = Mathf.Asin(Mathf.Clamp(to.y, -1f, 1f)) * Mathf.Rad2Deg;
            b.AppendLine(";[Sun]");
            b.AppendLine(string.Format(c, ";Azimuth = {0:0.#}", azimuth));
            b.AppendLine(string.Format(c, ";Elevation = {0:0.#}", elevation));
            // Channels are written as 0 to 255, the scale TryColor divides back down: r = 0.5
            // writes 128.
            b.AppendLine(string.Format(c, ";Color = {0},{1},{2}",
                Mathf.RoundToInt(p_color.r * 255f), Mathf.RoundToInt(p_color.g * 255f), Mathf.RoundToInt(p_color.b * 255f)));
            b.AppendLine(string.Format(c, ";Lux = {0:0.###}", p_lux));
        }
        else
        {
            b.AppendLine("; no sun");
        }
        b.AppendLine(";[Sky]");
        b.AppendLine(string.Format(c, ";Lux = {0:0.###}", p_skyLux));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, b.ToString());
        }
        catch (Exception ex2) when (ex2 is IOException || ex2 is UnauthorizedAccessException)
        {
            Debug.LogWarning("MissionLighting: " + file + ": " + ex2.Message);
        }
    }

    /// <summary>
    /// Writes <c>[Sky]/Lux</c> into the mission's file, replacing the value there, commented or not.
    /// </summary>
    public static bool SaveSkyLux(string p_prefix, float p_lux, out string p_message)
    {
        return SaveSection(p_prefix, "Sky", new[] { ("Lux", Format(p_lux)) }, out p_message);
    }

    /// <summary>
    /// Writes the <c>[Fog]</c> section into the mission's file: <c>Distance</c>, <c>Color</c>,
    /// <c>Brightness</c>, <c>Height</c> and <c>SkyDensity</c>. A value that is not set is removed
    /// from the file.
    /// </summary>
    public static bool SaveFog(string p_prefix, Entry p_entry, out string p_message)
    {
        Color c = p_entry.FogColor;
        return SaveSection(p_prefix, "Fog", new[]
        {
            ("Distance", p_entry.FogDistance >= 0f ? Format(p_entry.FogDistance) : null),
            ("Color", p_entry.HasFogColor ? string.Format("{0},{1},{2}", Mathf.RoundToInt(c.r * 255f), Mathf.RoundToInt(c.g * 255f), Mathf.RoundToInt(c.b * 255f)) : null),
            ("Brightness", p_entry.HasFogColor ? Format(p_entry.FogBrightness) : null),
            ("Height", p_entry.FogHeight >= 0f ? Format(p_entry.FogHeight) : null),
            ("SkyDensity", p_entry.SkyFogDensity >= 0f ? Format(p_entry.SkyFogDensity) : null)
        }, out p_message);
    }

    /// <summary>
    /// Writes the <c>[Sun]</c>, <c>[Sky]</c> and <c>[Fog]</c> sections of <paramref name="p_entry"/>
    /// into the mission's file, stopping at the first that fails.
    /// </summary>
    public static bool SaveAll(string p_prefix, Entry p_entry, out string p_message)
    {
        Color c = p_entry.Color;
        bool sun = p_entry.HasSun;
        // Without a sun every key gets null, so the whole section is commented out and Parse no
        // longer sets HasSun.
        if (!SaveSection(p_prefix, "Sun", new[]
        {
            ("Azimuth", sun ? Format(p_entry.Azimuth) : null),
            ("Elevation", sun ? Format(p_entry.Elevation) : null),
            ("Color", sun ? string.Format("{0},{1},{2}", Mathf.RoundToInt(c.r * 255f), Mathf.RoundToInt(c.g * 255f), Mathf.RoundToInt(c.b * 255f)) : null),
            ("Lux", sun ? Format(p_entry.Lux) : null)
        }, out p_message))
        {
            return false;
        }
        if (!SaveSection(p_prefix, "Sky", new[]
        {
            ("Lux", p_entry.SkyLux > 0f ? Format(p_entry.SkyLux) : null),
            ("MinAmbient", p_entry.MinAmbient > 0f ? Format(p_entry.MinAmbient) : null),
            ("BlackSky", p_entry.BlackSky ? "1" : null)
        }, out p_message))
        {
            return false;
        }
        return SaveFog(p_prefix, p_entry, out p_message);
    }

    private static string Format(float p_value)
    {
        // Up to six decimals with no trailing zeros: 12.5 writes "12.5", 1000 writes "1000".
        return p_value.ToString("0.######", CultureInfo.InvariantCulture);
    }

    // Rewrites the named keys of the mission's named section, keeping the rest of the file's lines
    // as they are: a key already there (commented out or not) gets the new value in its place, one
    // that is not is added at the end of the section, and a missing section is added at the end of
    // the file. A key without a value is removed, unless it is commented out.
    private static bool SaveSection(string p_prefix, string p_section, (string Key, string Value)[] p_keys, out string p_message)
    {
        // p_prefix must not be null here, unlike For and WriteBlank, which check for it.
        string mission = p_prefix.Length > 4 ? p_prefix.Substring(0, 4) : p_prefix;
        string file = FilePath(AssetSource.World.Game, AssetSource.World.Edition, mission);
        string header = "[" + p_section.ToLowerInvariant() + "]";
        try
        {
            var lines = new System.Collections.Generic.List<string>(File.Exists(file) ? File.ReadAllLines(file) : new string[0]);
            int sectionStart = -1;
            int end = lines.Count;
            for (int i = 0; i < lines.Count; i++)
            {
                // Leading ';' is stripped so a commented-out section or key is matched and revived
                // in place.
                string l = lines[i].Trim().TrimStart(';').Trim();
                if (l.StartsWith("["))
                {
                    // The first header after the matched section ends it, so keys are only looked
                    // for within it.
                    if (sectionStart >= 0) { end = i; break; }
                    // StartsWith, not equality, so a header with text after the bracket still
                    // matches; only the first match is used.
                    if (l.ToLowerInvariant().StartsWith(header))
                    {
                        sectionStart = i;
                        // The header is rewritten uncommented, which turns a ";[Sky]" left by
                        // WriteBlank into a live section.
                        lines[i] = "[" + p_section + "]";
                    }
                }
            }
            if (sectionStart < 0)
            {
                lines.Add("[" + p_section + "]");
                sectionStart = lines.Count - 1;
                end = lines.Count;
            }
            foreach (var (key, value) in p_keys)
            {
                int found = -1;
                for (int i = sectionStart + 1; i < end && found < 0; i++)
                {
                    string l = lines[i].Trim().TrimStart(';').Trim();
                    // The '=' check keeps a key from matching a longer one with the same start,
                    // such as "Lux" against "LuxMax".
                    if (l.ToLowerInvariant().StartsWith(key.ToLowerInvariant()) && l.Substring(key.Length).TrimStart().StartsWith("="))
                    {
                        found = i;
                    }
                }
                if (value == null)
                {
                    // A commented-out line is kept even when the value is cleared, so the user's
                    // hint stays in the file.
                    if (found >= 0 && !lines[found].TrimStart().StartsWith(";"))
                    {
                        lines.RemoveAt(found);
                        // end must shrink with the removal, or later inserts would land one line
                        // past the section.
                        end--;
                    }
                }
                else if (found >= 0)
                {
                    lines[found] = key + " = " + value;
                }
                else
                {
                    // Inserting at end keeps new keys inside the section, before the next header;
                    // end grows so the next key follows it.
                    lines.Insert(end++, key + " = " + value);
                }
            }
            // A section left without any value is commented out, as WriteBlank writes it.
            if (Array.TrueForAll(p_keys, k => k.Value == null))
            {
                lines[sectionStart] = ";[" + p_section + "]";
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, lines);
            p_message = file;
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            p_message = file + ": " + ex.Message;
            return false;
        }
    }

    private static Entry Parse(string[] p_lines, string p_path)
    {
        var entry = new Entry();
        string section = null;
        for (int i = 0; i < p_lines.Length; i++)
        {
            string line = p_lines[i].Trim();
            // Both ';' and '#' start a comment line.
            if (line.Length == 0 || line[0] == ';' || line[0] == '#')
            {
                continue;
            }
            if (line[0] == '[')
            {
                int close = line.IndexOf(']');
                // A header without ']' takes the rest of the line as its name.
                section = (close < 0 ? line.Substring(1) : line.Substring(1, close - 1)).Trim().ToLowerInvariant();
                if (section == "sun")
                {
                    // HasSun is set by the header alone, so an empty [Sun] section still gives a
                    // sun with the Entry defaults.
                    entry.HasSun = true;
                }
                continue;
            }
            int eq = line.IndexOf('=');
            // Key lines before any header are ignored without a warning.
            if (section != null && eq >= 0)
            {
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                // Text after ';' in a value is a trailing comment.
                int comment = value.IndexOf(';');
                if (comment >= 0)
                {
                    value = value.Substring(0, comment).Trim();
                }
                if (!Set(entry, section, key, value))
                {
                    Debug.LogWarning("MissionLighting: " + p_path + ": [" + section + "] " + key + "=" + value + " not understood (line " + (i + 1) + ")");
                }
            }
        }
        return entry;
    }

    private static bool Set(Entry p_entry, string p_section, string p_key, string p_value)
    {
        if (p_section == "sky")
        {
            switch (p_key.ToLowerInvariant())
            {
                case "lux":
                    return TryFloat(p_value, out p_entry.SkyLux);
                case "minambient":
                    return TryFloat(p_value, out p_entry.MinAmbient);
                case "blacksky":
                {
                    if (!TryFloat(p_value, out float v))
                    {
                        return false;
                    }
                    // Any nonzero number turns the black sky on; text that is not a number is
                    // reported as not understood.
                    p_entry.BlackSky = v != 0f;
                    return true;
                }
            }
            return false;
        }
        if (p_section == "fog")
        {
            switch (p_key.ToLowerInvariant())
            {
                case "distance":
                    return TryFloat(p_value, out p_entry.FogDistance);
                case "height":
                    return TryFloat(p_value, out p_entry.FogHeight);
                case "skydensity":
                    return TryFloat(p_value, out p_entry.SkyFogDensity);
                case "brightness":
                    return TryFloat(p_value, out p_entry.FogBrightness);
                case "color":
                    if (!TryColor(p_value, out p_entry.FogColor))
                    {
                        return false;
                    }
                    p_entry.HasFogColor = true;
                    return true;
            }
            return false;
        }
        if (p_section != "sun")
        {
            return false;
        }
        switch (p_key.ToLowerInvariant())
        {
            case "azimuth":
                return TryFloat(p_value, out p_entry.Azimuth);
            case "elevation":
                return TryFloat(p_value, out p_entry.Elevation);
            case "lux":
                return TryFloat(p_value, out p_entry.Lux);
            case "color":
                return TryColor(p_value, out p_entry.Color);
        }
        return false;
    }

    private static bool TryColor(string p_value, out Color p_color)
    {
        p_color = Color.white;
        string[] parts = p_value.Split(',');
        // Three comma-separated numbers on a 0 to 255 scale; anything else fails and leaves white.
        return parts.Length == 3 && TryFloat(parts[0], out float r) && TryFloat(parts[1], out float g) && TryFloat(parts[2], out float b)
            ? (p_color = new Color(r / 255f, g / 255f, b / 255f)) is var unused && true
            : false;
    }

    private static bool TryFloat(string p_value, out float p_result)
    {
        return float.TryParse(p_value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out p_result);
    }

    /// <summary>
    /// A moonlit night's lighting, kept here once so that every place that uses it agrees.
    /// </summary>
    public static readonly Entry NightMoon = new Entry { HasSun = true, Azimuth = -34.7f, Elevation = 38.8f, Color = new Color(170 / 255f, 190 / 255f, 1f), Lux = 33f };

    public sealed class Entry
    {
        public bool HasSun;
        public float Azimuth;
        /// <summary>
        /// These defaults apply when a [Sun] section leaves keys out.
        /// </summary>
        public float Elevation = 45f;
        public Color Color = Color.white;
        public float Lux = 1000f;
        public float SkyLux;
        public float MinAmbient;
        public bool BlackSky;

        /// <summary>
        /// Set when the file names a fog color.
        /// </summary>
        public bool HasFogColor;

        public Color FogColor = Color.white;
        public float FogBrightness = 1f;

        /// <summary>
        /// -1 marks these as unset; Parse and SaveFog both treat a negative value that way.
        /// </summary>
        public float FogDistance = -1f;
        public float FogHeight = -1f;
        public float SkyFogDensity = -1f;

        /// <summary>
        /// The direction the sunlight travels, from <see cref="Azimuth"/> and <see cref="Elevation"/>.
        /// </summary>
        public Vector3 SunForward => -(Quaternion.Euler(-Elevation, Azimuth, 0f) * Vector3.forward);
    }
}
