using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

// The controls screen: binds the game's actions to keys, mouse buttons and joystick inputs, and
// writes the result to input.map, which the game reads back on the next run.
public sealed class NitroControlConfig : NitroPad
{
    // The input types a binding can have.
    private const int Unbound = 0;
    /// <summary>
    /// These type values index DeviceWords, so their order must match that table.
    /// </summary>
    private const int Keyboard = 1;
    private const int Joystick = 2;
    private const int Mouse = 3;
    private const string UnboundText = "-----";

    // The rows of the throttle and steer pairs.
    private const int Throttle = 0;
    /// <summary>
    /// The pair halves sit at axis + 1 and axis + 2 (throttle 0 gives 1 and 2, steer 3 gives 4 and
    /// 5). BindAxis relies on this layout.
    /// </summary>
    private const int ThrottleUp = 1;
    private const int ThrottleDown = 2;
    private const int Steer = 3;
    private const int SteerLeft = 4;
    private const int SteerRight = 5;

    /// <summary>
    /// The position in this list is the row index that Build, the pair constants and the column
    /// split all assume. Names are matched without regard to case when a map is read.
    /// </summary>
    private static readonly string[] ActionNames =
    {
        "throttle", "throttle_up", "throttle_down", "steer", "steer_left", "steer_right",
        "shift_down", "shift_up", "frontal_target", "NEXT_TARGET", "TARGET_NEAREST_ENEMY", "RESET_TARGET",
        "RADAR_RANGE_TOGGLE", "RADAR_CAMERA_TOGGLE", "start_engine", "SHOW_MAP", "SHOW_NOTEPAD", "TOGGLE_BINOCULARS",
        "HONK_HORN", "e_brake", "toggle_lights", "pilot_glance_down", "pilot_glance_left", "pilot_glance_right",
        "pilot_glance_up", "pilot_glance_target", "weapon_fire", "weapon_cycle", "weapon_link", "hardpoint1_fire",
        "hardpoint2_fire", "hardpoint3_fire", "hardpoint4_fire", "hardpoint5_fire", "special1", "special2",
        "special3", "POETRY", "toggle_cmbt_view", "reverse_direction",
    };

    // The glance bindings are also written under these names.
    private static readonly Dictionary<string, string[]> GlanceCopies = new Dictionary<string, string[]>
    {
        { "pilot_glance_left", new[] { "track_yaw_minus", "overview_x_minus" } },
        { "pilot_glance_right", new[] { "track_yaw_plus", "overview_x_plus" } },
        { "pilot_glance_down", new[] { "track_pitch_minus", "overview_z_minus" } },
        { "pilot_glance_up", new[] { "track_pitch_plus", "overview_z_plus" } },
    };

    // ... and input.map's words for them, which a new game parses back.
    private static readonly string[] DeviceWords = { "", "keyboard        ", "Joystick        ", "Mouse           " };

    // The screen's buttons: id, then the hit zone's x0, x1, y0, y1.
    private static readonly int[,] Buttons =
    {
        { 0, 490, 630, 450, 469 },
        { 1, 9, 147, 450, 469 },
        { 2, 168, 308, 450, 469 },
        { 3, 330, 470, 450, 469 },
    };

    // Display names of the joystick axes, the hat's directions, the mouse buttons and the mouse axes.
    private static readonly (string, string)[] JoystickAxes =
    {
        ("Down/Up", "Down/Up Movement"), ("Left/Right", "Left/Right Movement"), ("Throttle", "Throttle Control"),
        ("HeadRoll", "Left/Right Head Roll"), ("Rudder", "Rudder Movement"), ("5thAxis", "5th axis Movement"),
        ("6thAxis", "6th axis Movement"),
    };
    private static readonly string[] HatDisplays = { "Hat Up", "Hat Right", "Hat Down", "Hat Left" };
    private static readonly (string, string)[] MouseButtons =
    {
        ("LeftBtn", "Left button"), ("MiddleBtn", "Middle button"), ("RightBtn", "Right button"),
    };
    private static readonly (string, string)[] MouseAxes =
    {
        ("Down/Up", "Mouse Down/Up Movement"), ("Left/Right", "Mouse Left/Right Movement"),
    };

    private readonly Action[] actions = new Action[ActionNames.Length];

