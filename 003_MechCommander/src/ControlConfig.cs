using UnityEngine;
using UnityEngine.InputSystem;
using I76ListPopup = NitroListPopup;
using I76TutorialPopup = NitroTutorialPopup;

public sealed class I76ControlConfig : I76Pad
{
    private const int Unbound = 0;
    private const int Keyboard = 1;
    private const int Joystick = 2;
    private const int Mouse = 3;
    private const string UnboundText = "-----";
    private const int Throttle = 0;
    private const int ThrottleUp = 1;
    private const int ThrottleDown = 2;
    private const int Steer = 3;
    private const int SteerLeft = 4;
    private const int SteerRight = 5;

    // Action rows. Each row's "touch area" is a plain rectangle.
    private sealed class Action
    {
        public string Name; public int Type;   // 0 unbound, 1 keyboard, 2 joystick, 3 mouse
        public string Token = "", Display = "";
        public int X0, X1, Y0, Y1, TextX;
        public bool Shown;
        public ShellImage Glyph;               // the text quad (destroyed when the screen closes)

        /// <summary>
        /// The bounds are strict, so a click exactly on an edge misses.
        /// </summary>
        public bool Contains(int x, int y) { return X0 < x && x < X1 && Y0 < y && y < Y1; }
    }

    // The game's action names, in keyboard.map order. Actions are the input system's only identities;
    // the .map text is just which key/button each one is bound to.
    private static readonly string[] ActionNames =
    {
        // 0-5 are the throttle and steer axes and their halves.
        "throttle", "throttle_up", "throttle_down", "steer", "steer_left", "steer_right",
        "shift_down", "shift_up", "frontal_target", "NEXT_TARGET", "TARGET_NEAREST_ENEMY", "RESET_TARGET",
        "RADAR_RANGE_TOGGLE", "RADAR_CAMERA_TOGGLE", "start_engine", "SHOW_MAP", "SHOW_NOTEPAD", "TOGGLE_BINOCULARS",
        "HONK_HORN", "e_brake", "toggle_lights", "pilot_glance_down", "pilot_glance_left", "pilot_glance_right",
        "pilot_glance_up", "pilot_glance_target", "weapon_fire", "weapon_cycle", "weapon_link",
        "hardpoint1_fire", "hardpoint2_fire", "hardpoint3_fire", "hardpoint4_fire", "hardpoint5_fire",
        "special1", "special2", "special3", "POETRY", "toggle_cmbt_view", "reverse_direction"
    };

    // Each glance is also written under its camera-track and overview action names.
    private static readonly System.Collections.Generic.Dictionary<string, string[]> GlanceCopies =
        new System.Collections.Generic.Dictionary<string, string[]>
        {
            { "pilot_glance_left", new[] { "track_yaw_minus", "overview_x_minus" } },
            { "pilot_glance_right", new[] { "track_yaw_plus", "overview_x_plus" } },
            { "pilot_glance_down", new[] { "track_pitch_minus", "overview_z_minus" } },
            { "pilot_glance_up", new[] { "track_pitch_plus", "overview_z_plus" } },
        };

    // The device word a binding is written with, by action type.
    private static readonly string[] DeviceWords = { "", "keyboard        ", "Joystick        ", "Mouse           " };

    // The pane's buttons: id, x0, x1, y0, y1.
    private static readonly int[,] Buttons =
    {
        { 0, 490, 630, 450, 469 }, { 1, 9, 147, 450, 469 }, { 2, 168, 308, 450, 469 }, { 3, 330, 470, 450, 469 },
    };

    // Joystick axis tokens and the names shown for them.
    private static readonly (string, string)[] JoystickAxes =
    {
        ("Down/Up", "Down/Up Movement"), ("Left/Right", "Left/Right Movement"), ("Throttle", "Throttle Control"),
        ("HeadRoll", "Left/Right Head Roll"), ("Rudder", "Rudder Movement"), ("5thAxis", "5th axis Movement"),
        ("6thAxis", "6th axis Movement"),
    };
    private static readonly string[] HatDisplays = { "Hat Up", "Hat Right", "Hat Down", "Hat Left" };

