using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

// ─── Live input layer ─────────────────────────────────────────────────────
// Loads the game's own bindings: `<action> ... {` blocks holding `+`/`-`
// event lines whose device letter is k (keyboard), m (mouse) or j
// (joystick). Each block becomes one record of keys and buttons that are
// resolved against New Input System state; a mouse or joystick axis line
// makes the action analog. Named keys are InputSystem.Key.
public sealed class I76DriveInput
{
    private static readonly string[] MouseButtons = { "LeftBtn", "RightBtn", "MiddleBtn" };

    private sealed class Record
    {
        public readonly List<Key> Keys = new List<Key>();                // `k+` keys - any one held
        public readonly List<Key> Not = new List<Key>();                 // `k-` AND-NOT
        public readonly List<int> Buttons = new List<int>();             // `m+LeftBtn` - button indices (0/1/2)
        public readonly List<(int device, string name)> Joy = new List<(int, string)>();          // `j+… name`
        public readonly List<(int device, string name)> JoyNot = new List<(int, string)>();       // `j-… name`
    }

    private sealed class Binding
    {
        public bool Mouse, Joystick;
        public string Axis;                                              // axis token
        public int Device = 1;                                           // joystick index
        public float Sign = 1f;                                          // `+` or `-` axis line
        public readonly List<Record> Records = new List<Record>();       // one per { … } block
    }

    private static Dictionary<string, Key[]> keysByToken;
    private float heldUp, heldDown, heldLeft, heldRight;                 // analog ramp seconds

    private readonly Dictionary<string, Binding> bindings = new Dictionary<string, Binding>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> heldSince = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> pressedSince = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    public bool Enabled = true;                                          // off: only menu_ actions stay live
    private readonly Dictionary<string, float> lastAxis = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    private readonly float[] mouseAxes = new float[2];                   // [0] vertical, [1] horizontal

    public I76DriveInput()
    {
        // The game's own map first, then input.map, then KEYBOARD.MAP from
        // the game root.
        string primary = MechWarriorGames.IsNitro ? NitroControlConfig.InputMap : I76ControlConfig.InputMap;
        // The first file that exists and can be read wins, even if it yields no bindings.
        if (!Load(primary) && !Load(I76Files.Root("input.map")))
        {
            Load(I76Files.Root("KEYBOARD.MAP"));
        }
    }

    private bool Load(string p_path)
    {
        string[] lines;
        try
        {
            if (!File.Exists(p_path))
            {
                return false;
            }
            lines = File.ReadAllLines(p_path);
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            Debug.LogWarning("I76DriveInput: " + p_path + " could not be read: " + e.Message);
            return false;
        }

        Binding action = null;
        Record record = null;
        foreach (string raw in lines)
        {
            // A '#' starts a comment anywhere on the line.
            int hash = raw.IndexOf('#');
            string line = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
            if (line.Length == 0)
            {
                continue;
            }
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

            if (action == null)
            {
                // A header needs a name and a trailing "{"; lines outside blocks are ignored, and
                // a repeated name adds its records to the existing binding.
                if (words.Length >= 2 && words[words.Length - 1] == "{")
                {
                    if (!bindings.TryGetValue(words[0], out action))
                    {
                        bindings[words[0]] = action = new Binding();
                    }
                    record = new Record();
                }
                continue;
            }
            if (line == "}")
            {
                // A record holding only negated entries can never pass, so it is dropped; axis
                // lines in the block have already been stored on the binding.
                if (record.Keys.Count + record.Buttons.Count + record.Joy.Count > 0)
                {
                    action.Records.Add(record);
                }
                action = null;
                continue;
            }
            // An event line needs a sign, a device word and a name.
            if (words.Length < 3)
            {
                continue;
            }

            // Only '+'/'-' open an event line.
            if (words[0] != "+" && words[0] != "-")
            {
                continue;
            }
            // Only the first letter picks the device; the whole word goes to I76Joystick.Index.
            char device = char.ToLowerInvariant(words[1][0]);
            bool positive = words[0] == "+";
            int buttonIndex = Array.FindIndex(MouseButtons, b => b.Equals(words[2], StringComparison.OrdinalIgnoreCase));
            bool isAnalogAxis = Array.Exists(I76Joystick.AxisTokens, t => t.Equals(words[2], StringComparison.OrdinalIgnoreCase))
                || words[2].Equals("HeadRoll", StringComparison.OrdinalIgnoreCase);

            // Mouse buttons count on `+` lines only.
            if (device == 'm' && buttonIndex >= 0)
            {
                // A `-` mouse-button line is ignored.
                if (positive)
                {
                    record.Buttons.Add(buttonIndex);
                }
            }
            else if (device == 'm' || (device == 'j' && isAnalogAxis))
            {
                // One axis per action; its + or - line gives the direction.
                action.Mouse = device == 'm';
                // A later axis line overwrites an earlier one, even from another block.
                action.Joystick = device == 'j';
                action.Device = device == 'j' ? I76Joystick.Index(words[1]) : 1;
                action.Axis = words[2];
                action.Sign = positive ? 1f : -1f;
            }
            else if (device == 'j')
            {
                (positive ? record.Joy : record.JoyNot).Add((I76Joystick.Index(words[1]), words[2]));
            }
            else if (device == 'k')
            {
                (positive ? record.Keys : record.Not).AddRange(KeysOf(words[2]));
            }
        }
        return true;
    }