    // The row waiting on a key or button.
    private Action capturing;
    private bool captureArmed;       // did we see the button come up since the prompt opened?
    private bool captureByLeft;      // and which button made the row wait
    private NitroListPopup pick;     // the drop-down of keys, buttons and axes
    private NitroTutorialPopup prompt;

    public static string InputMap => Path.Combine(NitroFiles.SaveFolder, "input.map");

    public NitroControlConfig(ShellMain shell) : base(shell, 12) { }

    protected override void Build()
    {
        // A row pitches at the font's height plus five.
        VfxFont font = NitroShell.Font(0);
        // With no font loaded the pitch is 12 + 5 = 17.
        int pitch = (font?.Height ?? 12) + 5;
        for (int index = 0; index < actions.Length; index++)
            actions[index] = new Action { Name = ActionNames[index] };

        int y = 47;
        // Rows 1, 2 and 4-20 go in the left column, so the throttle (0) and steer (3) axis rows
        // get no glyph or hit box.
        for (int index = 1; index <= 20; index++)   // the throttle and steer rows themselves are not shown
        {
            if (index == Steer) continue;
            // The hit box spans x 177-312 and 16 pixels down from y, while the text starts at x
            // 190.
            Place(actions[index], 190, 177, 312, y);
            y += pitch;
        }
        y = 47;
        // Rows 21 onward go in the right column and restart at the same top y.
        for (int index = 21; index < actions.Length; index++)
        {
            Place(actions[index], 486, 475, 612, y);
            y += pitch;
        }

        // The saved input.map when there is one, else the game folder's input.map, else KEYBOARD.MAP.
        if (!LoadMap(InputMap) && !LoadMap(I76Files.Root("input.map"))) LoadMap(I76Files.Root("KEYBOARD.MAP"));
    }

    private static void Place(Action action, int textX, int x0, int x1, int y)
    {
        action.Shown = true;
        action.TextX = textX;
        action.X0 = x0;
        action.X1 = x1;
        action.Y0 = y;
        action.Y1 = y + 16;
    }

    // The glyphs are rebuilt on every open from the current bindings.
    protected override void Opened() => DrawRows();

    protected override void Closed()
    {
        // The glyphs, an open drop-down and a pending prompt are all torn down, so reopening the
        // screen starts clean.
        foreach (var action in actions) ClearGlyph(action);
        pick?.Close();
        ClearPrompt();
    }

    private static void ClearGlyph(Action action)
    {
        if (action.Glyph != null) UnityEngine.Object.Destroy(action.Glyph.gameObject);
        action.Glyph = null;
    }

    private void DrawRows()
    {
        VfxFont font = NitroShell.Font(0);
        foreach (var action in actions)
        {
            ClearGlyph(action);
            // Hidden rows and a missing font leave the row without a glyph, not with a stale one.
            if (!action.Shown || font == null) continue;
            // An unbound row, or one with no display name, shows the dashes.
            string display = action.Type == Unbound || action.Display.Length == 0 ? UnboundText : action.Display;
            action.Glyph = ShellText.AddTo(Shell.View.MenuScreen, font, action.TextX, action.Y0, display,
                ShellText.DefaultColors);
        }
    }

    protected override void Run()
    {
        // A drop-down or a capture in front of the screen takes the input first.
        if (pick != null)
        {
            // Frame returning true means the list is finished, and closing it redraws the rows.
            if (pick.Frame(Shell.Mouse, Time.unscaledDeltaTime)) ClosePick();
            return;
        }
        // While a row waits for a binding, the screen's buttons and rows ignore the mouse.
        if (capturing != null) { Capture(); return; }

        var mouse = Shell.Mouse;
        if (mouse.LeftPressed)
        {
            // The bounds are strict, so a click exactly on an edge misses.
            for (int button = 0; button < Buttons.GetLength(0); button++)
                if (Buttons[button, 1] < mouse.X && mouse.X < Buttons[button, 2]
                    && Buttons[button, 3] < mouse.Y && mouse.Y < Buttons[button, 4])
                {
                    switch (Buttons[button, 0])
                    {
                        case 0: Go(0); return;                 // leave without saving
                        // This button does nothing.
                        case 1: return;
                        case 2:                                // back to the shipped KEYBOARD.MAP
                            // LoadMap sets only the entries the file names, so every row is
                            // cleared first and rows missing from KEYBOARD.MAP end up unbound.
                            foreach (var action in actions) Clear(action);
                            LoadMap(I76Files.Root("KEYBOARD.MAP"));
                            DrawRows();
                            return;
                        case 3:                                // write input.map, then leave
                            SaveMap();
                            Go(0);
                            return;
                    }
                }

            // Over a row the left button waits for the new binding.
            var row = RowAt(mouse.X, mouse.Y);
            if (row != null) BeginCapture(row, true);
        }
        else if (mouse.RightPressed)
        {
            var row = RowAt(mouse.X, mouse.Y);
            // The upper left rows also list the axes.
            if (row != null) OpenPick(row, mouse.X < 310 && mouse.Y < 135);
        }
        else if (Escape) Go(0);
    }