    // Mouse button and axis tokens and the names shown for them.
    private static readonly (string, string)[] MouseButtons =
    {
        ("LeftBtn", "Left button"), ("MiddleBtn", "Middle button"), ("RightBtn", "Right button"),
    };
    private static readonly (string, string)[] MouseAxes =
    {
        ("Down/Up", "Mouse Down/Up Movement"), ("Left/Right", "Mouse Left/Right Movement"),
    };

    private readonly Action[] actions = new Action[ActionNames.Length];
    private Action capturing;
    private bool captureArmed;
    private bool captureByLeft;
    private I76ListPopup pick;
    private readonly System.Collections.Generic.List<(int type, string token, string display)> pickItems
        = new System.Collections.Generic.List<(int, string, string)>();
    private I76TutorialPopup prompt;

    public static string InputMap { get { return System.IO.Path.Combine(Application.persistentDataPath, "I76", "input.map"); } }

    public I76ControlConfig(ShellMain shell) : base(shell, 16) { }

    protected override void Build()
    {
        var font = I76Shell.Font(0);
        // The row pitch is the font height plus 5, with 12 assumed when the font is missing. For
        // example, a 12-pixel font gives rows 17 apart.
        int step = (font != null ? font.Height : 12) + 5;
        for (int i = 0; i < actions.Length; i++) actions[i] = new Action { Name = ActionNames[i] };

        // Throttle and steer (rows 0 and 3) have no row of their own.
        int y = 47;
        // The left column holds rows 1-20 except row 3. The right column holds rows 21 to the end.
        // Rows 0 and 3 are never Shown, so RowAt never returns them.
        for (int i = 1; i <= 20; i++) { if (i == 3) continue; Place(actions[i], 190, 177, 312, y); y += step; }
        y = 47;
        for (int i = 21; i < actions.Length; i++) { Place(actions[i], 486, 475, 612, y); y += step; }

        // Start from the player's saved map, then the game's input.map, then the default KEYBOARD.MAP.
        if (!LoadMap(InputMap) && !LoadMap(I76Files.Root("input.map"))) LoadMap(I76Files.Root("KEYBOARD.MAP"));
    }

    private static void Place(Action a, int textX, int x0, int x1, int y)
    {
        a.Shown = true;
        a.TextX = textX; a.X0 = x0; a.X1 = x1; a.Y0 = y; a.Y1 = y + 16;
    }

    protected override void Opened() { DrawRows(); }

    protected override void Closed()
    {
        foreach (var a in actions) ClearGlyph(a);
        pick?.Close();
        ClearPrompt();
    }

    private static void ClearGlyph(Action a)
    {
        if (a.Glyph != null) Object.Destroy(a.Glyph.gameObject);
        a.Glyph = null;
    }

    private void DrawRows()
    {
        var font = I76Shell.Font(0);
        foreach (var a in actions)
        {
            ClearGlyph(a);
            if (!a.Shown || font == null) continue;
            // A row that is unbound, or bound with no display name, shows "-----".
            string text = a.Type == Unbound || a.Display.Length == 0 ? UnboundText : a.Display;
            a.Glyph = ShellText.AddTo(Shell.View.MenuScreen, font, a.TextX, a.Y0, text, ShellText.DefaultColors);
        }
    }

