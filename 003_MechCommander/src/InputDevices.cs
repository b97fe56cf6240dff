using System.Collections.Generic;

/// <summary>
/// The input devices as the legacy input maps name them: device 0 is the keyboard, its buttons
/// in scan-code port order, device 1 the mouse. Joysticks are bound by path, not listed here.
/// </summary>
public static class InputDevices
{
    private static readonly List<InputDeviceInfo> s_devices = new List<InputDeviceInfo>();

    /// <summary>The keyboard's button names by port; ports 89 to 92 and 103 to 110 have no key.</summary>
    private static readonly string[] KeyNames = BuildKeyNames();

    /// <summary>Lists the devices; the list is kept until p_rescan asks for it again.</summary>
    public static void Enumerate(bool p_rescan)
    {
        if (s_devices.Count > 0 && !p_rescan)
            return;
        s_devices.Clear();
        s_devices.Add(new InputDeviceInfo
        {
            ShortName = "keyboard", DisplayName = "Keyboard", MatchName = "Keyboard",
            ButtonCount = KeyNames.Length, ButtonNames = KeyNames, ButtonShortNames = KeyNames,
            AxisNames = new string[0], AxisShortNames = new string[0]
        });
        string[] axes = { "Left/Right", "Down/Up" };
        string[] buttons = { "leftbtn", "rightbtn", "middlebtn" };
        s_devices.Add(new InputDeviceInfo
        {
            ShortName = "mouse", DisplayName = "Mouse", MatchName = "Mouse",
            AxisCount = axes.Length, AxisNames = axes, AxisShortNames = axes,
            ButtonCount = buttons.Length, ButtonNames = buttons, ButtonShortNames = buttons
        });
    }

    /// <summary>The device at that index, or null.</summary>
    public static InputDeviceInfo Get(int p_index)
    {
        return p_index >= 0 && p_index < s_devices.Count ? s_devices[p_index] : null;
    }

    private static string[] BuildKeyNames()
    {
        string[] core =
        {
            "esc", "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "-", "=", "backspace", "tab",
            "q", "w", "e", "r", "t", "y", "u", "i", "o", "p", "[", "]", "enter", "ctrl",
            "a", "s", "d", "f", "g", "h", "j", "k", "l", ";", "'", "`", "shift", "\\",
            "z", "x", "c", "v", "b", "n", "m", ",", ".", "/", "rshift", "pad*", "alt", "space", "capslock",
            "f1", "f2", "f3", "f4", "f5", "f6", "f7", "f8", "f9", "f10", "numlock", "scrolllock",
            "pad7", "pad8", "pad9", "pad-", "pad4", "pad5", "pad6", "pad+", "pad1", "pad2", "pad3", "pad0", "pad.",
            "printscreen", "padenter", "oem1", "f11", "f12", "pad/"
        };
        string[] names = new string[113];
        core.CopyTo(names, 0);
        string[] extended = { "home", "up", "pgup", "left", "right", "end", "down", "pgdn", "insert", "delete" };
        extended.CopyTo(names, 93);
        names[111] = "rctrl";
        names[112] = "ralt";
        return names;
    }
}
