/*
 * Keeps one table of every rebindable action and a cached set of bindings keyed by action id, each
 * entry holding two slots of an Input System control path plus modifier bits. The cached set is
 * read from controls.json on first use; when there is no readable file it is built from the
 * install's mapper, device and game-key files. Import builds a fresh set from a chosen group of
 * install files and reports how many slots it filled. Save writes the set and replaces the cache
 * with a copy of it. At runtime IsHeld resolves each slot to a control and tests the held modifier
 * chord, giving way to a sibling binding on the same control that asks for more of the held
 * modifiers, while Describe turns a binding into editor text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Demech2;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// The sim's rebindable controls, one table the whole game reads. Each action
/// has two slots, a device path plus modifier keys. Actions arm input
/// channels; buttons also carry game keys. The set is saved as controls.json;
/// without it, defaults come from the install's own .MAP and .STD bindings.
/// </summary>
public static class ControlBindings
{
    /// <summary>
    /// Number of slots per action. Clone always builds exactly this many, so every set that passes
    /// through LoadFile or Save ends up with two slots per entry.
    /// </summary>
    public const int SlotCount = 2;

    /// <summary>
    /// Modifier bits, combined with bitwise OR: Ctrl+Shift is 3 and Ctrl+Shift+Alt is 7.
    /// Binding.mods, ModsHeld and ModOfControl all use this encoding.
    /// </summary>
    public const int ModCtrl = 1;
    public const int ModShift = 2;
    public const int ModAlt = 4;

    /// <summary>
    /// Mouse position paths used for axis bindings. Resolve returns null for them, so IsHeld never
    /// counts them as pressed, and Describe names them directly.
    /// </summary>
    public const string MouseX = "<Mouse>/position/x";
    public const string MouseY = "<Mouse>/position/y";

    /// <summary>
    /// Wheel direction paths. Like the mouse axes, Resolve excludes them, so they never read as
    /// held through IsHeld; the wheel is read through WheelThisFrame instead.
    /// </summary>
    public const string WheelUp = "<Mouse>/scroll/up";
    public const string WheelDown = "<Mouse>/scroll/down";

    // Voice push-to-talk actions.
    public const string VoiceTalk = "voice_talk";
    /// <summary>
    /// These ids are passed to Vt in BuildActions, which makes them the only actions with a
    /// DefaultKey (CapsLock and Y).
    /// </summary>
    public const string VoiceBroadcast = "voice_broadcast";

    /// <summary>Whether a path is one of the wheel directions.</summary>
    public static bool IsWheel(string p_path)
    {
        // Plain string equality, so the path must match the constant exactly, including case.
        return p_path == WheelUp || p_path == WheelDown;
    }

    /// <summary>Summed vertical scroll across every added mouse.</summary>
    public static float WheelThisFrame()
    {
        // Reads the scroll y component of each mouse that is still added, so a disconnected mouse
        // adds nothing. With no mouse the result is 0.
        float total = 0f;
        foreach (InputDevice device in InputSystem.devices)
        {
            if (device is Mouse mouse && mouse.added)
                total += mouse.scroll.ReadValue().y;
        }

        return total;
    }

    /// <summary>
    /// Axis actions get one analog binding and an invert flag from SeedBlock; Button actions take a
    /// key chord.
    /// </summary>
    public enum Kind
    {
        Button,
        Axis
    }

    /// <summary>
    /// One row of the action table. Fields are only set in BuildActions and are shared by every
    /// caller through Actions.
    /// </summary>
    public sealed class Action
    {
        /// <summary>
        /// Key into binding sets and the id saved to controls.json. Changing it orphans that
        /// action's saved bindings; LoadFile then treats the action as new and gives it its
        /// defaults.
        /// </summary>
        public string Id;
        /// <summary>
        /// Group caption, taken from the most recent H call in BuildActions. Hidden actions get an
        /// empty one.
        /// </summary>
        public string Heading;
        public string Label;
        public Kind Kind;
        /// <summary>
        /// Channel names the action arms. Only the first entry is matched by ActionForChannel when
        /// mapper blocks are seeded, so later entries never receive bindings from INPUT.MAP.
        /// </summary>
        public string[] Channels = Array.Empty<string>();
        /// <summary>
        /// Game key number matched by ActionForGameKey when GAMEKEY.MAP is seeded; 0 means none,
        /// and SeedGameKeys never looks up 0.
        /// </summary>
        public int GameKey;
        /// <summary>
        /// Hidden actions form their own group in Seed's duplicate check, so a menu action can
        /// share a chord with a visible action.
        /// </summary>
        public bool Hidden;
        /// <summary>
        /// Seeded last by SeedDefaultKeys; Key.None (the default) means no default key.
        /// </summary>
        public Key DefaultKey;
    }

    [Serializable]
    public class Binding
    {
        /// <summary>
        /// Input System control path, or empty for an unbound slot. Clone turns a null path read
        /// from disk into "".
        /// </summary>
        public string path = "";
        /// <summary>
        /// Modifier bits that must be held with the control; see ModCtrl, ModShift, ModAlt.
        /// </summary>
        public int mods;

        public bool IsEmpty => string.IsNullOrEmpty(path);
    }

    [Serializable]
    public class ActionBindings
    {
        /// <summary>
        /// Action id. LoadFile drops entries whose id is null, and when two entries share an id the
        /// later one wins.
        /// </summary>
        public string id;
        /// <summary>
        /// Only set by Seed, when an axis binding lands in slot 0.
        /// </summary>
        public bool invert;
        public Binding[] slots = { new Binding(), new Binding() }; // always 2 on disk
    }

    [Serializable]
    private class File
    {
        /// <summary>
        /// Written on save; LoadFile does not read it.
        /// </summary>
        public int version = 1;
        /// <summary>
        /// One entry per action in Actions order, as written by Save.
        /// </summary>
        public List<ActionBindings> actions = new List<ActionBindings>();
    }

    /// <summary>
    /// Every rebindable action, in listing order. A Channels entry arms that
    /// input channel on press.
    /// </summary>
    public static readonly Action[] Actions = BuildActions();

    /// <summary>
    /// Path of the saved set, resolved through GameFiles.SimFile each time it is read.
    /// </summary>
    public static string FilePath => GameFiles.SimFile("controls.json");

    /// <summary>Whether seeding takes joystick paths; Import clears it for a no-sticks import.</summary>
    private static bool seedJoysticks = true;

    /// <summary>
    /// Cached binding set behind Current. It stays null until first read, and Save replaces it with
    /// a copy of the saved set.
    /// </summary>
    private static Dictionary<string, ActionBindings> current;

    /// <summary>
    /// Runs at subsystem registration so a new play session in the editor, even without a domain
    /// reload, loads controls.json again instead of keeping the last session's cache.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        current = null;
    }

    /// <summary>Cached current set, loaded (or defaulted) on first use.</summary>
    public static Dictionary<string, ActionBindings> Current
    {
        get
        {
            // When LoadFile returns null (no file, a read or parse error, or no action list), the
            // defaults are built from the install files and cached, though nothing is written to
            // disk.
            if (current is null)
                current = LoadFile() ?? Defaults();
            return current;
        }
    }

    /// <summary>
    /// Never returns null. A missing entry is created with two empty slots and inserted into p_set,
    /// so calling Get changes the set it is given; Save, Defaults and Seed rely on this to give
    /// every action an entry.
    /// </summary>
    public static ActionBindings Get(Dictionary<string, ActionBindings> p_set, Action p_action)
    {
        if (!p_set.TryGetValue(p_action.Id, out ActionBindings entry))
        {
            entry = new ActionBindings { id = p_action.Id };
            p_set[p_action.Id] = entry;
        }

        return entry;
    }

    /// <summary>
    /// Deep copy that also normalizes slot counts: extra slots are dropped, and missing or null
    /// slots become empty bindings. For example, a stored entry with one slot bound to
    /// "&lt;Keyboard&gt;/a" comes back as [a, empty].
    /// </summary>
    public static Dictionary<string, ActionBindings> Clone(Dictionary<string, ActionBindings> p_set)
    {
        Dictionary<string, ActionBindings> copy = new Dictionary<string, ActionBindings>();
        foreach (KeyValuePair<string, ActionBindings> pair in p_set)
        {
            ActionBindings value = new ActionBindings
            {
                id = pair.Value.id,
                invert = pair.Value.invert,
                slots = new Binding[SlotCount]
            };
            // Bounded by SlotCount, not by the source array, so the result always has exactly two
            // slots.
            for (int index = 0; index < SlotCount; index++)
            {
                Binding slot = index < pair.Value.slots.Length ? pair.Value.slots[index] : null;
                // A null slot or a null path becomes an empty, unmodified binding, so later code
                // can read path and mods without null checks.
                value.slots[index] = new Binding { path = slot?.path ?? "", mods = slot?.mods ?? 0 };
            }

            // Keyed by the source key, not by value.id, so the copy looks up the same way as the
            // source.
            copy[pair.Key] = value;
        }

        return copy;
    }

    public static void Save(Dictionary<string, ActionBindings> p_set)
    {
        // Entries are written in Actions order, and ids in p_set that are not in the table are not
        // written. Get also adds any missing actions to the caller's set.
        File file = new File();
        foreach (Action action in Actions)
            file.actions.Add(Get(p_set, action));

        try
        {
            // JsonUtility serializes only the public fields of the Serializable classes, which is
            // why File and its nested types use public fields.
            System.IO.File.WriteAllText(FilePath, JsonUtility.ToJson(file, true));
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are caught and logged; any other exception leaves the
            // cache unchanged.
            Debug.LogWarning($"ControlBindings: could not write {FilePath}: {exc.Message}");
        }

        // Runs even when the write failed, so new bindings take effect for this session either
        // way. The cache is a copy, so later edits to p_set do not change live input until Save is
        // called again.
        current = Clone(p_set);
    }

    private static Dictionary<string, ActionBindings> LoadFile()
    {
        // No file means null, so Current falls back to Defaults.
        if (!System.IO.File.Exists(FilePath))
            return null;

        File file;
        try
        {
            // Any read or parse error is logged and treated like a missing file.
            file = JsonUtility.FromJson<File>(System.IO.File.ReadAllText(FilePath));
        }
        catch (Exception exc)
        {
            Debug.LogWarning($"ControlBindings: could not read {FilePath}: {exc.Message}");
            return null;
        }

        // An empty or non-object file parses to a File with no action list, or to null; both fall
        // back to defaults.
        if (file?.actions is null)
            return null;

        Dictionary<string, ActionBindings> set = new Dictionary<string, ActionBindings>();
        foreach (ActionBindings entry in file.actions)
        {
            if (entry?.id is not null)
                set[entry.id] = entry;
        }

        // An action added after this file was written keeps its defaults,
        // unless the file already claims that chord for another action.
        Dictionary<string, ActionBindings> missing = null;
        // The full Defaults set is built at most once, and only when at least one action is
        // missing from the file.
        foreach (Action action in Actions)
        {
            if (set.ContainsKey(action.Id))
                continue;

            // Builds the whole default set lazily, on the first missing action; later missing
            // actions reuse it.
            missing ??= Defaults();
            ActionBindings entry = Get(missing, action);
            // Clears each default slot whose exact path and mods already appear in any entry,
            // including hidden ones and actions added earlier in this loop. For example, if the
            // file binds plain Y to fire, the new broadcast action loses its default Y and starts
            // unbound.
            foreach (Binding slot in entry.slots)
            {
                foreach (ActionBindings other in set.Values)
                {
                    // The IsEmpty test makes a slot that is already cleared stop matching, so it
                    // is not compared again.
                    if (Array.Exists(other.slots, s => s is not null && !slot.IsEmpty &&
                                                       s.path == slot.path && s.mods == slot.mods))
                        slot.path = "";
                }
            }

            set[action.Id] = entry;
        }

        // Cloned so that slot arrays taken from the file are normalized to two slots.
        return Clone(set);
    }

    /// <summary>
    /// Builds the action table in listing order. The local helpers share the heading variable, so
    /// every action added after an H call carries that heading until the next one.
    /// </summary>
    private static Action[] BuildActions()
    {
        List<Action> list = new List<Action>();
        string heading = null;

        void H(string name) => heading = name;
        void Ax(string id, string label, string[] channels)
            => list.Add(new Action { Id = id, Heading = heading, Label = label, Kind = Kind.Axis, Channels = channels });
        void Bt(string id, string label, int gameKey, string[] channels)
            => list.Add(new Action { Id = id, Heading = heading, Label = label, Kind = Kind.Button, Channels = channels, GameKey = gameKey });
        // Voice actions have no channels and no game key; their only default comes from
        // DefaultKey.
        void Vt(string id, string label, Key key)
            => list.Add(new Action { Id = id, Heading = heading, Label = label, Kind = Kind.Button, DefaultKey = key });
        // Hidden actions use their id as label and have no heading.
        void Hd(string id, Kind kind, string[] channels)
            => list.Add(new Action { Id = id, Heading = "", Label = id, Kind = kind, Channels = channels, Hidden = true });

        H("CHASSIS");
        Ax("chassis_turn", "Turn", new[] { "drive.steer" });
        Bt("chassis_left", "Turn left", 0, new[] { "drive.steer.dec" });
        Bt("chassis_right", "Turn right", 0, new[] { "drive.steer.inc" });
        Bt("feet_to_torso", "Feet to torso", 17, Array.Empty<string>());

        H("THROTTLE");
        Ax("throttle", "Throttle", new[] { "drive.throttle" });
        Bt("throttle_up", "Increase", 25, new[] { "drive.throttle.inc" });
        Bt("throttle_down", "Decrease", 24, new[] { "drive.throttle.dec" });
        Bt("throttle_stop", "Stop", 26, Array.Empty<string>());
        // Notches 2 through 9 get game keys 27 through 34, between Stop (26) and Full (35).
        for (int notch = 2; notch <= 9; notch++)
            Bt($"throttle_{notch}", $"Throttle {notch}", 25 + notch, Array.Empty<string>());
        Bt("throttle_full", "Full", 35, Array.Empty<string>());
        Bt("reverse", "Reverse", 63, Array.Empty<string>());

        H("TORSO");
        Ax("torso_twist", "Twist", new[] { "torso.yaw" });
        Bt("torso_left", "Twist left", 0, new[] { "torso.yaw.dec" });
        Bt("torso_right", "Twist right", 0, new[] { "torso.yaw.inc" });
        Ax("torso_tilt", "Tilt", new[] { "torso.pitch" });
        Bt("torso_up", "Tilt up", 0, new[] { "torso.pitch.inc" });
        Bt("torso_down", "Tilt down", 0, new[] { "torso.pitch.dec" });
        // A single press arms all four centering channels. Only the first, torso.pitch.center, is
        // matched by mapper blocks.
        Bt("torso_center", "Center", 0,
            new[] { "torso.pitch.center", "head.pitch.center", "torso.yaw.center", "head.yaw.center" });
        Bt("reset_inputs", "Reset all", 1, Array.Empty<string>());

        H("WEAPONS");
        Bt("fire", "Fire weapon", 0, new[] { "arms.fire" });
        Bt("cycle_weapon", "Cycle weapon", 0, new[] { "arms.next" });
        Bt("cycle_group", "Cycle group", 154, new[] { "arms.group.next" });
        Bt("fire_group", "Fire group", 155, new[] { "arms.fire.group" });
        Bt("fire_group_1", "Fire group 1", 0, new[] { "arms.fire.group1" });
        Bt("fire_group_2", "Fire group 2", 0, new[] { "arms.fire.group2" });
        Bt("fire_group_3", "Fire group 3", 0, new[] { "arms.fire.group3" });
        Bt("fire_group_4", "Fire group 4", 0, new[] { "arms.fire.group4" });
        Bt("fire_group_5", "Fire group 5", 0, new[] { "arms.fire.group5" });
        Bt("group_fire", "Group/chain fire", 75, new[] { "arms.chain.toggle" });
        Bt("add_group_1", "Add to group 1", 151, Array.Empty<string>());
        Bt("add_group_2", "Add to group 2", 152, Array.Empty<string>());
        Bt("add_group_3", "Add to group 3", 153, Array.Empty<string>());
        Bt("add_group_4", "Add to group 4", 210, Array.Empty<string>());
        Bt("add_group_5", "Add to group 5", 211, Array.Empty<string>());
        Bt("fire_all", "Fire all weapons", 212, Array.Empty<string>());
        Bt("fire_cycle_group", "Fire and cycle group", 213, Array.Empty<string>());
        Bt("toggle_ams", "Toggle AMS", 214, Array.Empty<string>());
        Bt("jettison_ammo", "Jettison ammo", 20, Array.Empty<string>());

        H("JUMP JETS");
        Bt("jump_up", "Up", 0, new[] { "jets.on" });
        // Each directional jump also arms jets.on. Its first channel is the direction, so mapper
        // seeding finds it by direction, and a sink for jets.on matches jump_up.
        Bt("jump_forward", "Forward", 0, new[] { "jets.fore", "jets.on" });
        Bt("jump_back", "Back", 0, new[] { "jets.aft", "jets.on" });
        Bt("jump_left", "Left", 0, new[] { "jets.left", "jets.on" });
        Bt("jump_right", "Right", 0, new[] { "jets.right", "jets.on" });

        H("TARGETING");
        Bt("target_next", "Next target", 76, new[] { "lock.next" });
        Bt("target_prev", "Previous target", 77, new[] { "lock.prev" });
        Bt("target_reset", "Reset target", 78, new[] { "lock.clear" });
        Bt("targeting_reset", "Reset targeting", 39, Array.Empty<string>());
        Bt("target_reticle", "Under reticle", 82, new[] { "lock.reticle" });
        Bt("target_nearest", "Nearest enemy", 80, new[] { "lock.nearest" });
        Bt("target_friendly", "Friendly", 81, new[] { "lock.friend" });
        Bt("target_last_shot", "Last shot", 83, new[] { "lock.lastshot" });
        Bt("inspect", "Inspect", 18, new[] { "lock.inspect" });
        Bt("select_head", "Select head", 102, Array.Empty<string>());
        Bt("select_rt", "Select right torso", 103, Array.Empty<string>());
        Bt("select_ct", "Select center torso", 104, Array.Empty<string>());
        Bt("select_lt", "Select left torso", 105, Array.Empty<string>());
        Bt("select_ra", "Select right arm", 106, Array.Empty<string>());
        Bt("select_la", "Select left arm", 107, Array.Empty<string>());
        Bt("select_rl", "Select right leg", 108, Array.Empty<string>());
        Bt("select_ll", "Select left leg", 109, Array.Empty<string>());

        H("NAVIGATION");
        Bt("nav_next", "Next nav point", 40, new[] { "nav.next" });
        Bt("nav_prev", "Previous nav point", 41, new[] { "nav.prev" });
        Bt("nav_reset", "Reset nav point", 42, new[] { "nav.clear" });
        Bt("objective_next", "Next objective", 84, Array.Empty<string>());
        Bt("objectives", "Objectives", 65, Array.Empty<string>());
        Bt("autopilot", "Autopilot", 74, new[] { "mech.autopilot" });
        Bt("punch_in_heading", "Punch in heading", 85, Array.Empty<string>());

        H("LOOK");
        // The look actions drive both head and camera channels. Mapper blocks bind them only
        // through the head channel listed first.
        Ax("look_pan", "Pan", new[] { "head.yaw", "cam.yaw" });
        Bt("look_left", "Look left", 0, new[] { "head.yaw.dec", "cam.yaw.dec" });
        Bt("look_right", "Look right", 0, new[] { "head.yaw.inc", "cam.yaw.inc" });
        Ax("look_tilt", "Tilt", new[] { "head.pitch", "cam.height" });
        Bt("look_up", "Look up", 0, new[] { "head.pitch.inc", "cam.height.inc" });
        Bt("look_down", "Look down", 0, new[] { "head.pitch.dec", "cam.height.dec" });

        Bt("glance_left", "Glance left", 0, new[] { "head.glance.left", "cam.yaw.dec" });
        Bt("glance_right", "Glance right", 0, new[] { "head.glance.right", "cam.yaw.inc" });
        Bt("glance_up", "Glance up", 0, new[] { "head.glance.up", "cam.height.dec" });
        Bt("glance_down", "Glance down", 0, new[] { "head.glance.down", "cam.height.inc" });

        // The first channel is what ActionForChannel matches; the second is taken as written.
        Ax("zoom", "Zoom", new[] { "cam.zoom", "-cam.range" });
        Bt("zoom_in", "Zoom in", 21, new[] { "cam.zoom.inc", "cam.range.dec" });
        Bt("zoom_out", "Zoom out", 22, new[] { "cam.zoom.dec", "cam.range.inc" });
        Bt("zoom_reset", "Reset zoom", 23, new[] { "cam.zoom.center" });

        H("VIEWS");
        Bt("view_cockpit", "Cockpit view", 9, Array.Empty<string>());
        Bt("view_free", "Free eye view", 10, Array.Empty<string>());
        Bt("view_track", "Track view", 11, Array.Empty<string>());
        Bt("track_next", "Track next", 12, Array.Empty<string>());
        Bt("track_prev", "Track previous", 13, Array.Empty<string>());
        Bt("view_ordnance", "Ordnance view", 14, Array.Empty<string>());
        Bt("request_ordnance", "Request ordnance", 16, Array.Empty<string>());
        Bt("view_rear", "Rear view", 4, Array.Empty<string>());
        Bt("view_down", "Down view", 5, Array.Empty<string>());

        Bt("gamepiece_next", "Next gamepiece", 43, new[] { "piece.next" });
        Bt("gamepiece_prev", "Previous gamepiece", 44, new[] { "piece.prev" });
        Bt("gamepiece_reset", "Reset gamepiece", 45, new[] { "piece.clear" });
        Bt("gamething_next", "Next gamething", 36, new[] { "thing.next" });
        Bt("gamething_prev", "Previous gamething", 37, new[] { "thing.prev" });
        Bt("gamething_reset", "Reset gamething", 38, new[] { "thing.clear" });

        Ax("camera_tilt", "Camera tilt", new[] { "cam.pitch" });
        Bt("camera_tilt_up", "Camera tilt up", 0, new[] { "cam.pitch.inc" });
        Bt("camera_tilt_down", "Camera tilt down", 0, new[] { "cam.pitch.dec" });
        Bt("camera_tilt_reset", "Camera tilt reset", 0, new[] { "cam.pitch.center" });
        Bt("camera_pan_reset", "Camera pan reset", 0, new[] { "cam.yaw.center" });
        Ax("camera_slide", "Camera slide", new[] { "cam.slide" });
        Bt("camera_slide_in", "Camera slide in", 0, new[] { "cam.slide.inc" });
        Bt("camera_slide_out", "Camera slide out", 0, new[] { "cam.slide.dec" });

        H("COCKPIT DISPLAYS");
        Bt("mfd_cycle", "Cycle MFD", 2, Array.Empty<string>());
        Bt("htal", "Damage HTAL", 3, Array.Empty<string>());
        Bt("weapon_display", "Weapon display", 6, Array.Empty<string>());
        Bt("damage_display", "Damage display", 7, Array.Empty<string>());
        Bt("target_display", "Target display", 8, Array.Empty<string>());
        // Panels 0 through 5 give ids mfd_cycle_a to mfd_cycle_f, labels A to F, and game keys 200
        // to 205.
        for (int panel = 0; panel < 6; panel++)
            Bt($"mfd_cycle_{(char)('a' + panel)}", $"Cycle MFD {(char)('A' + panel)}",
                200 + panel, Array.Empty<string>());
        Bt("mfds_reset", "Reset MFDs", 206, Array.Empty<string>());
        Bt("save_hud", "Save HUD", 207, Array.Empty<string>());
        Bt("toggle_compass", "Compass", 208, Array.Empty<string>());
        Bt("toggle_weapons", "Weapon list", 209, Array.Empty<string>());
        Bt("hud", "HUD", 19, Array.Empty<string>());
        Bt("infrared", "Infrared", 166, Array.Empty<string>());
        Bt("enhanced_vision", "Enhanced vision", 167, Array.Empty<string>());

        Bt("radar_mode", "Radar mode", 46, Array.Empty<string>());
        Bt("radar_zoom_in", "Radar zoom in", 47, Array.Empty<string>());
        Bt("radar_zoom_out", "Radar zoom out", 48, Array.Empty<string>());
        Bt("radar_zoom_reset", "Radar zoom reset", 49, Array.Empty<string>());
        Bt("radar_map", "Radar map", 50, Array.Empty<string>());

        H("MECH SYSTEMS");
        Bt("startup", "Startup", 61, Array.Empty<string>());
        Bt("shutdown", "Shutdown", 62, Array.Empty<string>());
        Bt("override", "Override shutdown", 64, Array.Empty<string>());
        Bt("masc", "MASC", 86, Array.Empty<string>());
        Bt("eject", "Eject", 59, Array.Empty<string>());
        Bt("auto_eject", "Auto eject", 60, Array.Empty<string>());
        Bt("self_destruct", "Self destruct", 87, new[] { "mech.selfdestruct" });

        H("STARMATES");
        Bt("starmate_menu", "Starmate menu", 66, Array.Empty<string>());
        // Starmates are numbered from 1: ids starmate_1 to starmate_7 with game keys 67 to 73.
        for (int mate = 0; mate < 7; mate++)
            Bt($"starmate_{mate + 1}", $"Starmate {mate + 1}", 67 + mate, Array.Empty<string>());
        Bt("all_pt_menu", "All point menu", 53, Array.Empty<string>());
        Bt("pt_2_menu", "Point 2 menu", 54, Array.Empty<string>());
        Bt("pt_3_menu", "Point 3 menu", 55, Array.Empty<string>());
        Bt("starmate_set_all", "Roll call all", 215, Array.Empty<string>());
        Bt("starmate_set_pt2", "Roll call point 2", 216, Array.Empty<string>());
        Bt("starmate_set_pt3", "Roll call point 3", 217, Array.Empty<string>());

        H("GAME");
        Bt("main_menu", "Main menu", 51, Array.Empty<string>());
        Bt("user_menu", "User menu", 52, Array.Empty<string>());
        Bt("help_menu", "Help", 58, Array.Empty<string>());
        Bt("pause", "Pause", 88, Array.Empty<string>());
        Bt("exit_sim", "Exit mission", 89, Array.Empty<string>());
        Bt("about", "About", 90, Array.Empty<string>());
        Bt("midi_current", "Play current MIDI", 162, Array.Empty<string>());
        Bt("midi_next", "Play next MIDI", 163, Array.Empty<string>());

        H("VOICE");
        Vt(VoiceTalk, "Talk", Key.CapsLock);
        Vt(VoiceBroadcast, "Broadcast to enemy", Key.Y);

        H("DEBUG");
        Bt("jump_debugger", "Jump debugger", 15, Array.Empty<string>());
        Bt("dump_gif", "Screenshot", 91, Array.Empty<string>());
        for (int line = 0; line < 10; line++)
            Bt($"crit_{(line + 1) % 10}", $"Critical hits {(line + 1) % 10}",
                92 + line, Array.Empty<string>());
        // Ids ai_objectives_0 to ai_objectives_9 with game keys 110 to 119.
        for (int tag = 0; tag < 10; tag++)
            Bt($"ai_objectives_{tag}", $"AI {tag} objectives",
                110 + tag, Array.Empty<string>());
        Bt("objectives_off", "Objectives off", 120, Array.Empty<string>());
        Bt("mono_objective_next", "Next mono objective", 121, Array.Empty<string>());
        Bt("mono_objective_prev", "Previous mono objective", 122, Array.Empty<string>());
        Bt("mono_objective_fail", "Fail mono objective", 123, Array.Empty<string>());
        Bt("mono_objective_succeed", "Succeed mono objective", 124, Array.Empty<string>());
        Bt("gp_text_maps", "Gamepiece text maps", 125, Array.Empty<string>());
        Bt("gt_text_maps", "Gamething text maps", 126, Array.Empty<string>());
        Bt("gs_text_maps", "Gameshape text maps", 127, Array.Empty<string>());
        Bt("terrain_text_maps", "Terrain text maps", 128, Array.Empty<string>());
        Bt("turbo_control", "Turbo control", 129, Array.Empty<string>());
        Bt("mem_info", "Memory info", 130, Array.Empty<string>());
        Bt("cache_info", "Cache info", 131, Array.Empty<string>());
        Bt("collision_wireframe", "Collision wireframe", 132, Array.Empty<string>());
        Bt("framerate_main", "Frame rate (main)", 133, Array.Empty<string>());
        Bt("radar_damage", "Radar damage", 134, Array.Empty<string>());
        Bt("scene_info_main", "Scene info (main)", 135, Array.Empty<string>());
        Bt("eye_position_main", "Eye position (main)", 136, Array.Empty<string>());
        Bt("vulnerability", "Vulnerability", 137, Array.Empty<string>());
        Bt("ammo_limit", "Ammo limit", 138, Array.Empty<string>());
        Bt("splash_damage", "Splash damage", 139, Array.Empty<string>());
        Bt("collision_damage", "Collision damage", 140, Array.Empty<string>());
        Bt("heat_tracking", "Heat tracking", 141, Array.Empty<string>());
        Bt("lod_quality", "LOD quality", 142, Array.Empty<string>());
        Bt("dump_cache_once", "Dump cache once", 143, Array.Empty<string>());
        Bt("dump_cache_repeat", "Dump cache repeat", 144, Array.Empty<string>());
        Bt("framerate", "Frame rate", 145, Array.Empty<string>());
        Bt("crack_mode", "Crack mode", 146, Array.Empty<string>());
        Bt("eye_position", "Eye position", 147, Array.Empty<string>());
        Bt("scene_info", "Scene info", 148, Array.Empty<string>());
        Bt("wireframe", "Wireframe", 149, Array.Empty<string>());
        Bt("palette", "Palette", 150, Array.Empty<string>());
        Bt("create_navpoint", "Create nav point", 159, Array.Empty<string>());
        Bt("delete_navpoint", "Delete nav point", 160, Array.Empty<string>());
        Bt("save_frames", "Save frames", 161, Array.Empty<string>());
        Bt("hack_jets", "Hack jets", 164, Array.Empty<string>());
        Bt("kill_target", "Kill target", 165, Array.Empty<string>());

        // Hidden menu navigation actions.
        Hd("menu_item", Kind.Axis, new[] { "menu.item" });
        Hd("menu_value", Kind.Axis, new[] { "menu.value" });
        Hd("menu_enter", Kind.Button, new[] { "menu.enter" });
        Hd("menu_abort", Kind.Button, new[] { "menu.abort" });

        return list.ToArray();
    }

    /// <summary>
    /// Default set: the install's INPUT.MAP, then its MOUSE.STD and
    /// KEYBOARD.STD, then GAMEKEY.MAP, then each action's own default key.
    /// </summary>
    public static Dictionary<string, ActionBindings> Defaults()
    {
        // Every action gets an empty entry first, so Seed's duplicate scan and the caller always
        // see a complete set.
        Dictionary<string, ActionBindings> parsed = new Dictionary<string, ActionBindings>();
        foreach (Action action in Actions)
            Get(parsed, action);

        // Order matters: Seed fills only free slots and drops a chord that is already bound
        // anywhere in the same visible or hidden group, so an earlier file takes precedence over
        // later ones. This path reads INPUT.MAP only, not INPUTW.MAP, and skips the VirtualStore
        // lookup that Import uses.
        string map = GameFiles.Locate("INPUT.MAP");
        if (GameFs.FileExists(map))
            SeedInputMap(parsed, map);
        foreach (string device in new[] { "MOUSE.STD", "KEYBOARD.STD" })
        {
            string path = GameFiles.InstallGiddi(device);
            if (GameFs.FileExists(path))
                SeedInputMap(parsed, path);
        }

        string gameKeys = GameFiles.Locate("GAMEKEY.MAP");
        if (GameFs.FileExists(gameKeys))
            SeedGameKeys(parsed, gameKeys);

        // Last, so the voice keys land only where no install file has already taken that key or
        // both slots.
        SeedDefaultKeys(parsed);
        return parsed;
    }

    /// <summary>
    /// The install's own bindings: INPUTW.MAP, else INPUT.MAP, then the GIDDI
    /// device files (GIDDIWIN when present), then GAMEKEY.MAP and the default
    /// keys, each file through its virtual-store copy when there is one.
    /// Joystick devices and paths are taken only when p_joysticks is set.
    /// p_count is the number of bound slots.
    /// </summary>
    public static Dictionary<string, ActionBindings> Import(bool p_joysticks, out int p_count)
    {
        Dictionary<string, ActionBindings> parsed = new Dictionary<string, ActionBindings>();
        foreach (Action action in Actions)
            Get(parsed, action);

        // Cleared only for the length of this import; Seed reads it to skip joystick paths even
        // when they appear in the mapper file.
        seedJoysticks = p_joysticks;
        try
        {
            string map = ImportMapFile();
            if (map is not null)
                SeedInputMap(parsed, map);
            List<string> devices = new List<string> { "MOUSE.STD", "KEYBOARD.STD" };
            // The stick device files are read only for a joystick import. Other <Joystick> lines,
            // in the mapper for instance, are filtered by Seed through seedJoysticks.
            if (p_joysticks)
                devices.AddRange(new[] { "JOYSTICK.STD", "FLTSTCK.STD" });
            foreach (string device in devices)
            {
                string path = ImportFile(System.IO.Path.Combine(ImportGiddiFolder(), device));
                if (path is not null)
                    SeedInputMap(parsed, path);
            }

            string gameKeys = ImportFile(GameFiles.Locate("GAMEKEY.MAP"));
            if (gameKeys is not null)
                SeedGameKeys(parsed, gameKeys);
            SeedDefaultKeys(parsed);
        }
        finally
        {
            // Restored in finally so that an exception during seeding cannot leave later Defaults
            // calls dropping joystick paths.
            seedJoysticks = true;
        }

        // Counts filled slots across every entry, so an action with both slots bound counts twice.
        // For example, 40 actions with one slot and 3 with two give 46.
        p_count = 0;
        foreach (ActionBindings entry in parsed.Values)
        {
            foreach (Binding slot in entry.slots)
            {
                if (!slot.IsEmpty)
                    p_count++;
            }
        }

        return parsed;
    }

    /// <summary>
    /// Whether the install has joystick device files, or a mapper file that
    /// mentions a joystick.
    /// </summary>
    public static bool InstallHasJoystickBindings()
    {
        // A stick device file found in GIDDIWIN or GIDDI, or its VirtualStore copy, is enough.
        foreach (string device in new[] { "JOYSTICK.STD", "FLTSTCK.STD" })
        {
            if (ImportFile(System.IO.Path.Combine(ImportGiddiFolder(), device)) is not null)
                return true;
        }

        string mapper = ImportMapFile();
        if (mapper is null)
            return false;
        try
        {
            // Plain text search, case-insensitive, of the whole file including comment text, so
            // any mention of a joystick counts.
            return GameFs.ReadAllText(mapper).IndexOf("joystick", StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            // An unreadable mapper counts as having no joystick bindings.
            return false;
        }
    }

    /// <summary>The mapper file: INPUTW.MAP, else INPUT.MAP.</summary>
    private static string ImportMapFile()
    {
        // INPUTW.MAP wins whenever it, or its VirtualStore copy, exists; INPUT.MAP is read only
        // otherwise.
        return ImportFile(GameFiles.Locate("INPUTW.MAP")) ?? ImportFile(GameFiles.Locate("INPUT.MAP"));
    }

    /// <summary>GIDDIWIN when it exists, else GIDDI.</summary>
    private static string ImportGiddiFolder()
    {
        string giddiWin = GameFiles.Locate("GIDDIWIN");
        // Existence is checked through GameFs, and GIDDI is returned even when it does not exist,
        // so callers then find no files in it.
        return GameFs.DirectoryExists(giddiWin) ? giddiWin : GameFiles.Locate("GIDDI");
    }

    /// <summary>The file's virtual-store copy when there is one, else the file itself, else null.</summary>
    private static string ImportFile(string p_path)
    {
        // Windows file virtualization redirects writes under protected folders to
        // %LOCALAPPDATA%\VirtualStore with the drive root removed. For example,
        // C:\Games\Sim\INPUT.MAP is looked up as %LOCALAPPDATA%\VirtualStore\Games\Sim\INPUT.MAP,
        // and that copy wins when present.
        try
        {
            string full = System.IO.Path.GetFullPath(p_path);
            string root = System.IO.Path.GetPathRoot(full);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(root) && !string.IsNullOrEmpty(appData))
            {
                string shadow = System.IO.Path.Combine(appData, "VirtualStore", full.Substring(root.Length));
                // The copy is checked on the real filesystem; the plain path below is checked
                // through GameFs.
                if (System.IO.File.Exists(shadow))
                    return shadow;
            }
        }
        catch (Exception exc) when (exc is ArgumentException or NotSupportedException or PathTooLongException)
        {
        }

        return GameFs.FileExists(p_path) ? p_path : null;
    }

    private static void Seed(Dictionary<string, ActionBindings> p_set, Action p_action,
        string p_path, int p_mods, bool? p_invert)
    {
        // Mapping helpers return null for names they do not know, so unrecognized map lines end
        // here and bind nothing.
        if (p_action is null || p_path is null)
            return;

        // A no-sticks import skips the joystick buttons and axes; the
        // keyboard lines still seed.
        if (!seedJoysticks && p_path.StartsWith("<Joystick>", StringComparison.Ordinal))
            return;

        ActionBindings entry = Get(p_set, p_action);
        // A chord is refused if any action in the same visible or hidden group already has that
        // exact path and mods, including p_action itself. The first seeder wins, and the same key
        // with different modifiers still counts as a different chord.
        foreach (Action other in Actions)
        {
            if (other.Hidden != p_action.Hidden)
                continue;

            // Get in this loop also adds entries for any actions missing from the set.
            foreach (Binding slot in Get(p_set, other).slots)
            {
                if (slot.path == p_path && slot.mods == p_mods)
                    return;
            }
        }

        // Fills the first empty slot. When both are taken the binding is silently dropped.
        foreach (Binding slot in entry.slots)
        {
            if (!slot.IsEmpty)
                continue;

            slot.path = p_path;
            slot.mods = p_mods;
            // Invert is recorded only when the binding lands in slot 0, so a second axis binding
            // cannot flip the first one's polarity.
            if (p_invert.HasValue && ReferenceEquals(entry.slots[0], slot))
                entry.invert = p_invert.Value;
            return;
        }
    }

    private static void SeedDefaultKeys(Dictionary<string, ActionBindings> p_set)
    {
        foreach (Action action in Actions)
        {
            // DefaultKey is set only by Vt, so this seeds just the voice actions.
            if (action.DefaultKey != Key.None)
                Seed(p_set, action, KeyPath(action.DefaultKey), 0, null);
        }
    }

    /// <summary>
    /// True while one of the action's device bindings is held with exactly its
    /// modifier chord down. Unbound or absent-device reads false.
    /// </summary>
    public static bool IsHeld(string p_id)
    {
        // An id that is not in the current set reads false; lookups go through Current, so the
        // first call may load or build the set.
        if (!Current.TryGetValue(p_id, out ActionBindings entry))
            return false;

        // Read once and shared by all slots in this call.
        int mods = ModsHeld();
        foreach (Binding slot in entry.slots)
        {
            if (slot is null || slot.IsEmpty)
                continue;
            // Null for empty, mouse-axis and wheel paths, and for devices that are not connected,
            // so none of those can count as held.
            InputControl control = Resolve(slot.path);
            if (control is null || !control.device.added || !control.IsPressed())
                continue;

            // Strip the control's own modifier bit from the held set before testing. Without this,
            // a binding to Left Shift with mods 0 would fail while shift is down, and it is always
            // down while that key is held. The test passes when every bit the slot asks for is
            // held, unless another slot on the same control asks for more of the held bits, so
            // with Ctrl held a bare key yields to its Ctrl chord, as ControlPoller's siblings do.
            int required = mods & ~ModOfControl(control); // a held key cannot ask its own chord
            // Examples: a bare A (mods 0) with Shift held gives required 2, and 0 & ~2 is 0, so it
            // passes unless some action binds Shift+A. A Ctrl+A slot (mods 1) with only Shift held
            // fails, since 1 & ~2 is 1.
            if ((slot.mods & ~required) == 0 && !Yields(slot, required))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Scans every slot of every action, hidden ones included, for the same path. The slot itself
    /// never yields, because YieldsTo requires different mods.
    /// </summary>
    private static bool Yields(Binding p_slot, int p_held)
    {
        foreach (ActionBindings other in Current.Values)
        {
            foreach (Binding slot in other.slots)
            {
                if (slot != null && slot.path == p_slot.path && YieldsTo(p_slot.mods, slot.mods, p_held))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when a bind asking for p_mods gives way to a sibling asking for p_other: the sibling
    /// adds a modifier to the chord, and every bit it asks for is among the held ones.
    /// </summary>
    public static bool YieldsTo(int p_mods, int p_other, int p_held)
    {
        // Three tests: every bit in p_other is held; p_other contains every bit of p_mods; and the
        // two differ. For example, mods 1 against other 3 with 3 held gives true, but with only 1
        // held gives false, and other 2 against mods 1 gives false because Shift does not extend
        // the Ctrl chord.
        return (p_other & ~p_held) == 0 && (p_other & p_mods) == p_mods && p_other != p_mods;
    }

    private static Action ActionForChannel(string p_channel)
    {
        foreach (Action action in Actions)
        {
            // Only the first channel is compared, case-insensitively. The first match in listing
            // order wins, so a later action with the same first channel would never be found.
            if (action.Channels.Length > 0 && string.Equals(action.Channels[0], p_channel, StringComparison.OrdinalIgnoreCase))
                return action;
        }

        return null;
    }

    private static Action ActionForGameKey(int p_gameKey)
    {
        // Many actions have game key 0, so looking up 0 would return the first of them;
        // SeedGameKeys passes only positive keys.
        foreach (Action action in Actions)
        {
            if (action.GameKey == p_gameKey)
                return action;
        }

        return null;
    }

    /// <summary>
    /// The GDF mapper file: blocks named by a sink, each holding +/- lines of
    /// sense, device and input name. Text after # is a comment.
    /// </summary>
    private static void SeedInputMap(Dictionary<string, ActionBindings> p_set, string p_file)
    {
        string[] lines;
        try
        {
            // An unreadable file binds nothing and raises no error.
            lines = GameFs.ReadAllLines(p_file);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return;
        }

        string sink = null;
        List<(char, string, string)> block = new List<(char, string, string)>();
        foreach (string line in lines)
        {
            string trimmed = line;
            // Text after '#' is removed before trimming, so a line that holds only a comment is
            // skipped.
            int hash = trimmed.IndexOf('#');
            if (hash >= 0)
                trimmed = trimmed[..hash];
            trimmed = trimmed.Trim();
            if (trimmed.Length == 0)
                continue;
            // A line ending in '{' opens a block named by the text before it. Lines seen before
            // any opening are collected, then discarded by this Clear.
            if (trimmed.EndsWith("{"))
            {
                sink = trimmed.TrimEnd('{').Trim();
                block.Clear();
            }
            else if (trimmed.StartsWith("}"))
            {
                // A '}' with no open block is ignored. A block that is never closed at the end of
                // the file is never seeded.
                if (sink is not null)
                    SeedBlock(p_set, sink, block);
                sink = null;
            }
            else
            {
                // Input sense, dash for the physically inverted axis.
                string[] parts = trimmed[1..].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // The sign is the first character and the device and name are the next two tokens;
                // extra tokens are ignored. For example, "+keyboard control" gives ('+',
                // "keyboard", "control"), and "+ keyboard a" parses the same way.
                if (parts.Length >= 2 && (trimmed[0] == '+' || trimmed[0] == '-'))
                    block.Add((trimmed[0], parts[0], parts[1]));
            }
        }
    }

    private static void SeedBlock(Dictionary<string, ActionBindings> p_set, string p_sink,
        List<(char sense, string device, string name)> p_lines)
    {
        // Sink names that GameKeys cannot map to a channel are skipped, so unknown blocks bind
        // nothing.
        string channel = GameKeys.ChannelOfMapName(p_sink);
        if (channel is null)
            return;

        Action action = ActionForChannel(channel);
        // No action owns the channel as its first entry, or the block was empty.
        if (action is null || p_lines.Count == 0)
            return;

        if (action.Kind == Kind.Axis)
        {
            // One binding per axis; polarity decides invert.
            (char sense, string device, string name) first = p_lines[0];
            // Only the first line of an axis block is read. An unmapped device or name gives a
            // null path, which Seed ignores.
            string axisPath = AxisPath(first.device, first.name, out bool downUp);
            // Down/Up axes read inverted on '+', every other axis on '-'. For example, "+mouse
            // Down/Up" binds MouseY with invert true, and "-joystick Left/Right" binds stick x
            // with invert true.
            bool invert = downUp ? first.sense == '+' : first.sense == '-';
            Seed(p_set, action, axisPath, 0, invert);
            return;
        }

        // Buttons and hats: modifier lines (keyboard ctrl/shift/alt) form the
        // chord, the last plain positive line is the trigger.
        int mods = 0;
        string path = null;
        foreach ((char sense, string device, string name) in p_lines)
        {
            if (sense != '+')
                continue; // the paired negated line of a directional pair
            // Keyboard control, shift and alt lines add modifier bits; any other positive line
            // replaces the trigger path, so the last one wins, even when it maps to null.
            int mod = ModifierOf(device, name);
            if (mod != 0)
                mods |= mod;
            else
                path = ButtonPath(device, name);
        }

        if (path is null && mods != 0)
            return; // a chord with no trigger key

        // A block with neither modifiers nor a mappable trigger reaches here with a null path,
        // which Seed ignores.
        Seed(p_set, action, path, mods, null);
    }

    private static int ModifierOf(string p_device, string p_name)
    {
        // Only keyboard lines can be modifiers, so a mouse or joystick button named like one
        // becomes a trigger instead.
        if (!string.Equals(p_device, "keyboard", StringComparison.OrdinalIgnoreCase))
            return 0;
        switch (p_name.ToLowerInvariant())
        {
            case "control": return ModCtrl;
            case "shift": return ModShift;
            case "alt": return ModAlt;
            default: return 0;
        }
    }

    private static string AxisPath(string p_device, string p_name, out bool p_downUp)
    {
        // Set from the name alone, whatever the device, so SeedBlock can choose the invert rule
        // even when no path is returned.
        p_downUp = string.Equals(p_name, "Down/Up", StringComparison.OrdinalIgnoreCase);
        bool leftRight = string.Equals(p_name, "Left/Right", StringComparison.OrdinalIgnoreCase);
        if (string.Equals(p_device, "mouse", StringComparison.OrdinalIgnoreCase))
            return p_downUp ? MouseY : (leftRight ? MouseX : null);
        // Any device name starting with "joystick" matches, such as a numbered one, and all of
        // them map to the same generic <Joystick> paths.
        if (p_device.StartsWith("joystick", StringComparison.OrdinalIgnoreCase))
        {
            if (p_downUp) return "<Joystick>/stick/y";
            if (leftRight) return "<Joystick>/stick/x";
            if (string.Equals(p_name, "Throttle", StringComparison.OrdinalIgnoreCase))
                return "<Joystick>/z";
            if (string.Equals(p_name, "Rudder", StringComparison.OrdinalIgnoreCase))
                return "<Joystick>/twist";
        }
        return null;
    }

    private static string ButtonPath(string p_device, string p_name)
    {
        if (string.Equals(p_device, "keyboard", StringComparison.OrdinalIgnoreCase))
        {
            // Key names are looked up through ControlPoller; a name it does not know gives None
            // and so no path.
            Key key = ControlPoller.KeyOfShortName(p_name);
            return key == Key.None ? null : KeyPath(key);
        }
        if (string.Equals(p_device, "mouse", StringComparison.OrdinalIgnoreCase))
        {
            switch (p_name.ToLowerInvariant())
            {
                case "leftbtn": return "<Mouse>/leftButton";
                case "middlebtn": return "<Mouse>/middleButton";
                case "rightbtn": return "<Mouse>/rightButton";
            }
        }
        if (p_device.StartsWith("joystick", StringComparison.OrdinalIgnoreCase))
        {
            // Button1 is the stick's trigger. For the other buttons the six-letter "Button" prefix
            // is stripped and the number kept, so Button3 becomes "<Joystick>/button3".
            if (string.Equals(p_name, "Button1", StringComparison.OrdinalIgnoreCase))
                return "<Joystick>/trigger";
            if (p_name.StartsWith("Button", StringComparison.OrdinalIgnoreCase))
                return "<Joystick>/button" + p_name.Substring(6);
            switch (p_name.ToLowerInvariant())
            {
                case "hatup": return "<Joystick>/hat/up";
                case "hatdown": return "<Joystick>/hat/down";
                case "hatleft": return "<Joystick>/hat/left";
                case "hatright": return "<Joystick>/hat/right";
            }
        }
        // Anything unrecognized gives null, which Seed ignores.
        return null;
    }

    /// <summary>Control path for a keyboard key, by the keyboard control's name.</summary>
    public static string KeyPath(Key p_key)
    {
        // Takes the control's own name from the current keyboard. With no keyboard it falls back
        // to the enum name, which need not match the control name.
        Keyboard keyboard = Keyboard.current;
        string name = keyboard is not null ? keyboard[p_key].name : p_key.ToString();
        return $"<Keyboard>/{name}";
    }

    /// <summary>GAMEKEY.MAP: lines of a game key name and a '+'-joined key chord.</summary>
    private static void SeedGameKeys(Dictionary<string, ActionBindings> p_set, string p_file)
    {
        string[] lines;
        try
        {
            // An unreadable file binds nothing and raises no error.
            lines = GameFs.ReadAllLines(p_file);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return;
        }

        foreach (string line in lines)
        {
            string trimmed = line;
            int hash = trimmed.IndexOf('#');
            if (hash >= 0)
                trimmed = trimmed[..hash];
            // The first token is the game key name and the second is the chord; further tokens are
            // ignored, and lines with fewer than two tokens are skipped.
            string[] parts = trimmed.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                continue;

            // Names that GameKeys does not know, or that map to 0 or less, are skipped.
            int gameKey = GameKeys.ActionOf(parts[0]);
            Action action = gameKey > 0 ? ActionForGameKey(gameKey) : null;
            if (action is null)
                continue;

            int mods = 0;
            Key key = Key.None;
            // Modifier tokens OR their bits together, and any other token sets the key, so the
            // last such token decides. For example, "CTRL+F1" gives mods 1 with F1, while
            // "CTRL+A+XYZ" ends with None and binds nothing.
            foreach (string token in parts[1].Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                switch (token.ToUpperInvariant())
                {
                    case "CTRL": mods |= ModCtrl; break;
                    case "SHIFT": mods |= ModShift; break;
                    case "ALT": mods |= ModAlt; break;
                    default: key = GameKeyKey(token); break;
                }
            }

            // A chord with only modifiers has no key and is skipped.
            if (key != Key.None)
                Seed(p_set, action, KeyPath(key), mods, null);
        }
    }

    /// <summary>A GAMEKEY.MAP key token as a key, or None.</summary>
    private static Key GameKeyKey(string p_token)
    {
        string upper = p_token.ToUpperInvariant();
        // Depends on F1 through F12 being consecutive in the Key enum: "F10" gives Key.F1 + 9. A
        // bare "F" fails the length test and falls through to the letter branch as Key.F, and
        // "F13" reaches the length test below and returns None.
        if (upper.Length >= 2 && upper[0] == 'F' && int.TryParse(upper.Substring(1), out int f)
            && f >= 1 && f <= 12)
            return Key.F1 + (f - 1);

        switch (upper)
        {
            case "TAB": return Key.Tab;
            case "INSERT": return Key.Insert;
            case "ESC": return Key.Escape;
            case "BSP": return Key.Backspace;
            case "ENTER": return Key.Enter;
            case "PAUSE": return Key.Pause;
            // "PLUS" and "=" both give the Equals key.
            case "PLUS": return Key.Equals;
        }

        // Named keys have been handled above, so only single characters remain; any longer token
        // is None.
        if (p_token.Length != 1)
            return Key.None;
        char ch = char.ToLowerInvariant(p_token[0]);
        // Letters and the digits 1 to 9 rely on consecutive Key values. In the enum Digit0 follows
        // Digit9, so 0 is handled separately below.
        if (ch >= 'a' && ch <= 'z')
            return Key.A + (ch - 'a');
        if (ch >= '1' && ch <= '9')
            return Key.Digit1 + (ch - '1');

        switch (ch)
        {
            case '0': return Key.Digit0;
            case '`': return Key.Backquote;
            case '-': return Key.Minus;
            case '=': return Key.Equals;
            case '[': return Key.LeftBracket;
            case ']': return Key.RightBracket;
            case ';': return Key.Semicolon;
            case '\'': return Key.Quote;
            case ',': return Key.Comma;
            case '.': return Key.Period;
            case '/': return Key.Slash;
            case '\\': return Key.Backslash;
        }

        return Key.None;
    }

    /// <summary>Modifier bits held right now (ctrl/shift/alt, either side).</summary>
    public static int ModsHeld()
    {
        Keyboard keyboard = Keyboard.current;
        // With no keyboard, no modifiers count as held, so only slots with mods 0 can pass IsHeld.
        if (keyboard is null)
            return 0;

        int mods = 0;
        // The Input System's ctrl, shift and alt controls cover both left and right keys.
        if (keyboard.ctrlKey.isPressed) mods |= ModCtrl;
        if (keyboard.shiftKey.isPressed) mods |= ModShift;
        if (keyboard.altKey.isPressed) mods |= ModAlt;
        return mods;
    }

    /// <summary>Modifier a control is itself: holding shift to produce shift does not require the chord.</summary>
    public static int ModOfControl(InputControl p_control)
    {
        // Only keyboard keys can be modifiers; mouse and joystick controls give 0.
        if (p_control is not KeyControl key)
            return 0;
        switch (key.keyCode)
        {
            case Key.LeftShift: case Key.RightShift: return ModShift;
            case Key.LeftCtrl: case Key.RightCtrl: return ModCtrl;
            case Key.LeftAlt: case Key.RightAlt: return ModAlt;
        }
        return 0;
    }

    /// <summary>
    /// Control a binding path addresses, or null for empty, the runtime-only
    /// mouse paths, and unknown paths.
    /// </summary>
    public static InputControl Resolve(string p_path)
    {
        // Mouse axes and wheel paths are excluded because they have no press state that IsHeld
        // could read.
        if (string.IsNullOrEmpty(p_path) || p_path == MouseX || p_path == MouseY || IsWheel(p_path))
            return null;
        try
        {
            // A malformed path throws rather than returning null, so any exception is treated as
            // an unknown path.
            return InputSystem.FindControl(p_path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Portable path for a control: the device layout plus the control's own path.</summary>
    public static string PathOf(InputControl p_control)
    {
        InputDevice device = p_control.device;
        // Removes the device's own path prefix, so the result names the device layout rather than
        // one device instance. For example, a trigger on a device at "/Joystick1" becomes
        // "<layout>/trigger".
        string leaf = p_control.path.Substring(device.path.Length).TrimStart('/');
        return $"<{device.layout}>/{leaf}";
    }

    /// <summary>Binding in words for the editor, e.g. "Ctrl+Num 1" or "Joy Left".</summary>
    public static string Describe(Binding p_binding)
    {
        // Null and empty bindings describe as "", so the editor shows a blank slot.
        if (p_binding is null || p_binding.IsEmpty)
            return "";

        string body;
        if (p_binding.path == MouseX) body = "Mouse X";
        else if (p_binding.path == MouseY) body = "Mouse Y";
        else if (p_binding.path == WheelUp) body = "Wheel Up";
        else if (p_binding.path == WheelDown) body = "Wheel Down";
        else
        {
            string human;
            try
            {
                // Short names give compact text such as "Num 1"; any failure falls back to the raw
                // path.
                human = InputControlPath.ToHumanReadableString(p_binding.path,
                    InputControlPath.HumanReadableStringOptions.UseShortNames);
            }
            catch (Exception)
            {
                human = p_binding.path;
            }

            if (p_binding.path.StartsWith("<Keyboard>", StringComparison.Ordinal))
            {
                InputControl control = Resolve(p_binding.path);
                // Keyboard text uses the resolved control's display name, which follows the active
                // keyboard layout; with no keyboard connected the readable form is used instead.
                body = control?.displayName ?? human;
            }
            else if (p_binding.path.StartsWith("<Mouse>", StringComparison.Ordinal))
            {
                body = "Mouse " + human;
            }
            else if (p_binding.path.StartsWith("<Gamepad>", StringComparison.Ordinal)
                     || p_binding.path.Contains("Gamepad"))
            {
                body = "Pad " + human;
            }
            else
            {
                body = "Joy " + human;
            }
        }

        string mods = "";
        // Prefixes always come in the order Ctrl, Shift, Alt, so mods 5 on the A key reads
        // "Ctrl+Alt+" followed by the key's display name.
        if ((p_binding.mods & ModCtrl) != 0) mods += "Ctrl+";
        if ((p_binding.mods & ModShift) != 0) mods += "Shift+";
        if ((p_binding.mods & ModAlt) != 0) mods += "Alt+";
        return mods + body;
    }
}
