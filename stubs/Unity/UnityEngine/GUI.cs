// Stand-in for Unity: IMGUI. Nothing is drawn: each control gives back the value it was handed,
// but for the text field with the keyboard's focus, which takes the character typed, and the
// GUILayout controls a mouse press lands on (GUILayout.cs). Event.current is a repaint unless the
// player sets another event for the frame, or the keyboard's KeyDown when a key went down this
// frame, else the mouse's MouseDown or MouseUp when a button went down or up.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16
    }

    public class Event
    {
        private static Event s_current = new Event { type = EventType.Repaint };
        private static bool s_set;

        /// <summary>The event OnGUI handles: one the player set for this frame, else a repaint.</summary>
        public static Event current
        {
            get => s_current;
            set
            {
                s_current = value;
                s_set = true;
            }
        }

        // Before the frame's OnGUI: a repaint unless the player set an event since the last frame
        // or a key went down.
        internal static void NextFrame()
        {
            if (!s_set)
            {
                s_current = KeyDown() ?? MouseButton() ?? new Event { type = EventType.Repaint };
                // GUI coordinates: origin top left, y down.
                Vector2 pointer = Mouse.current.position.ReadValue();
                s_current.mousePosition = new Vector2(pointer.x, Screen.height - pointer.y);
            }
            s_set = false;
        }

        // The first key that went down this frame, as IMGUI's KeyDown: its code where KeyCode has
        // one, and the letter, digit or space it types.
        private static Event KeyDown()
        {
            Keyboard keyboard = Keyboard.current;
            foreach (KeyControl key in keyboard.allKeys)
            {
                if (!key.wasPressedThisFrame)
                    continue;
                Key k = key.keyCode;
                KeyCode code = k == Key.Enter ? KeyCode.Return : k == Key.NumpadEnter ? KeyCode.KeypadEnter
                    : Enum.TryParse(k.ToString(), out KeyCode named) ? named : KeyCode.None;
                char typed = k >= Key.A && k <= Key.Z ? (char)((keyboard.shiftKey.isPressed ? 'A' : 'a') + (k - Key.A))
                    : k >= Key.Digit1 && k <= Key.Digit0 ? "1234567890"[k - Key.Digit1] : k == Key.Space ? ' ' : '\0';
                return new Event { type = EventType.KeyDown, keyCode = code, character = typed };
            }
            return null;
        }

        // The first mouse button (left, right, middle) that went down, else up, this frame.
        private static Event MouseButton()
        {
            Mouse mouse = Mouse.current;
            ButtonControl[] buttons = { mouse.leftButton, mouse.rightButton, mouse.middleButton };
            for (int i = 0; i < buttons.Length; i++)
                if (buttons[i].wasPressedThisFrame || buttons[i].wasReleasedThisFrame)
                    return new Event { type = buttons[i].wasPressedThisFrame ? EventType.MouseDown : EventType.MouseUp, button = i };
            return null;
        }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public Vector2 delta { get; set; }
        public int button { get; set; }

        public void Use() => type = EventType.Used;
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            fixedHeight = other.fixedHeight;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            focused = Copy(other.focused);
        }

        public string name { get; set; } = "";
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public float fixedHeight { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        private static GUIStyleState Copy(GUIStyleState p_state) => new GUIStyleState { textColor = p_state.textColor };
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
    }

    public class TextEditor
    {
        public string text { get; set; } = "";

        public int cursorIndex { get; private set; }

        public void MoveTextEnd() => cursorIndex = text?.Length ?? 0;
    }

    public static class GUIUtility
    {
        private static readonly Dictionary<(Type, int), object> s_states = new Dictionary<(Type, int), object>();

        public static int keyboardControl { get; set; }

        public static object GetStateObject(Type t, int controlID)
        {
            if (!s_states.TryGetValue((t, controlID), out object state))
                s_states[(t, controlID)] = state = Activator.CreateInstance(t);
            return state;
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static GUISkin s_skin;
        private static string s_focused = "";
        private static string s_next = "";

        public static Color color { get; set; } = Color.white;
        public static int depth { get; set; }

        public static GUISkin skin
        {
            get => s_skin != null ? s_skin : s_skin = ScriptableObject.CreateInstance<GUISkin>();
            set => s_skin = value;
        }

        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static string TextField(Rect position, string text)
        {
            bool focused = s_next.Length > 0 && s_next == s_focused;
            s_next = "";
            Event key = Event.current;
            if (!focused || key.type != EventType.KeyDown || key.character == '\0')
                return text;
            key.Use();
            return text + key.character;
        }
        public static string TextArea(Rect position, string text, GUIStyle style) => text;

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static void BeginGroup(Rect position) { }
        public static void EndGroup() { }
        public static void DragWindow() { }

        public static void SetNextControlName(string name) => s_next = name ?? "";
        public static string GetNameOfFocusedControl() => s_focused;
        public static void FocusControl(string name) => s_focused = name ?? "";
    }

    public static partial class PlayerHost
    {
        static partial void BeforeOnGUI()
        {
            Event.NextFrame();
            GUILayout.NextFrame();
        }
    }
}
