// Stand-in for Unity: the legacy Input class, read from the Input System's keyboard and mouse.
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325
    }

    public static class Input
    {
        public static Vector3 mousePosition => Mouse.current.position.ReadValue();

        public static bool GetKey(KeyCode key) => Button(key)?.isPressed ?? false;
        public static bool GetKeyDown(KeyCode key) => Button(key)?.wasPressedThisFrame ?? false;
        public static bool GetKeyUp(KeyCode key) => Button(key)?.wasReleasedThisFrame ?? false;
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);

        private static ButtonControl Button(KeyCode p_key)
        {
            switch (p_key)
            {
                case KeyCode.Mouse0: return Mouse.current.leftButton;
                case KeyCode.Mouse1: return Mouse.current.rightButton;
                case KeyCode.Mouse2: return Mouse.current.middleButton;
            }
            Key key = KeyOf(p_key);
            return key == Key.None ? null : Keyboard.current[key];
        }

        internal static Key KeyOf(KeyCode p_key)
        {
            if (p_key >= KeyCode.A && p_key <= KeyCode.Z)
                return Key.A + (p_key - KeyCode.A);
            if (p_key >= KeyCode.Alpha1 && p_key <= KeyCode.Alpha9)
                return Key.Digit1 + (p_key - KeyCode.Alpha1);
            if (p_key >= KeyCode.Keypad0 && p_key <= KeyCode.Keypad9)
                return Key.Numpad0 + (p_key - KeyCode.Keypad0);
            if (p_key >= KeyCode.F1 && p_key <= KeyCode.F12)
                return Key.F1 + (p_key - KeyCode.F1);
            switch (p_key)
            {
                case KeyCode.Alpha0: return Key.Digit0;
                case KeyCode.Backspace: return Key.Backspace;
                case KeyCode.Tab: return Key.Tab;
                case KeyCode.Return: return Key.Enter;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Space: return Key.Space;
                case KeyCode.Delete: return Key.Delete;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.Insert: return Key.Insert;
                case KeyCode.Home: return Key.Home;
                case KeyCode.End: return Key.End;
                case KeyCode.PageUp: return Key.PageUp;
                case KeyCode.PageDown: return Key.PageDown;
                case KeyCode.RightShift: return Key.RightShift;
                case KeyCode.LeftShift: return Key.LeftShift;
                case KeyCode.RightControl: return Key.RightCtrl;
                case KeyCode.LeftControl: return Key.LeftCtrl;
                case KeyCode.RightAlt: return Key.RightAlt;
                case KeyCode.LeftAlt: return Key.LeftAlt;
            }
            return Key.None;
        }
    }
}
