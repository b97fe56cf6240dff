// Stand-in for Unity: the legacy Input class, read from the Input System's keyboard.
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        Escape = 27,
        Space = 32,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key)
        {
            // Here a key code outside this short table gives false, unlike Unity, which reports
            // every key code.
            Key pressed = KeyOf(key);
            return pressed != Key.None && Keyboard.current[pressed].wasPressedThisFrame;
        }

        private static Key KeyOf(KeyCode p_key)
        {
            switch (p_key)
            {
                case KeyCode.Return: return Key.Enter;
                case KeyCode.Escape: return Key.Escape;
                case KeyCode.Space: return Key.Space;
                case KeyCode.KeypadEnter: return Key.NumpadEnter;
                case KeyCode.UpArrow: return Key.UpArrow;
                case KeyCode.DownArrow: return Key.DownArrow;
                case KeyCode.RightArrow: return Key.RightArrow;
                case KeyCode.LeftArrow: return Key.LeftArrow;
                case KeyCode.Home: return Key.Home;
                case KeyCode.End: return Key.End;
                case KeyCode.PageUp: return Key.PageUp;
                case KeyCode.PageDown: return Key.PageDown;
            }
            return Key.None;
        }
    }
}
