using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace Demech2
{
    // ---- armament ----

    /// <summary>
    /// One weapon's launch profile: everything a round needs between
    /// the trigger and the hole.
    /// </summary>
    [Serializable]
    public sealed class ArmamentRow
    {
        /// <summary>
        /// The round's flight model.
        /// </summary>
        public int projectile;

        /// <summary>
        /// The splash on contact.
        /// </summary>
        public int hitEffect;

        /// <summary>
        /// Muzzle effect 1.
        /// </summary>
        public int muzzleFx;

        /// <summary>
        /// Muzzle effect 2, -1 for none.
        /// </summary>
        public int muzzleFxAlt;

        /// <summary>
        /// Keeps firing while the trigger is held.
        /// </summary>
        public int repeats;

        /// <summary>
        /// The view trace a launch leaves.
        /// </summary>
        public int spawnsShot;

        /// <summary>
        /// How the round steers.
        /// </summary>
        public int homing;

        /// <summary>
        /// Rounds per volley.
        /// </summary>
        public int burst;

        /// <summary>
        /// Volleys drawn from one ammo unit.
        /// </summary>
        public int burstsPerMag;

        /// <summary>
        /// The launch sound.
        /// </summary>
        public int soundId;

        /// <summary>
        /// The round's fall.
        /// </summary>
        public int gravityScale;

        /// <summary>
        /// Launch speed, units per second.
        /// </summary>
        public int velocity;

        /// <summary>
        /// The round's damage.
        /// </summary>
        public float dmg;

        /// <summary>
        /// Launcher heat per round.
        /// </summary>
        public float firingHeat;

        /// <summary>
        /// Target heat per round.
        /// </summary>
        public float targetHeat;

        /// <summary>
        /// The seeker's lock range floor, units.
        /// </summary>
        public int minLock;

        /// <summary>
        /// The seeker's lock range ceiling, units.
        /// </summary>
        public int maxLock;

        /// <summary>
        /// Time before the weapon is ready to fire again.
        /// </summary>
        public int cooldown;

        /// <summary>
        /// Time between a volley's rounds.
        /// </summary>
        public int burstGap;

        /// <summary>
        /// The round's time to live.
        /// </summary>
        public int ttl;

        /// <summary>
        /// Display name.
        /// </summary>
        public string label;
    }

    /// <summary>
    /// JsonUtility needs a wrapping object, because it cannot parse a top-level array.
    /// </summary>
    [Serializable]
    public sealed class ArmamentFile
    {
        /// <summary>
        /// One row per weapon kind.
        /// </summary>
        public ArmamentRow[] weapons;
    }

    [Serializable]
    public sealed class ArmamentWorthFile
    {
        /// <summary>
        /// Salvage worth in k-credits per weapon kind.
        /// </summary>
        public int[] worth;
    }

    // ---- build ----

    [Serializable]
    public sealed class SlotWorthRow
    {
        /// <summary>
        /// The slot weapon code.
        /// </summary>
        public int code;

        /// <summary>
        /// Slot-table weight units.
        /// </summary>
        public int weight;

        /// <summary>
        /// Count code at a new chassis.
        /// </summary>
        public int startCount;
    }

    [Serializable]
    public sealed class SlotWorthFile
    {
        /// <summary>
        /// One row per slot weapon.
        /// </summary>
        public SlotWorthRow[] slots;
    }

    // ---- audio ----

    [Serializable]
    public sealed class BlastKindRow
    {
        /// <summary>
        /// Ticks before the sim despawns the entity.
        /// </summary>
        public int lifeTicks;

        /// <summary>
        /// Palette flash while live.
        /// </summary>
        public int paletteFlash;

        /// <summary>
        /// Sound played.
        /// </summary>
        public int soundId;

        /// <summary>
        /// Sound odds.
        /// </summary>
        public int soundOdds;

        /// <summary>
        /// Camera follows it.
        /// </summary>
        public int followCam;

        /// <summary>
        /// Targetable.
        /// </summary>
        public int wantsTarget;

        /// <summary>
        /// How the blast hurts what it touches.
        /// </summary>
        public int hurts;
    }

    [Serializable]
    public sealed class BlastKindFile
    {
        /// <summary>
        /// One row per blast kind.
        /// </summary>
        public BlastKindRow[] kinds;
    }

    [Serializable]
    public sealed class VoicePitchFile
    {
        /// <summary>
        /// Pitches in hertz.
        /// </summary>
        public int[] hz;
    }

    /// <summary>
    /// Fields are short, so JSON values outside the 16-bit range will not fit.
    /// </summary>
    [Serializable]
    public sealed class SoundCapRow
    {
        /// <summary>
        /// The named sound.
        /// </summary>
        public short soundId;

        /// <summary>
        /// Priority tier.
        /// </summary>
        public short rank;

        /// <summary>
        /// Named sound's playing cap.
        /// </summary>
        public short maxPlaying;

        /// <summary>
        /// Playback pitch.
        /// </summary>
        public short pitch;
    }

    [Serializable]
    public sealed class SoundCapFile
    {
        /// <summary>
        /// One row per named sound.
        /// </summary>
        public SoundCapRow[] caps;
    }

    // ---- pilot ----

    [Serializable]
    public sealed class CritCalloutFile
    {
        /// <summary>
        /// Line ids, indexed by the crit voice action.
        /// </summary>
        public int[] lines;
    }

    [Serializable]
    public sealed class ProbeRayFile
    {
        /// <summary>
        /// The avoidance probes.
        /// </summary>
        public ProbeRay[] rays;
    }

    [Serializable]
    public sealed class ProbeRay
    {
        /// <summary>
        /// Sideways reach, units.
        /// </summary>
        public int dx;

        /// <summary>
        /// Forward reach, units.
        /// </summary>
        public int dz;
    }

    [Serializable]
    public sealed class ManeuverStep
    {
        /// <summary>
        /// A formation order.
        /// </summary>
        public int maneuver;

        /// <summary>
        /// Follower count.
        /// </summary>
        public int followerCount;

        /// <summary>
        /// Joiner line numbers.
        /// </summary>
        public int[] followers;
    }

    /// <summary>
    /// The pilot's maneuver sequences.
    /// </summary>
    [Serializable]
    public sealed class ManeuverFile
    {
        /// <summary>
        /// Standard sequence.
        /// </summary>
        public ManeuverStep[] standard;

        /// <summary>
        /// Featherweight sequence.
        /// </summary>
        public ManeuverStep[] featherweight;

        /// <summary>
        /// Plain sequence.
        /// </summary>
        public ManeuverStep[] plain;

        /// <summary>
        /// Orbiting sequence.
        /// </summary>
        public ManeuverStep[] orbiting;

        /// <summary>
        /// Flanking sequence.
        /// </summary>
        public ManeuverStep[] flanking;
    }

    // ---- scripts ----

    [Serializable]
    public sealed class ScriptPick
    {
        /// <summary>
        /// Script for a leader.
        /// </summary>
        public int leader;

        /// <summary>
        /// Script for a follower.
        /// </summary>
        public int follower;
    }

    [Serializable]
    public sealed class ScriptPickFile
    {
        /// <summary>
        /// Leader and follower picks, in table order.
        /// </summary>
        public ScriptPick[] picks;
    }

    // ---- ui ----

    [Serializable]
    public sealed class LoadingColor
    {
        /// <summary>
        /// 0-255.
        /// </summary>
        public byte r;

        /// <summary>
        /// 0-255.
        /// </summary>
        public byte g;

        /// <summary>
        /// 0-255.
        /// </summary>
        public byte b;
    }

    [Serializable]
    public sealed class LoadingPaletteFile
    {
        /// <summary>
        /// The loading screen's palette ramp.
        /// </summary>
        public LoadingColor[] colors;
    }

    [Serializable]
    public sealed class CreditPage
    {
        /// <summary>
        /// The page title, lines separated by "\n".
        /// </summary>
        public string heading;

        /// <summary>
        /// The page body, lines separated by "\n".
        /// </summary>
        public string body;
    }

    [Serializable]
    public sealed class CreditPageFile
    {
        /// <summary>
        /// The credits pages, in order.
        /// </summary>
        public CreditPage[] pages;
    }

    [Serializable]
    public sealed class LanceMenuFile
    {
        /// <summary>
        /// The lance-menu formations, loaded order.
        /// </summary>
        public string[] formations;

        /// <summary>
        /// The orders, loaded order.
        /// </summary>
        public string[] orders;

        /// <summary>
        /// The slot states, loaded order.
        /// </summary>
        public string[] slotStates;

        /// <summary>
        /// Orders seeded at a standard start.
        /// </summary>
        public int[] startingOrders;
    }

    /// <summary>
    /// number is -1 for a key that has no place in the slot layout.
    /// </summary>
    [Serializable]
    public sealed class CommandRow
    {
        /// <summary>
        /// Command key identifier.
        /// </summary>
        public string id;

        /// <summary>
        /// Slot compatibility number, -1 for keys absent from the
        /// slot layout.
        /// </summary>
        public int number;
    }

    [Serializable]
    public sealed class CommandFile
    {
        /// <summary>
        /// One row per keybinding, slot order.
        /// </summary>
        public CommandRow[] commands;
    }

    [Serializable]
    public sealed class MapNameRow
    {
        /// <summary>
        /// The source map.dat's command-action name.
        /// </summary>
        public string mapName;

        /// <summary>
        /// The binding identifier.
        /// </summary>
        public string id;
    }

    [Serializable]
    public sealed class MapNameFile
    {
        /// <summary>
        /// Command names, slot layout order.
        /// </summary>
        public MapNameRow[] commandKeys;

        /// <summary>
        /// Channel names, channel table order.
        /// </summary>
        public MapNameRow[] channels;
    }

    [Serializable]
    public sealed class ChannelRow
    {
        /// <summary>
        /// Channel identifier.
        /// </summary>
        public string id;

        /// <summary>
        /// Channel shape: switch, drive, or hold.
        /// </summary>
        public string kind;

        /// <summary>
        /// Input command raising a level; empty when none.
        /// </summary>
        public string incKey;

        /// <summary>
        /// Input command lowering a level; empty when none.
        /// </summary>
        public string decKey;

        /// <summary>
        /// Input command holding a level; empty when none.
        /// </summary>
        public string holdKey;

        /// <summary>
        /// Input command recentering a level.
        /// </summary>
        public string centerKey;

        /// <summary>
        /// Command or status-block name a channel drives; empty when
        /// none.
        /// </summary>
        public string drives;

        /// <summary>
        /// Recentering level; -1 rests at the minimum.
        /// </summary>
        public int rest;

        /// <summary>
        /// Minimum level.
        /// </summary>
        public int low;

        /// <summary>
        /// Maximum level.
        /// </summary>
        public int high;

        /// <summary>
        /// Ramp shift for drive channels.
        /// </summary>
        public int rampShift;

        /// <summary>
        /// Scale shift for drive channels.
        /// </summary>
        public int scaleShift;

        /// <summary>
        /// Channel answers only when no game is in progress.
        /// </summary>
        public bool menuOnly;

        /// <summary>
        /// Channel recenters itself once the simulation begins.
        /// </summary>
        public bool recenters;
    }

    [Serializable]
    public sealed class ChannelFile
    {
        /// <summary>
        /// One row per channel, channel table order.
        /// </summary>
        public ChannelRow[] channels;
    }

    // ---- loader ----

    /// <summary>
    /// Loads the mission-data tables Tables/*.json: one JSON file per
    /// table, shipped beside the executable. Cached on first access.
    /// </summary>
    public static class SimTables
    {
        /// <summary>
        /// The armament launch profiles.
        /// </summary>
        public static ArmamentRow[] Armament
        {
            // Each property caches its array on first access. A failed load throws and leaves the
            // cache null, so the next access tries again.
            get { return s_armament ?? (s_armament = Load<ArmamentFile>("Armament").weapons); }
        }

        /// <summary>
        /// Salvage worth in k-credits per weapon kind.
        /// </summary>
        public static int[] ArmamentWorth
        {
            // Indexed by weapon kind, so its length is expected to follow the armament rows.
            get { return s_armamentWorth ?? (s_armamentWorth = Load<ArmamentWorthFile>("ArmamentWorth").worth); }
        }

        /// <summary>
        /// Slot weapon worth, weight, and new-chassis start count.
        /// </summary>
        public static SlotWorthRow[] SlotWorth
        {
            get { return s_slotWorth ?? (s_slotWorth = Load<SlotWorthFile>("SlotWorth").slots); }
        }

        /// <summary>
        /// The blast kinds' effect rows.
        /// </summary>
        public static BlastKindRow[] BlastKinds
        {
            get { return s_blastKinds ?? (s_blastKinds = Load<BlastKindFile>("BlastKinds").kinds); }
        }

        /// <summary>
        /// Voice pitches in hertz.
        /// </summary>
        public static int[] VoicePitches
        {
            get { return s_voicePitches ?? (s_voicePitches = Load<VoicePitchFile>("VoicePitches").hz); }
        }

        /// <summary>
        /// Playing caps, ranks, and pitches per named sound.
        /// </summary>
        public static SoundCapRow[] SoundCaps
        {
            get { return s_soundCaps ?? (s_soundCaps = Load<SoundCapFile>("SoundCaps").caps); }
        }

        /// <summary>
        /// Critical-call voice line ids per crit action.
        /// </summary>
        public static int[] CritCallouts
        {
            get { return s_critCallouts ?? (s_critCallouts = Load<CritCalloutFile>("CritCallouts").lines); }
        }

        /// <summary>
        /// The pilot's avoidance probe rays.
        /// </summary>
        public static ProbeRay[] PilotProbeRays
        {
            get { return s_probeRays ?? (s_probeRays = Load<ProbeRayFile>("PilotProbeRays").rays); }
        }

        /// <summary>
        /// The pilot's maneuver sequences.
        /// </summary>
        public static ManeuverFile PilotManeuvers
        {
            // Kept as the whole file object because it holds several named sequences rather than
            // one array.
            get { return s_maneuvers ?? (s_maneuvers = Load<ManeuverFile>("PilotManeuvers")); }
        }

        /// <summary>
        /// The monster-script pick table.
        /// </summary>
        public static ScriptPick[] ScriptPicks
        {
            // AiScripts flattens this into its own cache, so replacing this array after first use
            // does not reach it.
            get { return s_scriptPicks ?? (s_scriptPicks = Load<ScriptPickFile>("ScriptPicks").picks); }
        }

        /// <summary>
        /// The loading screen's palette ramp.
        /// </summary>
        public static LoadingColor[] LoadingPalette
        {
            get { return s_loadingPalette ?? (s_loadingPalette = Load<LoadingPaletteFile>("LoadingPalette").colors); }
        }

        /// <summary>
        /// The credits pages in order.
        /// </summary>
        public static CreditPage[] CreditPages
        {
            get { return s_creditPages ?? (s_creditPages = Load<CreditPageFile>("CreditPages").pages); }
        }

        /// <summary>
        /// The lance menu's formation, order, and status vocabularies.
        /// </summary>
        public static LanceMenuFile LanceMenuTexts
        {
            get { return s_lanceMenu ?? (s_lanceMenu = Load<LanceMenuFile>("LanceMenuTexts")); }
        }

        /// <summary>
        /// The command keys.
        /// </summary>
        public static CommandRow[] CommandKeys
        {
            get { return s_commandKeys ?? (s_commandKeys = Load<CommandFile>("CommandKeys").commands); }
        }

        /// <summary>
        /// The source map.dat's names.
        /// </summary>
        public static MapNameFile LegacyMapNames
        {
            get { return s_legacyMapNames ?? (s_legacyMapNames = Load<MapNameFile>("LegacyMapNames")); }
        }

        /// <summary>
        /// The control channels.
        /// </summary>
        public static ChannelRow[] ControlChannels
        {
            get { return s_controlChannels ?? (s_controlChannels = Load<ChannelFile>("ControlChannels").channels); }
        }

        /// <summary>
        /// The table file's path.
        /// </summary>
        public static string PathOf(string p_name)
        {
            // Tables are read from under StreamingAssets. On platforms where that path is not a
            // plain folder, File reads fail.
            return Path.Combine(Application.streamingAssetsPath, "Tables", p_name + ".json");
        }

        /// <summary>
        /// The mission-table fingerprint: a SHA-256 over every
        /// Tables/*.json file's name and content in name order. Empty
        /// when the tables are absent.
        /// </summary>
        public static string Hash
        {
            // Computed once. Files changed after the first access are not reflected until restart.
            get { return hash ?? (hash = ComputeHash()); }
        }

        /// <summary>
        /// Cached digest.
        /// </summary>
        private static string hash;

        /// <summary>
        /// Computes the digest.
        /// </summary>
        private static string ComputeHash()
        {
            string dir = Path.Combine(Application.streamingAssetsPath, "Tables");
            if (!Directory.Exists(dir))
            {
                // An empty string means "no tables". Two peers that both lack the folder will
                // compare as matching.
                return "";
            }
            string[] files = Directory.GetFiles(dir, "*.json");
            // Sorted by file name with an ordinal compare, so every machine folds the files in the
            // same order regardless of culture or directory listing order.
            Array.Sort(files, (a, b) => string.CompareOrdinal(
                Path.GetFileName(a), Path.GetFileName(b)));
            using (IncrementalHash fold = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                foreach (string file in files)
                {
                    // The name is folded in ahead of the content, so renaming a file changes the
                    // digest even when its bytes are unchanged.
                    fold.AppendData(Encoding.UTF8.GetBytes(Path.GetFileName(file)));
                    // Raw bytes are hashed, so whitespace or line-ending differences between
                    // otherwise equal tables give different fingerprints.
                    fold.AppendData(File.ReadAllBytes(file));
                }
                var sb = new StringBuilder(64);
                foreach (byte b in fold.GetHashAndReset())
                {
                    // Lowercase hex: 32 bytes become 64 characters, which matches the builder's
                    // capacity.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Reads and parses a table file, throwing InvalidDataException
        /// when it's absent or malformed.
        /// </summary>
        public static T Load<T>(string p_name) where T : class
        {
            string path = PathOf(p_name);
            T file = null;
            try
            {
                // Any read or parse failure, a missing file included, is rethrown below as
                // InvalidDataException with the path.
                file = JsonUtility.FromJson<T>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                throw new InvalidDataException($"SimTables: {path}: {e.Message}", e);
            }
            // JsonUtility can return null, for example for empty text. That case is reported
            // separately.
            if (file == null)
            {
                throw new InvalidDataException($"SimTables: {path}: empty");
            }
            return file;
        }

        private static ArmamentRow[] s_armament;

        private static int[] s_armamentWorth;

        private static SlotWorthRow[] s_slotWorth;

        private static BlastKindRow[] s_blastKinds;

        private static int[] s_voicePitches;

        private static SoundCapRow[] s_soundCaps;

        private static int[] s_critCallouts;

        private static ProbeRay[] s_probeRays;

        private static ManeuverFile s_maneuvers;

        private static ScriptPick[] s_scriptPicks;

        private static LoadingColor[] s_loadingPalette;

        private static CreditPage[] s_creditPages;

        private static LanceMenuFile s_lanceMenu;

        private static CommandRow[] s_commandKeys;

        private static MapNameFile s_legacyMapNames;

        private static ChannelRow[] s_controlChannels;
    }
}