    protected override void Run()
    {
        // The list box wins while it is up - its rows would otherwise steal the rebind click.
        if (pick != null) { if (pick.Frame(Shell.Mouse, Time.unscaledDeltaTime)) ClosePick(); return; }

        // Capture mode: the first key or button pressed wins.
        if (capturing != null) { Capture(); return; }

        var mouse = Shell.Mouse;
        if (mouse.LeftPressed)
        {
            for (int i = 0; i < Buttons.GetLength(0); i++)
                if (Buttons[i, 1] < mouse.X && mouse.X < Buttons[i, 2] && Buttons[i, 3] < mouse.Y && mouse.Y < Buttons[i, 4])
                    switch (Buttons[i, 0])
                    {
                        case 0: Go(0); return;                                   // leave without saving

                        // Button 1 does nothing.
                        case 1: return;

                        case 2:                                                  // restore the defaults
                            // Every binding is cleared first. Actions the default map doesn't name
                            // then stay unbound instead of keeping the player's choices.
                            foreach (var a in actions) Clear(a);
                            LoadMap(I76Files.Root("KEYBOARD.MAP"));
                            DrawRows();
                            return;
                        case 3: SaveMap(); Go(0); return;                        // save and leave
                    }
            var hit = RowAt(mouse.X, mouse.Y);
            if (hit != null) BeginCapture(hit, byLeft: true);
            return;
        }
        if (mouse.RightPressed)
        {
            var hit = RowAt(mouse.X, mouse.Y);
            // Rows left of x 310 and above y 135 hold the throttle and steer halves, so only they
            // are offered the axis tokens.
            if (hit != null) OpenPick(hit, axes: mouse.X < 310 && mouse.Y < 135);
            return;
        }
        if (Escape) Go(0);
    }

    private Action RowAt(int x, int y)
    {
        foreach (var a in actions) if (a.Shown && a.Contains(x, y)) return a;
        return null;
    }

    private static void Clear(Action a) { a.Type = Unbound; a.Token = a.Display = ""; }

    // ---- binding ---------------------------------------------------------------------------------------

    private static void Bind(Action action, int type, string token)
    {
        action.Type = type;
        action.Token = token;

        if (type == Keyboard)
        {
            action.Display = I76KeyNames.Display(token);
            return;
        }

        if (type == Mouse)
        {
            action.Display = token;
            foreach (var b in MouseButtons)
            {
                var (bToken, bName) = b;
                if (bToken == token) { action.Display = bName; }
            }
            foreach (var b in MouseAxes)
            {
                var (bToken, bName) = b;
                if (bToken == token) action.Display = bName;
            }
            return;
        }

        action.Display = JoystickDisplay(token);
    }

    // The name shown for a joystick token, or the token itself.
    private static string JoystickDisplay(string token)
    {
        foreach (var a in JoystickAxes)
        {
            var (axis, name) = a;
            if (axis.Equals(token, System.StringComparison.OrdinalIgnoreCase)) return name;
        }
        int hat = System.Array.FindIndex(I76Joystick.HatTokens, t => t.Equals(token, System.StringComparison.OrdinalIgnoreCase));
        if (hat >= 0) return HatDisplays[hat];
        // "Button7" is shown as "Button 7". A "Button" token that isn't followed by a number is
        // shown unchanged.
        if (token.StartsWith("Button", System.StringComparison.OrdinalIgnoreCase)
            && int.TryParse(token.Substring(6), out int button)) return $"Button {button}";
        return token;
    }

    // A whole axis at once: the axis row and both of its halves get the same token.
    private void BindAxis(int axis, int type, string token)
    {
        Bind(actions[axis], type, token);
        // Keyboard types are labelled "Joystick" here. Only the mouse gets its own word.
        string device = type == Mouse ? "Mouse" : "Joystick";
        string low = token.ToLowerInvariant();
        string lo = "", hi = "";
        // The halves are named by the direction the token starts with.
        if (low.StartsWith("left")) { lo = " Left"; hi = " Right"; }
        else if (low.StartsWith("down")) { lo = " Up"; hi = " Down"; }
        else if (low.StartsWith("thro")) lo = hi = " Throttle";
        else if (low.StartsWith("rudd")) lo = hi = " Rudder";
        var a = actions[axis + 1];
        var b = actions[axis + 2];
        a.Type = b.Type = type;
        a.Token = b.Token = token;
        a.Display = device + lo;
        b.Display = device + hi;
    }

