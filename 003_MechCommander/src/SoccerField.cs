using System;
using System.IO;
using UnityEngine;

/// <summary>
/// Rules and field layout of the soccer maps, and their per-map JSON file in
/// StreamingAssets/Soccer. The file takes the map prefix.
/// </summary>
[Serializable]
public sealed class SoccerField {
    public const int DefaultMinutes = 10;
    public const int MaxMinutes = 30;

    [Serializable]
    public sealed class Goal {
        /// <summary>Default crossbar height.</summary>
        public const float DefaultCrossbar = 1500f;
        /// <summary>Vertical plane crossed ("x" or "z").</summary>
        public string axis = "z";
        public float line;
        public float center;
        /// <summary>Opening along the plane, centred on <see cref="center"/>.</summary>
        public float width = 3000f;
        /// <summary>Crossbar height above the ground; 0 or less takes <see cref="DefaultCrossbar"/>.</summary>
        public float height = DefaultCrossbar;
        public int defendingTeam;

        public float Crossbar => height > 0f ? height : DefaultCrossbar;
        public bool OnX => string.Equals(axis, "x", StringComparison.OrdinalIgnoreCase);
    }

    public float spawnX;
    public float spawnZ;
    public float radius;
    public float spawnHeight = 200f;
    public float wallMinX = -8000f;
    public float wallMaxX = 8000f;
    public float wallMinZ = -14000f;
    public float wallMaxZ = 14000f;
    public float ceiling = 8000f;

    public Goal[] goals = {
        new Goal { axis = "z", line = -12800f, defendingTeam = 0 },
        new Goal { axis = "z", line = 12800f, defendingTeam = 1 },
    };

    public static bool IsSoccerMap(string p_code) {
        // Only AZTE maps are soccer maps.
        return p_code != null && p_code.StartsWith("AZTE", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Returns the host's setting when it lies between 1 and <see cref="MaxMinutes"/>, else the default.</summary>
    public static int CheckMinutes(int p_minutes) {
        return p_minutes < 1 || p_minutes > MaxMinutes ? DefaultMinutes : p_minutes;
    }

    public static string PathOf(string p_code) {
        // A null code falls back to AZTE; the name is the first four characters, upper case.
        return Path.Combine(Application.streamingAssetsPath, "Soccer", (p_code ?? "AZTE").Substring(0, Math.Min(4, (p_code ?? "AZTE").Length)).ToUpperInvariant() + ".json");
    }

    /// <summary>The map's file, or the defaults when it is missing or unreadable.</summary>
    public static SoccerField Load(string p_code) {
        string file = PathOf(p_code);
        try {
            if (File.Exists(file)) {
                SoccerField field = JsonUtility.FromJson<SoccerField>(File.ReadAllText(file));
                if (field != null) {
                    // A file without goals gets the two default goals instead of none.
                    if (field.goals == null) {
                        field.goals = new SoccerField().goals;
                    }
                    return field;
                }
            }
        } catch (Exception e) {
            Debug.LogWarning("SoccerField: " + file + ": " + e.Message);
        }
        return new SoccerField();
    }

    public void Save(string p_code) {
        string file = PathOf(p_code);
        // Creates the Soccer folder if it is absent before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, JsonUtility.ToJson(this, true));
    }

    public float mechPush = 1.5f;
    public float weaponPush = 300f;
    public float minHitPush = 150f;
    public float splashPush = 150f;
    public float mass = 1f;
    public float restitution = 0.6f;
    public float friction = 0.5f;
    public float drag = 0.1f;
    public float gravity = 981f;

    public Color skyColor = new Color(0.35f, 0.6f, 0.95f);
    public Color groundColor = new Color(0.2f, 0.55f, 0.15f);
    public Color terrainColor = new Color(0.45f, 0.3f, 0.15f);
    public Color postColor = new Color(0.6f, 0.62f, 0.65f);
    public float postMetallic = 0.9f;
    public float postSmoothness = 0.7f;
}