    private Action RowAt(int x, int y)
    {
        foreach (var action in actions)
            if (action.Shown && action.Contains(x, y)) return action;
        return null;
    }

    private static void Clear(Action action)
    {
        action.Type = Unbound;
        action.Token = action.Display = "";
    }

    // The row waits until the button that opened the prompt is released; after that, any key or
    // button becomes the binding.
    private void BeginCapture(Action row, bool byLeft)
    {
        capturing = row;
        captureArmed = false;
        captureByLeft = byLeft;
        prompt = new NitroTutorialPopup(Shell, 16, 0, 0, 0, 0, "Press any key or button...");
    }

    private void ClearPrompt()
    {
        prompt?.Close();
        prompt = null;
    }

    private void Capture()
    {
        // Until the button that opened the prompt comes up, nothing is read. Otherwise that same
        // click would bind as a mouse button.
        if (!captureArmed) { captureArmed = !(captureByLeft ? Shell.Mouse.LeftDown : Shell.Mouse.RightDown); return; }

        string token = null;
        int type = Unbound;
        bool abort = false;

        // Keyboard first, then the mouse buttons, then the joystick.  A key without a scancode aborts.
        var keyboard = CheatCodes.GameKeyboard;
        if (keyboard != null)
            foreach (var scancode in keyboard.allKeys)
                if (scancode != null && scancode.wasPressedThisFrame)
                {
                    int token1 = I76KeyNames.Scan(scancode.keyCode);
                    // Only scancodes 1-255 have tokens; anything else ends the capture and keeps
                    // the old binding.
                    if (token1 <= 0 || token1 > 255) { abort = true; break; }
                    token = I76KeyNames.Token(token1);
                    type = Keyboard;
                    break;
                }

        if (token == null && !abort)
        {
            var mouse = Shell.Mouse;
            if (mouse.LeftPressed) token = "LeftBtn";
            else if (mouse.RightPressed) token = "RightBtn";
            else if (mouse.MiddlePressed) token = "MiddleBtn";
            if (token != null) type = Mouse;
        }

        if (token == null && !abort)
        {
            token = I76Joystick.Capture(I76Joystick.Device(1));
            if (token != null) type = Joystick;
        }

        // With no input this frame, the row keeps waiting.
        if (token == null && !abort) return;

        var row = capturing;
        capturing = null;
        ClearPrompt();
        // The captured key is flushed so that it doesn't also act on the screen.
        ShellKeyboard.Flush();

        // A token starting with '*' is dropped like an abort, and the row keeps its old binding.
        if (abort || string.IsNullOrEmpty(token) || token[0] == '*') return;   // an abort keeps the old binding

        int rowIndex = Array.IndexOf(actions, row);

        // Two rows can't share a token: another row holding it is cleared.
        foreach (var other in actions)
            if (other != row && other.Type != Unbound && string.Equals(other.Token, token, StringComparison.OrdinalIgnoreCase))
                Clear(other);

        // Binding one half of the throttle or steer pair clears the pair's axis row, and the other
        // half too unless that is a key.
        if (rowIndex == ThrottleUp || rowIndex == ThrottleDown || rowIndex == SteerLeft || rowIndex == SteerRight)
        {
            // Rows 1-2 belong to the throttle pair, and rows 4-5 to the steer pair.
            int mainRow = rowIndex <= ThrottleDown ? Throttle : Steer;
            var twin = actions[rowIndex == ThrottleUp ? ThrottleDown
                : rowIndex == ThrottleDown ? ThrottleUp
                : rowIndex == SteerLeft ? SteerRight : SteerLeft];
            Clear(actions[mainRow]);
            // A keyboard twin survives because two keys can still share the axis between them.
            if (twin.Type != Keyboard) Clear(twin);
        }

        Bind(row, type, token);
        DrawRows();
    }