    // Reads a .map file: the first '+' or '-' line of each action's block is its binding.
    private bool LoadMap(string path)
    {
        string[] lines;
        try { if (!System.IO.File.Exists(path)) return false; lines = System.IO.File.ReadAllLines(path); }
        catch (System.Exception e) when (e is System.IO.IOException || e is System.UnauthorizedAccessException)
        {
            Debug.LogWarning($"{nameof(I76ControlConfig)}: {path} could not be read: {e.Message}");
            return false;
        }
        Action current = null;
        bool paired = false;
        foreach (string raw in lines)
        {
            int hash = raw.IndexOf('#');
            // Text after '#' is a comment.
            string line = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
            if (line.Length == 0) continue;
            var words = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
            if (current == null)
            {
                // A block opens with a line like "name {", and only the first word is taken as the
                // action name.
                if (words.Length >= 2 && words[words.Length - 1] == "{")
                {
                    current = System.Array.Find(actions, a => a.Name.Equals(words[0], System.StringComparison.OrdinalIgnoreCase));
                    paired = false;
                    // A block for an action without a row is read into a throwaway action.
                    if (current == null) current = new Action();
                }
                continue;
            }
            if (line == "}") { current = null; continue; }
            // Only the first '+' or '-' binding line in each block counts; later lines, such as
            // the Shift and Control lines Block writes, are skipped.
            if (paired || words.Length < 3) continue;
            if (words[0] != "+" && words[0] != "-") continue;
            paired = true;
            // Only the first letter of the device word decides the type, and any word that isn't
            // 'm' or 'j' is read as a keyboard binding.
            char device = char.ToLowerInvariant(words[1][0]);   // mouse / joystick / keyboard
            int type = device == 'm' ? Mouse : device == 'j' ? Joystick : Keyboard;
            int row = System.Array.IndexOf(actions, current);
            // Rows 0 and 3 are whole axes, so their block sets both halves too. row is -1 for a
            // throwaway action, so a block naming an unknown action is parsed and then dropped.
            if (row == 0 || row == 3) BindAxis(row, type, words[2]);
            else if (row > 0) Bind(current, type, words[2]);
        }
        return true;
    }