    // Config token → keys, by reversing I76KeyNames; Shift and Control
    // stand for both sides.
    private static Key[] KeysOf(string p_token)
    {
        // Built once and shared by all instances. Shift and Control go in first, so the
        // ContainsKey test keeps the probe from overwriting them.
        if (keysByToken == null)
        {
            keysByToken = new Dictionary<string, Key[]>(StringComparer.OrdinalIgnoreCase)
            {
                { "Shift", new[] { Key.LeftShift, Key.RightShift } },
                { "Control", new[] { Key.LeftCtrl, Key.RightCtrl } },
            };
            var probe = new Dictionary<string, List<Key>>(StringComparer.OrdinalIgnoreCase);
            foreach (Key key in (Key[])Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None)
                {
                    continue;
                }
                string name = I76KeyNames.Token(I76KeyNames.Scan(key));
                if (name == null || keysByToken.ContainsKey(name))
                {
                    continue;
                }
                List<Key> list;
                if (!probe.TryGetValue(name, out list))
                {
                    probe[name] = list = new List<Key>();
                }
                // Enum.GetValues returns aliased enum members once per name, so the same key can
                // come up more than once.
                if (!list.Contains(key))
                {
                    list.Add(key);
                }
            }
            foreach (KeyValuePair<string, List<Key>> entry in probe)
            {
                keysByToken[entry.Key] = entry.Value.ToArray();
            }
        }
        Key[] keys;
        // An unknown token binds no key.
        return keysByToken.TryGetValue(p_token, out keys) ? keys : Array.Empty<Key>();
    }

    // Actions latched by Poll until a sim step has read them.
    private static readonly string[] SimActions =
    {
        "throttle_up", "throttle_down", "steer_left", "steer_right", "e_brake",
        "shift_up", "shift_down", "reverse_direction", "start_engine",
        "weapon_fire", "weapon_cycle", "weapon_link",
        "hardpoint1_fire", "hardpoint2_fire", "hardpoint3_fire", "hardpoint4_fire", "hardpoint5_fire",
        "special1", "special2", "special3",
        "honk_horn", "toggle_lights",
        "track_distance_plus", "track_distance_minus", "track_distance_reset",
        "track_pitch_plus", "track_pitch_minus", "track_yaw_plus", "track_yaw_minus",
        "overview_zoom_plus", "overview_zoom_minus",
    };

    // Render frames accumulate held state until a sim step consumes it.
    public void Poll()
    {
        foreach (string action in SimActions)
        {
            // Both the held state and the press are latched until EndSimFrame clears them.
            if (Live(action, false))
            {
                heldSince.Add(action);
            }
            if (Live(action, true))
            {
                pressedSince.Add(action);
            }
        }
    }

    // Called once a sim step has read the latches.
    public void EndSimFrame()
    {
        heldSince.Clear();
        pressedSince.Clear();
    }

    // menu_ actions stay live while driving input is disabled.
    private static bool AlwaysLive(string p_action)
    {
        return p_action.StartsWith("menu_", StringComparison.OrdinalIgnoreCase);
    }

    private bool Live(string p_action, bool p_pressedThisFrame)
    {
        // The console blocks every action, menu_ ones included.
        if (DevConsole.Blocking
            || (!Enabled && !AlwaysLive(p_action)))
        {
            return false;
        }
        Binding binding;
        if (!bindings.TryGetValue(p_action, out binding))
        {
            return false;
        }
        foreach (Record record in binding.Records)
        {
            if (Satisfied(record, p_pressedThisFrame))
            {
                return true;
            }
        }
        return false;
    }

    // Negated entries veto positives; the first passing record wins.
    private static bool Satisfied(Record p_record, bool p_pressedThisFrame)
    {
        Keyboard kb = Keyboard.current;
        if (kb != null)
        {
            // Negated keys are checked before any positive entry, so one held vetoes the record;
            // negated joystick entries are checked as held, not as presses.
            foreach (Key key in p_record.Not)
            {
                if (kb[key].isPressed)
                {
                    return false;
                }
            }
        }
        foreach (var entry in p_record.JoyNot)
        {
            if (I76Joystick.Button(I76Joystick.Device(entry.device), entry.name, false))
            {
                return false;
            }
        }
        if (kb != null)
        {
            foreach (Key key in p_record.Keys)
            {
                if (p_pressedThisFrame ? kb[key].wasPressedThisFrame : kb[key].isPressed)
                {
                    return true;
                }
            }
        }
        Mouse mouse = Mouse.current;
        if (mouse != null)
        {
            foreach (int button in p_record.Buttons)
            {
                // Index 2, and any other value, reads the middle button.
                ButtonControl c = button == 0 ? mouse.leftButton
                    : button == 1 ? mouse.rightButton : mouse.middleButton;
                if (p_pressedThisFrame ? c.wasPressedThisFrame : c.isPressed)
                {
                    return true;
                }
            }
        }
        foreach (var entry in p_record.Joy)
        {
            if (I76Joystick.Button(I76Joystick.Device(entry.device), entry.name, p_pressedThisFrame))
            {
                return true;
            }
        }
        return false;
    }

    private bool Held(string p_action, bool p_pressed = false)
    {
        if (p_pressed)
        {
            // Presses come only from the latches, so they need Poll to have run since the last
            // EndSimFrame.
            return pressedSince.Contains(p_action);
        }
        // Live-or-latched: a press shorter than the step survives to be read
        // at the next step instead of vanishing between render frames.
        return heldSince.Contains(p_action) || Live(p_action, false);
    }

    public bool PressedNow(string p_action)
    {
        return Live(p_action, true);
    }
    public bool HeldNow(string p_action)
    {
        return Live(p_action, false);
    }
    public bool HeldInFrame(string p_action)
    {
        return Held(p_action);
    }
    public bool PressedInFrame(string p_action)
    {
        return Held(p_action, true);
    }

    private static readonly string[] HardpointKeys =
    {
        "hardpoint1_fire", "hardpoint2_fire", "hardpoint3_fire", "hardpoint4_fire", "hardpoint5_fire",
    };

    // Drain the step's weapon latches into the vehicle: specials, cycle and
    // link act on a press; weapon_fire and the hardpoints while held.
    public void ApplyWeapons(I76Combat p_car)
    {
        for (int i = 0; i < 3; ++i)
        {
            // Reads "special1" to "special3" and passes the indices 0 to 2.
            if (Held("special" + (i + 1), true))
            {
                p_car.UseSpecial(i);
            }
        }
        if (Held("weapon_fire"))
        {
            p_car.FireSelected();
        }
        if (Held("weapon_cycle", true))
        {
            p_car.Cycle();
        }
        if (Held("weapon_link", true))
        {
            p_car.ToggleLink();
        }
        for (int i = 0; i < HardpointKeys.Length; ++i)
        {
            if (Held(HardpointKeys[i]))
            {
                p_car.Fire(i);                                           // specific mounted weapon
            }
        }
    }

    // Analog value (-1..1) of an action bound to a mouse or joystick axis;
    // while input is disabled it holds the last value read.
    private float MouseAxis(string p_action)
    {
        Binding binding;
        if (!bindings.TryGetValue(p_action, out binding) || (!binding.Mouse && !binding.Joystick))
        {
            return 0f;
        }
        // While disabled, the last value read is returned, or 0 if the action has never been read.
        if (!Enabled && !AlwaysLive(p_action))
        {
            float latched;
            return lastAxis.TryGetValue(p_action, out latched) ? latched : 0f;
        }
        if (binding.Joystick)
        {
            float stick = I76Joystick.Axis(I76Joystick.Device(binding.Device), binding.Axis);
            float stickValue = Mathf.Clamp(stick * binding.Sign, -1f, 1f);
            lastAxis[p_action] = stickValue;
            return stickValue;
        }
        if (Mouse.current == null)
        {
            return 0f;
        }
        Vector2 position = Mouse.current.position.ReadValue();
        // With the pointer outside the window, the previous axis values are kept.
        if (position.x >= 0f && position.x < Screen.width
            && position.y >= 0f && position.y < Screen.height)
        {
            // Screen y runs bottom-up, so the bottom edge gives +1 and the top -1; at a height of
            // 600, y = 450 gives 150 * 2 / 600 - 1 = -0.5.
            mouseAxes[0] = (Screen.height - position.y) * 2f / Mathf.Max(1, Screen.height) - 1f;   // vertical (= Up/Down)
            mouseAxes[1] = position.x * 2f / Mathf.Max(1, Screen.width) - 1f;                      // horizontal (= Left/Right)
        }
        // An axis token starting with "Left" reads the horizontal axis; any other token, including
        // none, reads the vertical one.
        int index = binding.Axis != null && binding.Axis.StartsWith("Left", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        float value = Mathf.Clamp(mouseAxes[index] * binding.Sign, -1f, 1f);
        lastAxis[p_action] = value;
        return value;
    }

    // Drive mapping: keys ramp the levels, otherwise the axes drive them.
    public void Apply(I76VehicleSim p_car, float p_dt)
    {
        bool held_up = Held("throttle_up");
        bool held_down = Held("throttle_down");
        bool held_left = Held("steer_left");
        bool held_right = Held("steer_right");

        if (!held_up && !held_down && !held_left && !held_right)
        {
            // With nothing held the levels are the axes.
            p_car.Throttle = MouseAxis("throttle");
            // The steer axis is negated before use.
            p_car.Steer = -MouseAxis("steer");
            heldUp = heldDown = heldLeft = heldRight = 0f;
        }
        else
        {
            // Hold times are capped at 3 seconds and reset to 0 when the key is released.
            heldUp = held_up ? Mathf.Min(heldUp + p_dt, 3f) : 0f;
            heldDown = held_down ? Mathf.Min(heldDown + p_dt, 3f) : 0f;
            heldLeft = held_left ? Mathf.Min(heldLeft + p_dt, 3f) : 0f;
            heldRight = held_right ? Mathf.Min(heldRight + p_dt, 3f) : 0f;

            // Throttle steps shrink as the key stays held; steering grows
            // with the square root of the hold time.
            if (held_up)
            {
                // Adds 0.4 per step at first, falling to 0 at 3 s; after 1.5 s it adds 0.2.
                // Throttle down starts at 0.5.
                p_car.Throttle += (1f - heldUp * 0.333333f) * 0.4f;
            }
            if (held_down)
            {
                p_car.Throttle -= (1f - heldDown * 0.333333f) * 0.5f;
            }
            if (held_left)
            {
                // Steer is sqrt(t / 3): 0.75 s gives 0.5, and 3 s gives 1, which the clamp below
                // cuts to 0.9999.
                p_car.Steer = -Mathf.Sqrt(heldLeft * 0.333333f);
            }
            if (held_right)
            {
                p_car.Steer = Mathf.Sqrt(heldRight * 0.333333f);
            }
            if (!held_up && !held_down)
            {
                p_car.Throttle = 0f;                                     // steering keys alone: no throttle
            }
            if (!held_left && !held_right)
            {
                p_car.Steer = 0f;
            }
        }
        // Values stay strictly inside ±1.
        p_car.Throttle = Mathf.Clamp(p_car.Throttle, -0.9999f, 0.9999f);
        p_car.Steer = Mathf.Clamp(p_car.Steer, -0.9999f, 0.9999f);

        // Handbrake while held, starter on a press.
        p_car.Handbrake = Held("e_brake");
        p_car.StartEngineKey = Held("start_engine", true);
        // Gear modes 0..5; 1 is reverse.
        if (Held("shift_up", true) && p_car.GearMode < 5)
        {
            ++p_car.GearMode;
        }
        if (Held("shift_down", true) && p_car.GearMode > 0)
        {
            --p_car.GearMode;
        }
        // The direction is rederived from the gear on every call.
        p_car.Direction = p_car.GearMode == 1 ? -1f : 1f;
        // A press flips the direction: reverse goes to gear 3, any other
        // gear to reverse.
        if (Held("reverse_direction", true))
        {
            p_car.Direction = -p_car.Direction;
            // Reverse goes to gear 3 and any other gear goes to reverse (1).
            p_car.GearMode = p_car.Direction < 0f ? 1 : 3;
        }
    }
}
