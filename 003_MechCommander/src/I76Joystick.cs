/*
 * Reads the attached joysticks and gamepads through the Input System and maps them to string
 * tokens used for control bindings. Devices are numbered from 1 in the order All builds them;
 * Index turns a binding word into that number and Device looks it up. Axis and Button read a
 * token's live value. Axes, Buttons and HasHat report what a device offers, and Capture reports
 * the token a player is pressing, for assigning a binding.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

// Joystick and gamepad devices and their mappable tokens: axes (Down/Up,
// Left/Right, Throttle, Rudder, 5thAxis, 6thAxis), hat directions and
// Button1..32.
public static class I76Joystick
{
    public static readonly string[] AxisTokens = { "Down/Up", "Left/Right", "Throttle", "Rudder", "5thAxis", "6thAxis" };
    public static readonly string[] HatTokens = { "HatUp", "HatRight", "HatDown", "HatLeft" };

    // Refreshed on every enumeration, joysticks first, then gamepads.
    private static readonly List<InputDevice> devices = new List<InputDevice>();
    /// <summary>
    /// All returns the same list instance each time and refills it in place, so a caller that keeps
    /// it sees it change on the next read.
    /// </summary>
    public static IReadOnlyList<InputDevice> All
    {
        get
        {
            devices.Clear();
            foreach (Joystick t_stick in Joystick.all)
            {
                devices.Add(t_stick);
            }
            foreach (Gamepad t_pad in Gamepad.all)
            {
                devices.Add(t_pad);
            }
            return devices;
        }
    }

    // The trailing number of a device word is its index; none reads as 1.
    public static int Index(string p_word)
    {
        // Walks back over trailing digits: "Joy12" leaves at on the '1' and parses 12, while
        // "Joy", "Joy0" or a run of digits too large for an int give 1.
        int at = p_word.Length;
        while (at > 0 && char.IsDigit(p_word[at - 1]))
        {
            at--;
        }
        int index;
        if (at >= p_word.Length || !int.TryParse(p_word.Substring(at), out index) || index <= 0)
        {
            return 1;
        }
        return index;
    }

    public static InputDevice Device(int p_index)
    {
        IReadOnlyList<InputDevice> all = All;
        if (p_index < 1 || p_index > all.Count)
        {
            return null;
        }
        // Index 1 is the first joystick, or the first gamepad when there are no joysticks.
        return all[p_index - 1];
    }

    // X/Y always; the auxiliary axes only when the device has them.
    public static List<string> Axes(InputDevice p_device)
    {
        // Down/Up and Left/Right are listed without checking Source.
        var axes = new List<string>(new[] { AxisTokens[0], AxisTokens[1] });
        for (int i = 2; i < AxisTokens.Length; i++)
        {
            if (Source(p_device, i) != null)
            {
                axes.Add(AxisTokens[i]);
            }
        }
        return axes;
    }

    /// <summary>
    /// p_axis follows the order of AxisTokens. For Down/Up the vertical stick value is negated, so
    /// a gamepad's left stick pushed up reads −1. A gamepad has no sixth axis and returns null for
    /// it. Its Throttle is the left trigger minus the right trigger, so pulling both cancels to 0.
    /// </summary>
    private static Func<float> Source(InputDevice p_device, int p_axis)
    {
        Gamepad pad = p_device as Gamepad;
        if (pad != null)
        {
            switch (p_axis)
            {
                case 0: return () => -pad.leftStick.y.ReadValue();
                case 1: return () => pad.leftStick.x.ReadValue();
                case 2: return () => pad.leftTrigger.ReadValue() - pad.rightTrigger.ReadValue();
                case 3: return () => -pad.rightStick.y.ReadValue();
                case 4: return () => pad.rightStick.x.ReadValue();
            }
            return null;
        }
        Joystick stick = p_device as Joystick;
        if (stick != null)
        {
            switch (p_axis)
            {
                case 0: return () => -stick.stick.y.ReadValue();
                case 1: return () => stick.stick.x.ReadValue();
                // Names are tried in order and the first child that is an AxisControl wins. If
                // none is found the result is null, which hides the axis from Axes and makes it
                // read 0 in Axis.
                case 2: return Named(stick, "throttle", "z", "slider");
                case 3: return stick.twist != null ? (Func<float>)(() => stick.twist.ReadValue()) : Named(stick, "rz");
                case 4: return Named(stick, "rx");
                case 5: return Named(stick, "ry");
            }
        }
        return null;
    }

    private static Func<float> Named(InputDevice p_device, params string[] p_names)
    {
        foreach (string t_name in p_names)
        {
            AxisControl axis = p_device.TryGetChildControl(t_name) as AxisControl;
            if (axis != null)
            {
                // The control is looked up once, and the closure keeps reading that same control.
                return () => axis.ReadValue();
            }
        }
        return null;
    }

    // Clamped to [-1, 1] and squared, keeping the sign.
    public static float Axis(InputDevice p_device, string p_token)
    {
        if (p_device == null)
        {
            return 0f;
        }
        int index = Array.FindIndex(AxisTokens, delegate(string t) { return t.Equals(p_token, StringComparison.OrdinalIgnoreCase); });
        if (index < 0 && p_token.Equals("HeadRoll", StringComparison.OrdinalIgnoreCase))
        {
            index = 2; // HeadRoll reads the throttle axis.
        }
        // Unknown tokens, and axes the device lacks, read 0.
        Func<float> source = index < 0 ? null : Source(p_device, index);
        if (source == null)
        {
            return 0f;
        }
        // Squaring softens small deflections: 0.5 reads 0.25 and −0.5 reads −0.25, while ±1 stays
        // ±1.
        float value = Math.Max(-1f, Math.Min(1f, source()));
        return value < 0f ? -value * value : value * value;
    }

    public static List<ButtonControl> Buttons(InputDevice p_device)
    {
        var buttons = new List<ButtonControl>();
        Gamepad pad = p_device as Gamepad;
        if (pad != null)
        {
            // Gamepad numbering is fixed: Button1 is the south face button, through Button10 for
            // the right stick press.
            buttons.AddRange(new[] { pad.buttonSouth, pad.buttonEast, pad.buttonWest, pad.buttonNorth,
                pad.leftShoulder, pad.rightShoulder, pad.selectButton, pad.startButton,
                pad.leftStickButton, pad.rightStickButton });
        }
        else
        {
            Joystick stick = p_device as Joystick;
            if (stick != null)
            {
                // With a trigger, the trigger becomes Button1 and button2 becomes Button2; without
                // one, button2 becomes Button1. Missing buttons are skipped, so the buttons after
                // a gap shift down.
                if (stick.trigger != null)
                {
                    buttons.Add(stick.trigger);
                }
                for (int i = 2; i <= 32; i++)
                {
                    ButtonControl button = stick.TryGetChildControl("button" + i) as ButtonControl;
                    if (button != null)
                    {
                        buttons.Add(button);
                    }
                }
            }
        }
        return buttons;
    }

    private static DpadControl Hat(InputDevice p_device)
    {
        Gamepad pad = p_device as Gamepad;
        if (pad != null)
        {
            return pad.dpad;
        }
        Joystick stick = p_device as Joystick;
        return stick != null ? stick.TryGetChildControl("hat") as DpadControl : null;
    }

    public static bool HasHat(InputDevice p_device)
    {
        return Hat(p_device) != null;
    }

    // Returns -1 when no single direction is held.
    public static int HatDirection(InputDevice p_device)
    {
        DpadControl hat = Hat(p_device);
        if (hat == null)
        {
            return -1;
        }
        bool up = hat.up.isPressed, right = hat.right.isPressed, down = hat.down.isPressed, left = hat.left.isPressed;
        // Each result matches an index in HatTokens. A direction counts only when neither
        // neighbouring direction is held, so up with right, a diagonal, gives -1.
        if (up && !left && !right)
        {
            return 0;
        }
        if (right && !up && !down)
        {
            return 1;
        }
        if (down && !left && !right)
        {
            return 2;
        }
        if (left && !up && !down)
        {
            return 3;
        }
        return -1;
    }

    // Hat tokens, or ButtonN counted from 1 in the order Buttons lists them.
    public static bool Button(InputDevice p_device, string p_token, bool p_pressedThisFrame)
    {
        if (p_device == null)
        {
            return false;
        }
        int hat = Array.FindIndex(HatTokens, delegate(string t) { return t.Equals(p_token, StringComparison.OrdinalIgnoreCase); });
        if (hat >= 0)
        {
            // The hat must point exactly this way. With p_pressedThisFrame the direction must also
            // have gone down this frame; without it, holding the direction is enough.
            if (HatDirection(p_device) != hat)
            {
                return false;
            }
            DpadControl dpad = Hat(p_device);
            ButtonControl direction = hat == 0 ? dpad.up : hat == 1 ? dpad.right : hat == 2 ? dpad.down : dpad.left;
            return !p_pressedThisFrame || direction.wasPressedThisFrame;
        }
        int number;
        // The text after the six letters of "Button" must parse as an int. "Button0", a number
        // past the device's button count or a non-number all give false.
        if (!p_token.StartsWith("Button", StringComparison.OrdinalIgnoreCase) || !int.TryParse(p_token.Substring(6), out number))
        {
            return false;
        }
        List<ButtonControl> buttons = Buttons(p_device);
        if (number < 1 || number > buttons.Count)
        {
            return false;
        }
        return p_pressedThisFrame ? buttons[number - 1].wasPressedThisFrame : buttons[number - 1].isPressed;
    }

    // With four axes and four buttons, a held hat direction wins, else the first held
    // button; otherwise exactly one of the first four buttons must be held.
    public static string Capture(InputDevice p_device)
    {
        if (p_device == null)
        {
            return null;
        }
        List<ButtonControl> buttons = Buttons(p_device);
        // A diagonal on the hat gives null rather than falling through to the buttons, and only
        // the first 31 buttons are scanned.
        if (Axes(p_device).Count >= 4 && buttons.Count >= 4)
        {
            int hat = HatDirection(p_device);
            if (hat < 0 && (Hat(p_device) == null || !(Hat(p_device).up.isPressed || Hat(p_device).down.isPressed
                || Hat(p_device).left.isPressed || Hat(p_device).right.isPressed)))
            {
                for (int i = 0; i < buttons.Count && i < 31; i++)
                {
                    if (buttons[i].isPressed)
                    {
                        return "Button" + (i + 1);
                    }
                }
                return null;
            }
            return hat < 0 ? null : HatTokens[hat];
        }
        // Smaller devices: with buttons 1 and 3 both held, count is 2 and nothing is captured, and
        // a button beyond the fourth is never captured here.
        int found = -1, count = 0;
        for (int i = 0; i < buttons.Count && i < 4; i++)
        {
            if (buttons[i].isPressed)
            {
                found = i;
                count++;
            }
        }
        return count == 1 ? "Button" + (found + 1) : null;
    }
}