    private void SaveMap()
    {
        var text = new System.Text.StringBuilder("# Interstate '76 Input mapping file\n");
        for (int i = 0; i < actions.Length; i++)
        {
            var a = actions[i];
            if (a.Type == Unbound) continue;
            string device = DeviceWords[a.Type];
            // This matches only the whole-axis rows 0 and 3; their halves are written as their
            // own blocks unless the axis row holds them.
            if (a.Type != Keyboard && (i == Throttle || i == Steer))
            {
                // A joystick or mouse throttle/steer is written as one axis block.
                string low = a.Token.ToLowerInvariant();
                // Tokens that start with up/down or left/right are written under their axis name.
                // For example, "Down/Up" stays "Down/Up", and "Left/Right" stays "Left/Right". Any
                // other token, such as "Throttle", is written as it is.
                string dev = low.StartsWith("up") || low.StartsWith("down") ? "Down/Up"
                    : low.StartsWith("left") || low.StartsWith("righ") ? "Left/Right" : a.Token;
                text.Append(a.Name.StartsWith("th") ? "throttle" : "steer").Append(" {\n");
                text.Append($"   - {device,-10} {dev}\n").Append("}\n");
                // A bound axis row's halves hold the same axis: row 0 skips rows 1-2, and row 3
                // skips rows 4-5.
                i += 2;   // the halves have nothing of their own
                continue;
            }
            Block(text, a.Name, a);
            if (GlanceCopies.TryGetValue(a.Name, out var copies)) foreach (var copy in copies) Block(text, copy, a);
        }

        // Everything else comes from the game's INPUT.DEF, appended as it is.
        string welcome = I76Files.Root("INPUT.DEF");
        try
        {
            if (System.IO.File.Exists(welcome)) text.Append(System.IO.File.ReadAllText(welcome));
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(InputMap));
            System.IO.File.WriteAllText(InputMap, text.ToString());
        }
        catch (System.Exception e) when (e is System.IO.IOException || e is System.UnauthorizedAccessException)
        {
            Debug.LogWarning($"{nameof(I76ControlConfig)}: {InputMap} could not be written: {e.Message}");
        }
    }

    private static void Block(System.Text.StringBuilder text, string name, Action action)
    {
        string device = DeviceWords[action.Type];
        text.Append(name).Append(" {\n");
        text.Append($"   + {device,-10} {action.Token}\n");
        // Each ordinary key gets Shift and Control lines as extra '-' entries in its block.
        // LoadMap reads only the first binding line, so these extra lines don't change what is
        // loaded.
        if (action.Type == Keyboard && action.Token != "Control" && action.Token != "Shift")
        {
            text.Append("\t- Keyboard\tShift\n");
            text.Append("\t- Keyboard\tControl\n");
        }
        text.Append("}\n");
    }

    // ---- the RMB pick list -------------------------------------------------------------------------------

    // The pick list's top row, kept across openings.
    private static int pickFirst;
    private Action pickRow;

    private void OpenPick(Action row, bool axes)
    {
        pickRow = row;
        pickItems.Clear();
        pickItems.Add((0, null, "-- Mouse --"));   // header rows have type 0 and no token
        foreach (var b in MouseButtons) pickItems.Add((Mouse, b.Item1, b.Item2));
        if (axes) foreach (var a in MouseAxes) pickItems.Add((Mouse, a.Item1, a.Item2));
        // Joysticks from the last one attached to the first.
        var sticks = I76Joystick.All;
        // The loop walks backwards, so the last attached joystick is listed first. The fallback
        // name counts from 1.
        for (int j = sticks.Count - 1; j >= 0; j--)
        {
            var s = sticks[j];
            string name = string.IsNullOrEmpty(s.displayName) ? $"Joystick {j + 1}" : s.displayName;
            pickItems.Add((0, null, $"-- {name} --"));
            int buttons = I76Joystick.Buttons(s).Count;
            for (int b = 1; b <= buttons; b++) pickItems.Add((Joystick, "Button" + b, $"Button {b}"));
            if (I76Joystick.HasHat(s))
                for (int h = 0; h < 4; h++) pickItems.Add((Joystick, I76Joystick.HatTokens[h], HatDisplays[h]));
            if (axes) foreach (string axis in I76Joystick.Axes(s)) pickItems.Add((Joystick, axis, JoystickDisplay(axis)));
        }
        pickItems.Add((0, null, "-- Keyboard --"));
        foreach (var (token, display) in I76KeyNames.Keys()) pickItems.Add((Keyboard, token, display));

        // pickFirst is static and so survives between openings. It is clamped so a shorter list
        // never opens past its end. An empty list can't happen, because the header rows are always
        // added.
        if (pickItems.Count <= pickFirst) pickFirst = pickItems.Count - 1;
        var small = I76Shell.Font(2);
        pick = new I76ListPopup(Shell, I76ListPopup.Control, pickItems.Count,
            i => pickItems[i].display, pickFirst, OnPick,
            i => pickItems[i].type == Unbound,
            (small != null ? small.Height : 10) + 2);
    }

    private void OnPick(int index)
    {
        // The list's scroll position is remembered even when the pick is cancelled, where index <
        // 0.
        pickFirst = pick?.First ?? pickFirst;
        if (index >= 0) Pick(pickRow, pickItems[index].type, pickItems[index].token);
    }

    private void ClosePick() { pick?.Close(); pick = null; DrawRows(); }

    private void Pick(Action row, int type, string token)
    {
        // Two actions never share one input: any other action of the same type holding it is cleared.
        // A whole-axis pick on a throttle or steer row binds the whole axis.
        foreach (var other in actions)
            if (other != row && other.Type == type
                && string.Equals(other.Token, token, System.StringComparison.OrdinalIgnoreCase)) Clear(other);
        int at = System.Array.IndexOf(actions, row);
        // A token with '/' or a known joystick axis token is a whole axis. Picked on any throttle
        // row (1-2) it binds axis 0, and on any steer row (4-5) it binds axis 3. On rows 0 and 3
        // no row is drawn, so they never reach this point.
        if ((token.Contains("/") || (type == Joystick && System.Array.Exists(I76Joystick.AxisTokens, t => t.Equals(token, System.StringComparison.OrdinalIgnoreCase))))
            && at >= 1 && at <= 5)
        {
            BindAxis(at <= 2 ? 0 : 3, type, token);
            return;
        }
        // Any other pick on a half whose axis row holds a joystick or mouse axis takes the whole
        // axis off first, so SaveMap writes the half's own block instead of that axis.
        if (at >= 1 && at <= 5 && at != 3 && actions[at <= 2 ? 0 : 3].Type > Keyboard)
        {
            int axis = at <= 2 ? 0 : 3;
            Clear(actions[axis]); Clear(actions[axis + 1]); Clear(actions[axis + 2]);
        }
        Bind(row, type, token);
    }

    private void BeginCapture(Action row, bool byLeft)
    {
        capturing = row;
        captureArmed = false;   // the press that opened this has not been released yet
        captureByLeft = byLeft;
        prompt = new I76TutorialPopup(Shell, 17, 0, 0, 0, 0, "Press any key or button...");
    }

    private void ClearPrompt() { prompt?.Close(); prompt = null; }

    private void Capture()
    {
        // Capture waits until the button that opened it has been released; otherwise that same
        // held press would be read as the new binding on the next frame.
        if (!captureArmed) { captureArmed = captureByLeft ? !Shell.Mouse.LeftDown : !Shell.Mouse.RightDown; return; }

        string token = null;
        int type = Unbound;
        bool refuse = false;

        // 1. The keyboard.
        var keyboard = CheatCodes.GameKeyboard;
        if (keyboard != null)
            foreach (var control in keyboard.allKeys)
                if (control != null && control.wasPressedThisFrame)
                {
                    int scan = I76KeyNames.Scan(control.keyCode);
                    // A scan code outside 1-255 refuses the whole capture instead of falling
                    // through to the mouse or joystick.
                    if (scan <= 0 || scan > 255) { refuse = true; break; }   // a key that can't be bound
                    token = I76KeyNames.Token(scan);
                    type = Keyboard;
                    break;
                }

        // 2. The mouse buttons: left, right, middle.
        if (token == null && !refuse)
        {
            var m = Shell.Mouse;
            if (m.LeftPressed) token = "LeftBtn";
            else if (m.RightPressed) token = "RightBtn";
            else if (m.MiddlePressed) token = "MiddleBtn";
            if (token != null) type = Mouse;
        }

        // 3. The first joystick.
        if (token == null && !refuse)
        {
            // Only joystick 1 is polled for capture. Other sticks can be bound only from the pick
            // list.
            token = I76Joystick.Capture(I76Joystick.Device(1));
            if (token != null) type = Joystick;
        }

        if (token == null && !refuse) return;

        var action = capturing;
        capturing = null;
        ClearPrompt();
        // The key state is flushed before the refusal check, so even a refused key doesn't leak
        // into this screen.
        ShellKeyboard.Flush();   // the key that rebinds must not also fire this screen's Escape

        // Capture has already ended here, so a refused key or a '*' token closes the prompt and
        // leaves the row's old binding as it was.
        if (refuse || string.IsNullOrEmpty(token) || token[0] == '*') return;   // a key that can't be bound

        // Take the input away from any other action using it. Binding one half of an axis clears the
        // axis row, and the other half unless that is bound to a key.
        int at = System.Array.IndexOf(actions, action);
        foreach (var other in actions)
            if (other != action && other.Type != Unbound
                && string.Equals(other.Token, token, System.StringComparison.OrdinalIgnoreCase)) Clear(other);
        // Rows 1, 2, 4 and 5 are axis halves. Binding one clears its whole-axis row (0 or 3),
        // since a half and its axis can't both hold a binding. The other half keeps a keyboard
        // binding, so two keys can still split one axis.
        if (at == 1 || at == 2 || at == 4 || at == 5)
        {
            int opposite = at <= 2 ? 0 : 3;
            // The pairs are 1 and 2 for throttle, and 4 and 5 for steer.
            var partner = actions[at == 1 ? 2 : at == 2 ? 1 : at == 4 ? 5 : 4];
            Clear(actions[opposite]);
            if (partner.Type != Keyboard) Clear(partner);
        }

        Bind(action, type, token);
        DrawRows();
    }
}

