// Stand-in for Unity: the Input System's devices (UnityEngine.InputSystem). A keyboard and a mouse
// are always there, their state set by the player (SetKey, SetPosition, SetButton, AddScroll) and
// taken in once a frame by InputSystem.Update(); no gamepad or joystick is ever connected.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        internal readonly List<InputControl> m_children = new List<InputControl>();
        private readonly InputControl m_parent;

        internal InputControl(string p_name, string p_layout, InputControl p_parent, string p_displayName = null)
        {
            name = p_name;
            layout = p_layout;
            displayName = p_displayName ?? p_name;
            m_parent = p_parent;
            p_parent?.m_children.Add(this);
        }

        public string name { get; }
        public string layout { get; }
        public string displayName { get; }
        public InputDevice device => this as InputDevice ?? m_parent?.device;
        public string path => (m_parent == null ? "" : m_parent.path) + "/" + name;

        public InputControl TryGetChildControl(string p_path)
        {
            InputControl control = this;
            foreach (string part in p_path.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                control = control.m_children.Find(c => string.Equals(c.name, part, StringComparison.OrdinalIgnoreCase));
                if (control == null)
                    return null;
            }
            return control;
        }

        public virtual float EvaluateMagnitude() => 0f;

        public bool IsPressed(float buttonPressPoint = 0)
        {
            return EvaluateMagnitude() >= (buttonPressPoint > 0f ? buttonPressPoint : ButtonControl.DefaultPressPoint);
        }

        // Takes in the state set since the last frame.
        internal virtual void Latch()
        {
            foreach (InputControl child in m_children)
                child.Latch();
        }
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal InputControl(string p_name, string p_layout, InputControl p_parent, string p_displayName = null)
            : base(p_name, p_layout, p_parent, p_displayName)
        {
        }

        public abstract TValue ReadValue();
    }

    public class InputDevice : InputControl
    {
        internal InputDevice(string p_layout) : base(p_layout, p_layout, null)
        {
        }

        public bool added { get; internal set; }
    }

    public class Keyboard : InputDevice
    {
        private readonly KeyControl[] m_keys;

        /// <summary>
        /// This keyboard is always present and current here, unlike Unity, where Keyboard.current
        /// is null while no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard { added = true };

        internal Keyboard() : base("Keyboard")
        {
            m_keys = new KeyControl[(int)Key.OEM5];
            for (int i = 0; i < m_keys.Length; i++)
            {
                Key key = (Key)(i + 1);
                m_keys[i] = new KeyControl(ControlName(key), this, key, DisplayName(key));
            }
            shiftKey = new ButtonControl("shift", this, "Shift");
            ctrlKey = new ButtonControl("ctrl", this, "Control");
            altKey = new ButtonControl("alt", this, "Alt");
            anyKey = new AnyKeyControl("anyKey", this);
        }

        public IReadOnlyList<KeyControl> allKeys => m_keys;
        public AnyKeyControl anyKey { get; }
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }

        public KeyControl this[Key key]
        {
            get
            {
                if (key <= Key.None || key > Key.OEM5)
                    throw new ArgumentOutOfRangeException(nameof(key));
                return m_keys[(int)key - 1];
            }
        }

        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl backquoteKey => this[Key.Backquote];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl pKey => this[Key.P];
        public KeyControl qKey => this[Key.Q];
        public KeyControl vKey => this[Key.V];
        public KeyControl xKey => this[Key.X];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl pauseKey => this[Key.Pause];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl f1Key => this[Key.F1];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl f4Key => this[Key.F4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];

        /// <summary>Holds or lets go of a key; seen from the next InputSystem.Update().</summary>
        public void SetKey(Key p_key, bool p_down)
        {
            this[p_key].m_raw = p_down ? 1f : 0f;
        }

        internal override void Latch()
        {
            shiftKey.m_raw = Math.Max(this[Key.LeftShift].m_raw, this[Key.RightShift].m_raw);
            ctrlKey.m_raw = Math.Max(this[Key.LeftCtrl].m_raw, this[Key.RightCtrl].m_raw);
            altKey.m_raw = Math.Max(this[Key.LeftAlt].m_raw, this[Key.RightAlt].m_raw);
            anyKey.m_raw = 0f;
            foreach (KeyControl key in m_keys)
                anyKey.m_raw = Math.Max(anyKey.m_raw, key.m_raw);
            base.Latch();
        }

        private static string ControlName(Key p_key)
        {
            string text = p_key.ToString();
            if (text.StartsWith("Digit", StringComparison.Ordinal))
                return text.Substring(5);
            if (text.StartsWith("OEM", StringComparison.Ordinal))
                return text;
            return char.ToLowerInvariant(text[0]) + text.Substring(1);
        }

        private static string DisplayName(Key p_key)
        {
            switch (p_key)
            {
                case Key.Backquote: return "`";
                case Key.Quote: return "'";
                case Key.Semicolon: return ";";
                case Key.Comma: return ",";
                case Key.Period: return ".";
                case Key.Slash: return "/";
                case Key.Backslash: return "\\";
                case Key.LeftBracket: return "[";
                case Key.RightBracket: return "]";
                case Key.Minus: return "-";
                case Key.Equals: return "=";
                case Key.LeftCtrl: return "Left Control";
                case Key.RightCtrl: return "Right Control";
                case Key.LeftMeta: return "Left System";
                case Key.RightMeta: return "Right System";
                case Key.Pause: return "Pause/Break";
                case Key.NumpadDivide: return "Numpad /";
                case Key.NumpadMultiply: return "Numpad *";
                case Key.NumpadPlus: return "Numpad +";
                case Key.NumpadMinus: return "Numpad -";
                case Key.NumpadPeriod: return "Numpad .";
                case Key.NumpadEquals: return "Numpad =";
            }
            string text = p_key.ToString();
            if (text.StartsWith("Digit", StringComparison.Ordinal))
                return text.Substring(5);
            if (text.StartsWith("OEM", StringComparison.Ordinal) || (text[0] == 'F' && text.Length > 1 && char.IsDigit(text[1])))
                return text;
            // Words of the name apart: "LeftArrow" reads "Left Arrow", "Numpad7" reads "Numpad 7".
            StringBuilder words = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (i > 0 && (char.IsUpper(text[i]) || (char.IsDigit(text[i]) && !char.IsDigit(text[i - 1]))))
                    words.Append(' ');
                words.Append(text[i]);
            }
            return words.ToString();
        }
    }

    public class Pointer : InputDevice
    {
        internal Pointer(string p_layout) : base(p_layout)
        {
            position = new Vector2Control("position", this, "Position");
            delta = new DeltaControl("delta", this, "Delta");
        }

        public Vector2Control position { get; }
        public DeltaControl delta { get; }
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// This mouse is always present and current here, unlike Unity, where Mouse.current is null
        /// while no mouse is connected.
        /// </summary>
        public static Mouse current { get; } = new Mouse { added = true };

        internal Mouse() : base("Mouse")
        {
            scroll = new DeltaControl("scroll", this, "Scroll");
            leftButton = new ButtonControl("leftButton", this, "Left Button");
            rightButton = new ButtonControl("rightButton", this, "Right Button");
            middleButton = new ButtonControl("middleButton", this, "Middle Button");
        }

        public DeltaControl scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        /// <summary>Moves the pointer (screen pixels, origin bottom left); seen from the next InputSystem.Update().</summary>
        public void SetPosition(Vector2 p_position)
        {
            position.x.m_raw = p_position.x;
            position.y.m_raw = p_position.y;
        }

        /// <summary>Holds or lets go of a button: 0 left, 1 right, 2 middle.</summary>
        public void SetButton(int p_button, bool p_down)
        {
            ButtonControl button = p_button == 0 ? leftButton : p_button == 1 ? rightButton : middleButton;
            button.m_raw = p_down ? 1f : 0f;
        }

        /// <summary>Turns the wheel; the sum is read for one frame.</summary>
        public void AddScroll(Vector2 p_scroll)
        {
            scroll.x.m_raw += p_scroll.x;
            scroll.y.m_raw += p_scroll.y;
        }

        public void WarpCursorPosition(Vector2 p_position)
        {
            position.x.m_raw = position.x.m_value = p_position.x;
            position.y.m_raw = position.y.m_value = p_position.y;
        }

        internal override void Latch()
        {
            delta.x.m_raw = position.x.m_raw - position.x.m_value;
            delta.y.m_raw = position.y.m_raw - position.y.m_value;
            base.Latch();
            scroll.x.m_raw = 0f;
            scroll.y.m_raw = 0f;
        }
    }

    public class Gamepad : InputDevice
    {
        private static readonly List<Gamepad> s_all = new List<Gamepad>();

        /// <summary>
        /// Here this is always null and the list stays empty, so gamepad input never arrives; Unity
        /// returns the last used gamepad and lists each connected one.
        /// </summary>
        public static Gamepad current => null;
        public static IReadOnlyList<Gamepad> all => s_all;

        internal Gamepad() : base("Gamepad")
        {
            leftStick = new StickControl("leftStick", this, "Left Stick");
            rightStick = new StickControl("rightStick", this, "Right Stick");
            dpad = new DpadControl("dpad", this, "D-Pad");
            leftTrigger = new ButtonControl("leftTrigger", this, "Left Trigger");
            rightTrigger = new ButtonControl("rightTrigger", this, "Right Trigger");
            buttonSouth = new ButtonControl("buttonSouth", this, "Button South");
            buttonEast = new ButtonControl("buttonEast", this, "Button East");
            buttonWest = new ButtonControl("buttonWest", this, "Button West");
            buttonNorth = new ButtonControl("buttonNorth", this, "Button North");
            leftShoulder = new ButtonControl("leftShoulder", this, "Left Shoulder");
            rightShoulder = new ButtonControl("rightShoulder", this, "Right Shoulder");
            selectButton = new ButtonControl("select", this, "Select");
            startButton = new ButtonControl("start", this, "Start");
            leftStickButton = new ButtonControl("leftStickPress", this, "Left Stick Press");
            rightStickButton = new ButtonControl("rightStickPress", this, "Right Stick Press");
        }

        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
    }

    public class Joystick : InputDevice
    {
        private static readonly List<Joystick> s_all = new List<Joystick>();

        /// <summary>
        /// Here this is always null and the list stays empty, unlike Unity, which returns the last
        /// used joystick and lists each connected one.
        /// </summary>
        public static Joystick current => null;
        public static IReadOnlyList<Joystick> all => s_all;

        internal Joystick() : base("Joystick")
        {
            stick = new StickControl("stick", this, "Stick");
            trigger = new ButtonControl("trigger", this, "Trigger");
        }

        public StickControl stick { get; }
        public AxisControl twist => null;
        public ButtonControl trigger { get; }
    }

    public static class InputSystem
    {
        /// <summary>
        /// Only these two devices are listed here, unlike Unity, whose list holds every device
        /// added at run time.
        /// </summary>
        private static readonly InputDevice[] s_devices = { Keyboard.current, Mouse.current };

        public static IReadOnlyList<InputDevice> devices => s_devices;

        /// <summary>Takes in the state set since the last call: one call a frame, before the frame's scripts run.</summary>
        public static void Update()
        {
            // Here nothing is taken in unless this is called, unlike Unity, which by default
            // updates input by itself each frame.
            foreach (InputDevice device in s_devices)
                device.Latch();
        }

        /// <summary>The control at a path such as "&lt;Keyboard&gt;/a" or "/Mouse/leftButton", or null.</summary>
        public static InputControl FindControl(string path)
        {
            // Here only a device layout, with "Pointer" matching any Pointer, followed by child
            // names compared without case, is understood; Unity's paths also take wildcards,
            // usages and layouts derived from the one named.
            if (string.IsNullOrEmpty(path))
                return null;
            string[] parts = path.Split('/', 2, StringSplitOptions.RemoveEmptyEntries);
            string deviceName = parts[0].Trim('<', '>');
            foreach (InputDevice device in s_devices)
            {
                if (!string.Equals(device.layout, deviceName, StringComparison.OrdinalIgnoreCase)
                    && !(deviceName == "Pointer" && device is Pointer))
                    continue;
                return parts.Length < 2 ? device : device.TryGetChildControl(parts[1]);
            }
            return null;
        }
    }

    public static class InputControlPath
    {
        [Flags]
        public enum HumanReadableStringOptions
        {
            None = 0,
            OmitDevice = 1 << 1,
            UseShortNames = 1 << 2
        }

        /// <summary>"&lt;Keyboard&gt;/leftArrow" reads "Left Arrow [Keyboard]".</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None,
            InputControl control = null)
        {
            if (string.IsNullOrEmpty(path))
                return "";
            string[] parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            string device = parts[0].Trim('<', '>');
            InputControl found = control ?? InputSystem.FindControl(path);
            StringBuilder text = new StringBuilder();
            if (found != null && parts.Length > 1)
            {
                // UseShortNames is ignored here, unlike Unity, which then gives a control's short
                // display name where it has one.
                text.Append(found.displayName);
            }
            else
            {
                for (int i = 1; i < parts.Length; i++)
                    text.Append(i > 1 ? "/" : "").Append(parts[i]);
            }
            if ((options & HumanReadableStringOptions.OmitDevice) == 0)
                text.Append(" [").Append(device).Append(']');
            return text.ToString();
        }
    }
}