    // A token's display: the key's name, the mouse button's or axis's name, or the joystick's.
    private static void Bind(Action action, int type, string token)
    {
        action.Type = type;
        action.Token = token;
        // Keyboard tokens get the key's name; a mouse token without a table entry shows the token
        // itself.
        if (type == Keyboard) { action.Display = I76KeyNames.Display(token); return; }
        if (type == Mouse)
        {
            action.Display = token;
            foreach (var (key, name) in MouseButtons) if (key == token) action.Display = name;
            foreach (var (key, name) in MouseAxes) if (key == token) action.Display = name;
            return;
        }
        action.Display = JoystickDisplay(token);
    }

    // A stick token's name: an axis, a hat direction or a numbered button.
    private static string JoystickDisplay(string token)
    {
        foreach (var (key, name) in JoystickAxes)
            if (key.Equals(token, StringComparison.OrdinalIgnoreCase)) return name;
        int hat = Array.FindIndex(I76Joystick.HatTokens, t => t.Equals(token, StringComparison.OrdinalIgnoreCase));
        if (hat >= 0) return HatDisplays[hat];
        if (token.StartsWith("Button", StringComparison.OrdinalIgnoreCase) && int.TryParse(token.Substring(6), out int button))
            return $"Button {button}";
        return token;
    }

    // An axis bound to the throttle or steer row fills the pair's two halves too, each named for its
    // own end.
    private void BindAxis(int axis, int type, string token)   // axis: Throttle or Steer, the row itself
    {
        Bind(actions[axis], type, token);
        string word = type == Mouse ? "Mouse" : "Joystick";
        // Example: "Left/Right" on steer gives steer_left "Joystick Left" and steer_right
        // "Joystick Right". "Down/Up" on throttle gives throttle_up "Joystick Up".
        string lower = token.ToLowerInvariant();
        string half = "", other = "";
        if (lower.StartsWith("left")) { half = " Left"; other = " Right"; }
        else if (lower.StartsWith("down")) { half = " Up"; other = " Down"; }
        else if (lower.StartsWith("thro")) { half = other = " Throttle"; }
        else if (lower.StartsWith("rudd")) { half = other = " Rudder"; }
        // Both halves get the same type and token as the axis row; only their display names
        // differ.
        var up = actions[axis + ThrottleUp];
        var down = actions[axis + ThrottleDown];
        up.Type = down.Type = type;
        up.Token = down.Token = token;
        up.Display = word + half;
        down.Display = word + other;
    }

    // Reads a map file: "name {" opens an entry, "}" closes it, and the first "+" or "-" line inside
    // gives its device and token.  '#' starts a comment.
    private bool LoadMap(string path)
    {
        string[] lines;
        try
        {
            // A missing or unreadable file returns false so the caller can try the next file.
            if (!File.Exists(path)) return false;
            lines = File.ReadAllLines(path);
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            Debug.LogWarning($"NitroControlConfig: {path} could not be read: {exception.Message}");
            return false;
        }

        Action entry = null;
        bool seen = false;   // this entry's binding was read already
        foreach (string raw in lines)
        {
            int hash = raw.IndexOf('#');
            string text = (hash >= 0 ? raw.Substring(0, hash) : raw).Trim();
            if (text.Length == 0) continue;

            string[] words = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (entry == null)
            {
                // An entry opens only when "{" is the last word on a line with at least two words;
                // anything else outside an entry is skipped.
                if (words.Length >= 2 && words[words.Length - 1] == "{")
                {
                    entry = Array.Find(actions, a => string.Equals(a.Name, words[0], StringComparison.OrdinalIgnoreCase));
                    seen = false;
                    // An unknown name is read into a throwaway Action so that its lines are still
                    // consumed up to its "}".
                    if (entry == null) entry = new Action();   // unknown entry: read past it
                }
                continue;
            }
            if (text == "}") { entry = null; continue; }
            // Only the first usable binding line counts, and it needs at least a sign, a device
            // and a token.
            if (seen || words.Length < 3) continue;
            if (words[0] != "+" && words[0] != "-") continue;

            seen = true;
            // Only the first letter of the device word is checked: m is the mouse, j the joystick,
            // anything else the keyboard.
            char word = char.ToLowerInvariant(words[1][0]);
            int type = word == 'm' ? Mouse : word == 'j' ? Joystick : Keyboard;
            int rowIndex = Array.IndexOf(actions, entry);

            // Throttle and steer read the one axis into the pair of rows.
            if (rowIndex == Throttle || rowIndex == Steer) BindAxis(rowIndex, type, words[2]);
            else if (rowIndex > 0) Bind(entry, type, words[2]);   // an unknown entry has no row to paint
        }

        // True whenever the file was read, even if nothing in it matched.
        return true;
    }