// The game's key table: the token the .map file uses, the name the pane lists, and the scan code
// Scan derives for each key.
public static class I76KeyNames
{
    // Scan codes are Esc=1, then the keyboard's rows left to right, top to bottom.
    private static readonly string[] Tokens =
    {
        null, "*Esc", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Zero",
        "Minus", "Equal", "Backspace", "Tab", "Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P",
        "LeftBracket", "RightBracket", "Enter", "LeftControl", "A", "S", "D", "F", "G", "H", "J", "K", "L",
        "Semicolon", "Quote", "BackQuote", "LeftShift", "BackSlash", "Z", "X", "C", "V", "B", "N", "M",
        "Comma", "Period", "Slash", "RightShift", "GreyStar", "Key056", "Space", "CAPSLock",
        "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10",
        "NUMLock", "ScrollLock", "Home", "UpArrow", "PageUp", "GreyMinus", "LeftArrow", "Keypad5",
        "RightArrow", "GreyPlus", "End", "DownArrow", "PageDown", "Insert", "Delete",
        "SYSREQ", "KeypadEnter", "LeftBackSlash", "F11", "F12", "GreySlash", "PA1", "F13", "F14", "F15",
        "GreyHome", "GreyUpArrow", "GreyPageUp", "GreyLeftArrow", "GreyRightArrow", "GreyEnd", "GreyDownArrow", "GreyPageDown", "GreyInsert", "GreyDelete",
        "F21", "F22", "F23", "F24", "UNNAMED_1", "EraseEOF", "Key110", "CopyPlay", "RightCtrl", "Key113",
        "CRSel", "Key115", "EXSel", "UNNAMED_2", "Clear", "Shift", "Control", "Key121", "Key122", "Key123", "Key124", "Key125",
    };

    private static readonly string[] Displays =
    {
        "Escape Key", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine", "Zero",
        "Minus (-) Key", "Equal (=) Key", "Backspace Key", "Tab", "Q Key", "W Key", "E Key", "R Key", "T Key", "Y Key", "U Key", "I Key", "O Key", "P Key",
        "Left Bracket", "Right Bracket", "Enter Key", "Left Control Key", "A Key", "S Key", "D Key", "F Key", "G Key", "H Key", "J Key", "K Key", "L Key",
        "Semicolon (;) Key", "Quote (\") Key", "Back Quote (`) Key", "Left Shift Key", "Backslash (\\) Key", "Z Key", "X Key", "C Key", "V Key", "B Key", "N Key", "M Key",
        "Comma (,) Key", "Period (.) Key", "Slash (/) Key", "Right Shift Key", "Grey Star (*) Key", "Left Alt Key", "Spacebar", "CAPS Lock Key",
        "F1 Key", "F2 Key", "F3 Key", "F4 Key", "F5 Key", "F6 Key", "F7 Key", "F8 Key", "F9 Key", "F10 Key",
        "NUMLock", "ScrollLock", "Home Key", "Up Arrow Key", "Page Up Key", "Grey Minus (-) Key", "Left Arrow Key", "Keypad 5",
        "Right Arrow Key", "Grey Plus (+) Key", "End Key", "Down Arrow Key", "Page Down Key", "Insert Key", "Delete Key",
        "SYSREQ Key", "Keypad Enter Key", "Left Backslash (\\)", "F11 Key", "F12 Key", "Grey Slash (/)", "PA1 Key", "F13 Key", "F14 Key", "F15 Key",
        "Grey Home", "Grey Up Arrow", "Grey Page Up", "Grey Left Arrow", "Grey Right Arrow", "Grey End", "Grey Down Arrow", "Grey Page Down", "Grey Insert", "Grey Delete",
        "F21 Key", "F22 Key", "F23 Key", "F24 Key", "UNNAMED Key", "Erase EOF Key", "", "Copy Play Key", "Right Control Key", "Right Alt Key",
        "CR Sel Key", "", "EX Sel Key", "UNAMED_2 Key", "Clear Key", "Shift Key", "Control Key", "Alt Key",
    };