    // Writes input.map: a block for each bound entry, the throttle and steer pairs as one axis block,
    // then the game's INPUT.DEF appended.
    private void SaveMap()
    {
        var text = new System.Text.StringBuilder("# Interstate '76 Input mapping file\n");
        for (int index = 0; index < actions.Length; index++)
        {
            var action = actions[index];
            if (action.Type == Unbound) continue;
            string word = DeviceWords[action.Type];
            // A non-key binding on a throttle or steer row is written as a single axis block named
            // throttle or steer.
            if (action.Type != Keyboard && index <= SteerRight && actions[index <= ThrottleDown ? Throttle : Steer].Type != Unbound && (action.Name.StartsWith("th") || action.Name.StartsWith("st")))
            {
                string axis = action.Token.ToLowerInvariant();
                // Up and down tokens are written as "Down/Up", and left and right tokens as
                // "Left/Right"; other tokens are written unchanged.
                string value = axis.StartsWith("up") || axis.StartsWith("down") ? "Down/Up"
                    : axis.StartsWith("left") || axis.StartsWith("righ") ? "Left/Right" : action.Token;
                text.Append(action.Name.StartsWith("th") ? "throttle" : "steer").Append(" {\n");
                text.Append($"   - {word,-10} {value}\n").Append("}\n");
                // The row after this one is skipped so that its block isn't written a second time.
                index++;   // the pair's other half writes the same two lines
                continue;
            }

            Block(text, action.Name, action);
            // Glance bindings are also written under their track and overview names.
            if (GlanceCopies.TryGetValue(action.Name, out string[] copies))
                foreach (string copy in copies) Block(text, copy, action);
        }

        string inputDef = I76Files.Root("INPUT.DEF");
        try
        {
            // INPUT.DEF is appended after the player's blocks, so input.map carries both.
            if (File.Exists(inputDef)) text.Append(File.ReadAllText(inputDef));
            // The save folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(InputMap));
            File.WriteAllText(InputMap, text.ToString());
        }
        catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
        {
            // A failed write leaves the previous input.map as it was.
            Debug.LogWarning($"NitroControlConfig: {InputMap} could not be written: {exception.Message}");
        }
    }

    private static void Block(System.Text.StringBuilder text, string name, Action action)
    {
        string word = DeviceWords[action.Type];
        text.Append(name).Append(" {\n");
        text.Append($"   + {word,-10} {action.Token}\n");
        // Key bindings also get "-" lines for Shift and Control, except when the key itself is one
        // of those.
        if (action.Type == Keyboard && action.Token != "Control" && action.Token != "Shift")
            text.Append("\t- Keyboard\tShift\n\t- Keyboard\tControl\n");
        text.Append("}\n");
    }

    // The drop-down: the mouse's section, then each joystick's, then the keyboard's.
    private readonly List<(int, string, string)> pickItems = new List<(int, string, string)>();  // kind, token, display
    private Action pickRow;
    /// <summary>
    /// Static, so the scroll position survives across openings and screen instances alike.
    /// </summary>
    private static int pickFirst;   // the list the player last scrolled to, kept across openings