    // The table's scan code for a key, or 0 for a key that can't be bound.
    public static int Scan(Key key)
    {
        if (key >= Key.A && key <= Key.Z)
        {
            // The letters are mapped by their QWERTY row, not alphabetically. For example, E is at
            // index 2 in the Q row, giving 16 + 2 = 18.
            char letter = (char)('A' + (key - Key.A));
            int row = "QWERTYUIOP".IndexOf(letter);
            if (row >= 0) return 16 + row;
            row = "ASDFGHJKL".IndexOf(letter);
            if (row >= 0) return 30 + row;
            return 44 + "ZXCVBNM".IndexOf(letter);
        }
        // Digit1 through Digit0 give codes 2-11, so Digit0 gives 11.
        if (key >= Key.Digit1 && key <= Key.Digit0) return 2 + (key - Key.Digit1);
        if (key >= Key.F1 && key <= Key.F10) return 59 + (key - Key.F1);
        switch (key)
        {
            case Key.Escape: return 1;
            case Key.Minus: return 12;
            case Key.Equals: return 13;
            case Key.Backspace: return 14;
            case Key.Tab: return 15;
            case Key.LeftBracket: return 26;
            case Key.RightBracket: return 27;
            case Key.Enter: return 28;
            case Key.LeftCtrl: return 29;
            case Key.Semicolon: return 39;
            case Key.Quote: return 40;
            case Key.Backquote: return 41;
            case Key.LeftShift: return 42;
            case Key.Backslash: return 43;
            case Key.Comma: return 51;
            case Key.Period: return 52;
            case Key.Slash: return 53;
            case Key.RightShift: return 54;
            case Key.NumpadMultiply: return 55;
            case Key.Space: return 57;
            case Key.CapsLock: return 58;
            case Key.NumLock: return 69;
            case Key.ScrollLock: return 70;
            // The keypad shares its codes with the cursor keys.
            case Key.Home: case Key.Numpad7: return 71;
            case Key.UpArrow: case Key.Numpad8: return 72;
            case Key.PageUp: case Key.Numpad9: return 73;
            case Key.NumpadMinus: return 74;
            case Key.LeftArrow: case Key.Numpad4: return 75;
            case Key.Numpad5: return 76;
            case Key.RightArrow: case Key.Numpad6: return 77;
            case Key.NumpadPlus: return 78;
            case Key.End: case Key.Numpad1: return 79;
            case Key.DownArrow: case Key.Numpad2: return 80;
            case Key.PageDown: case Key.Numpad3: return 81;
            case Key.Insert: case Key.Numpad0: return 82;
            case Key.Delete: case Key.NumpadPeriod: return 83;
            case Key.NumpadEnter: return 85;
            case Key.F11: return 87;
            case Key.F12: return 88;
            case Key.NumpadDivide: return 89;
            case Key.RightCtrl: return 112;
            default: return 0;   // refused
        }
    }

    // The table name for a scan code, or null.
    public static string Token(int scan)
    {
        return scan > 0 && scan < Tokens.Length ? Tokens[scan] : null;
    }

    // The pane's name for a token where the table has one, else the token itself.
    public static string Display(string token)
    {
        int scan = System.Array.IndexOf(Tokens, token);
        // Displays has no entry for scan 0, so it is read at scan - 1. Tokens that aren't in the
        // table, and entries with an empty name, show the token itself.
        return scan > 0 && scan - 1 < Displays.Length && Displays[scan - 1].Length > 0 ? Displays[scan - 1] : token;
    }

    // Every nameable key, in scan order - the pick list's keyboard block.
    public static System.Collections.Generic.IEnumerable<(string token, string display)> Keys()
    {
        for (int scan = 1; scan < Tokens.Length; scan++)
        {
            string token = Tokens[scan];
            // A '*' token marks a key that is listed but can't be bound.
            if (!string.IsNullOrEmpty(token) && token[0] != '*') yield return (token, Display(token)); // '*' keys can't be bound
        }
    }
}