    private void OpenPick(Action row, bool axes)
    {
        pickRow = row;
        pickItems.Clear();
        pickItems.Add((0, null, "-- Mouse --"));
        foreach (var (token, name) in MouseButtons) pickItems.Add((Mouse, token, name));
        if (axes)
            foreach (var (token, name) in MouseAxes) pickItems.Add((Mouse, token, name));
        var joysticks = I76Joystick.All;
        // Joysticks are listed from the last to the first.
        for (int stick = joysticks.Count - 1; stick >= 0; stick--)
        {
            // Each joystick's buttons, then its hat's directions, then its axes.
            pickItems.Add((0, null, "-- Joystick --"));
            int buttons = I76Joystick.Buttons(joysticks[stick]).Count;
            for (int button = 1; button <= buttons; button++)
                pickItems.Add((Joystick, "Button" + button,
                    $"Button {button}"));
            if (I76Joystick.HasHat(joysticks[stick]))
                for (int hat = 0; hat < 4; hat++)
                    pickItems.Add((Joystick, I76Joystick.HatTokens[hat], HatDisplays[hat]));
            if (axes)
                foreach (string token in I76Joystick.Axes(joysticks[stick]))
                    pickItems.Add((Joystick, token, JoystickDisplay(token)));
        }

        pickItems.Add((0, null, "-- Keyboard --"));
        foreach (var (token, description) in I76KeyNames.Keys()) pickItems.Add((Keyboard, token, description));

        // The saved position is clamped so that it never points past a shorter list.
        if (pickItems.Count <= pickFirst) pickFirst = pickItems.Count - 1;
        var control = NitroListPopup.Control;
        control.Frame = 15;
        pick = new NitroListPopup(Shell, control, pickItems.Count,
            i => pickItems[i].Item3, pickFirst, OnPick, i => pickItems[i].Item1 == 0, 17);   // heading lines can't be picked
    }

    private void OnPick(int index)
    {
        // The scroll position is saved even when nothing was picked, since index is negative then.
        pickFirst = pick?.First ?? pickFirst;
        if (index >= 0) Pick(pickRow, pickItems[index].Item1, pickItems[index].Item2);
    }

    private void ClosePick()
    {
        pick?.Close();
        pick = null;
        // The list covered the glyphs, so they are rebuilt.
        DrawRows();   // the glyphs are rebuilt objects
    }

    // A picked token: another row holding it is cleared first; an axis picked for a throttle or steer
    // row fills the whole pair.
    private void Pick(Action row, int type, string token)
    {
        foreach (var action in actions)
            if (action != row && action.Type == type && string.Equals(action.Token, token, StringComparison.OrdinalIgnoreCase))
                Clear(action);

        int rowIndex = Array.IndexOf(actions, row);
        // A pick on a pair half whose axis row holds a stick or mouse axis takes that axis off the
        // whole pair first, so SaveMap writes the half's own block instead of the axis.
        if (rowIndex >= ThrottleUp && rowIndex <= SteerRight && rowIndex != Steer
            && actions[rowIndex <= ThrottleDown ? Throttle : Steer].Type > Keyboard)
        {
            int axis = rowIndex <= ThrottleDown ? Throttle : Steer;
            Clear(actions[axis]);
            Clear(actions[axis + ThrottleUp]);
            Clear(actions[axis + ThrottleDown]);
        }
        // A token containing "/" or a known stick axis, picked on a pair-half row, binds the whole
        // pair to the axis.
        if ((token.Contains("/") || (type == Joystick && Array.Exists(I76Joystick.AxisTokens, t => t.Equals(token, StringComparison.OrdinalIgnoreCase))))
            && rowIndex >= ThrottleUp && rowIndex <= SteerRight)
            BindAxis(rowIndex <= ThrottleDown ? Throttle : Steer, type, token);
        else Bind(row, type, token);
    }

    private sealed class Action
    {
        public string Name;
        public int Type;
        public int X0;
        public int X1;
        public int Y0;
        public int Y1;
        public int TextX;
        public bool Shown;
        public ShellImage Glyph;
        public string Token = "";
        public string Display = "";

        /// <summary>
        /// The edges are exclusive, the same as the button hit test.
        /// </summary>
        public bool Contains(int x, int y) => X0 < x && x < X1 && Y0 < y && y < Y1;
    }
}
