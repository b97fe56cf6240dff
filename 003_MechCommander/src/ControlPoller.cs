using System;
using System.Collections.Generic;
using Demech2;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Key = UnityEngine.InputSystem.Key;

/// <summary>
/// Polls the controls bound in the input map each frame and dispatches game keys on their press edge.
/// </summary>
public static class ControlPoller
{
    /// <summary>
    /// Cuts off small stick drift around the center and rescales the rest, so a tilt still starts at zero.
    /// </summary>
    const float DeadZone = 0.125f;

    static int frameMods;
    static double nextResolve;

    /// <summary>
    /// The virtual mouse cursor an axis reads. Centered when the bindings load, so an untouched axis goes out as 0.
    /// </summary>
    static Vector2 mousePosition;

    /// <summary>
    /// Registers every bound slot of every action with the input map and resolves the controls.
    /// </summary>
    public static void LoadBindings()
    {
        // Centering makes both mouse position axes read 0 until the mouse moves.
        mousePosition = new Vector2(Screen.width / 2f, Screen.height / 2f);
        frameMods = 0;
        Dictionary<string, ControlBindings.ActionBindings> bindings = ControlBindings.Current;
        foreach (ControlBindings.Action action in ControlBindings.Actions)
        {
            ControlBindings.ActionBindings actionBindings = ControlBindings.Get(bindings, action);
            foreach (ControlBindings.Binding slot in actionBindings.slots)
            {
                if (slot == null || slot.IsEmpty)
                {
                    continue;
                }

                // Axis slots are registered with no modifiers, so modifiers never gate an axis.
                InputMap.InputSource input = InputMap.AddInput(slot.path, action.Kind == ControlBindings.Kind.Axis ? 0 : slot.mods);
                if (action.Kind == ControlBindings.Kind.Axis)
                {
                    InputMap.BindAxis(action.Channels, input, actionBindings.invert);
                }
                else
                {
                    InputMap.BindButton(action.Channels, action.GameKey, input);
                }
            }
        }

        ResolveInputs();
    }

    static void ResolveInputs()
    {
        foreach (InputMap.InputSource input in InputMap.Inputs)
        {
            InputControl control = input.Control as InputControl;
            // A control is looked up again when it was never found or its device has been removed.
            if (control == null || !control.device.added)
            {
                input.Control = ControlBindings.Resolve(input.Path);
            }
        }

        // Missing controls are retried once a second, not every frame.
        nextResolve = Time.unscaledTimeAsDouble + 1d;
    }

    /// <summary>
    /// Samples every bound input once per frame, re-resolving missing controls once a second.
    /// </summary>
    public static void PollFrame()
    {
        if (!InputMap.Loaded)
        {
            return;
        }

        if (Time.unscaledTimeAsDouble >= nextResolve)
        {
            ResolveInputs();
        }

        bool blocking = DevConsole.Blocking;
        // While the console blocks input, the wheel, the modifiers and every live control read as
        // idle.
        float wheelMotion = blocking ? 0f : PollMouseMotion();
        frameMods = blocking ? 0 : ControlBindings.ModsHeld();
        foreach (InputMap.InputSource input in InputMap.Inputs)
        {
            InputControl control = input.Control as InputControl;
            bool live = !blocking && control != null && control.device.added;

            if (input.Path == "<Mouse>/scroll/up")
            {
                // Wheel binds are never held; they only tap on the frame the wheel turns that way.
                input.FrameDown = false;
                input.FrameTapped = wheelMotion > 0f;
            }
            else if (input.Path == "<Mouse>/scroll/down")
            {
                input.FrameDown = false;
                input.FrameTapped = wheelMotion < 0f;
            }
            else
            {
                input.FrameDown = live && control.IsPressed();
                input.FrameTapped = live && control is ButtonControl button && button.wasPressedThisFrame;
            }

            // Once set, Tapped stays true; this loop never clears it.
            input.Tapped = input.Tapped || input.FrameTapped;
            // Only axis controls carry a value; buttons that are axis controls also read 0 or 1
            // here.
            input.FrameValue = live && control is AxisControl axis ? axis.ReadValue() : 0f;
        }
    }

    /// <summary>
    /// Game keys are sampled per frame while a lockstep session hosts, joins or records.
    /// </summary>
    public static bool KeysPerFrame
    {
        get
        {
            return Lockstep.Current == Lockstep.Mode.Host
                || Lockstep.Current == Lockstep.Mode.Joiner
                || Lockstep.Current == Lockstep.Mode.Record;
        }
    }

    /// <summary>
    /// True while the local machine is lost in a live network match that is not a movie playback.
    /// Space then picks the next player to watch, Ctrl+Q quits.
    /// </summary>
    public static bool DeadInMatch
    {
        get { return NetMatch.Active && Debris.g_localMechLost && !Lockstep.Movie; }
    }

    static void PollDeadKeys()
    {
        bool space = false;
        bool quit = false;
        // Every keyboard alive, not just the one the firing bindings are on.
        foreach (InputDevice device in InputSystem.devices)
        {
            if (!(device is Keyboard keyboard) || !device.added)
            {
                continue;
            }

            space = space || keyboard.spaceKey.wasPressedThisFrame;
            quit = quit || (keyboard.qKey.wasPressedThisFrame && keyboard.ctrlKey.isPressed);
        }

        // Quitting wins over spectating when both keys come in the same frame.
        if (quit)
        {
            MissionEnd.Quit();
            return;
        }

        // Cycling the watched player only happens when regeneration is off or the local side is a
        // spectator.
        if (space && (!NetMatchDriver.Regenerate || NetMatchDriver.Spectator))
        {
            Eyepoint.CycleTrackedPlayer(true, false);
        }
    }

    /// <summary>
    /// Dispatches every newly held key against the game keys of the current state,
    /// unless a menu holds its latch first.
    /// </summary>
    public static void PollGameKeys()
    {
        bool ready = InputMap.Loaded;
        if (ready && DeadInMatch)
        {
            PollDeadKeys();
            return;
        }

        // Space on the mission end screen runs game key 79
        if (ready && MissionEnd.Ended
            && Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame)
        {
            // This runs before the KeysPerFrame check, so space works on the end screen even
            // outside a lockstep session.
            GameKeys.RunGameKey(79);
        }

        if (!ready || !KeysPerFrame)
        {
            return;
        }

        // All binds this frame are judged against the same modifier set that PollFrame sampled.
        int mods = frameMods;
        foreach (InputMap.GameKeyBinding binding in InputMap.GameKeyBindings)
        {
            bool held = Pressed(binding.Input, mods, true);
            // A game key fires once on the frame the input becomes held, not on every frame it
            // stays down.
            bool edge = held && !binding.FrameHeld;
            // FrameHeld is updated even when the key is not dispatched, so a key held across a
            // menu or disabled input does not fire later when it is released.
            binding.FrameHeld = held;
            if (edge && InputMap.GameplayInputEnabled && !MenuKeys.KeyTaken(binding.Input.Control as InputControl))
            {
                GameKeys.RunGameKey(binding.Action);
            }
        }
    }

    /// <summary>
    /// Whether the input is held or was tapped, with its modifiers met under the modifiers held this frame.
    /// </summary>
    public static bool Pressed(InputMap.InputSource p_input)
    {
        return Pressed(p_input, frameMods);
    }

    static bool Pressed(InputMap.InputSource p_input, int p_mods, bool p_frame = false)
    {
        InputControl control = p_input.Control as InputControl;
        // The per-frame path checks only this frame's tap, while the other path also sees taps
        // gathered in Tapped.
        if (!p_input.FrameDown && !(p_frame ? p_input.FrameTapped : p_input.Tapped))
        {
            return false;
        }

        // Wheel inputs have no control of their own and pass on their tap alone; any other input
        // without a control is never pressed.
        if (control == null)
        {
            if (p_input.Path != "<Mouse>/scroll/up" && p_input.Path != "<Mouse>/scroll/down")
            {
                return false;
            }
        }
        else if (control.device is Keyboard
                 && CheatCodes.Entering)
        {
            return false;
        }

        // The held modifiers, minus the modifier bit of this control itself, so a modifier key
        // never counts as its own modifier.
        int drop = p_mods & ~ControlBindings.ModOfControl(control);
        // Every modifier the bind asks for must be among the remaining held ones.
        if ((p_input.Mods & ~drop) != 0)
        {
            return false;
        }

        // A bind yields to a sibling bind that adds a modifier,
        // when every bit of that sibling is met
        foreach (InputMap.InputSource candidate in p_input.Siblings)
        {
            // For example, with Ctrl held, a plain bind yields to a Ctrl bind on the same sibling
            // set, while a Ctrl+Shift bind is not met and does not take over.
            if (candidate != p_input && ControlBindings.YieldsTo(p_input.Mods, candidate.Mods, drop))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The signed value an axis bind moves its stick by, in 1/65536 of full deflection.
    /// </summary>
    public static int AxisValue(InputMap.InputSource p_input)
    {
        float value;
        if (p_input.Path == "<Mouse>/position/x")
        {
            // The cursor x maps 0 to -1, mid screen to 0 and the right edge to +1. The Max avoids
            // a division by zero on a zero-size screen.
            value = mousePosition.x * 2f / Math.Max(Screen.width, 1) - 1f;
        }
        else if (p_input.Path == "<Mouse>/position/y")
        {
            // Here y = 0 gives +1 and y = screen height gives -1.
            value = 1f - mousePosition.y * 2f / Math.Max(Screen.height, 1);
        }
        else if (!(p_input.Control is AxisControl axis) || !axis.device.added)
        {
            return 0;
        }
        else
        {
            value = p_input.FrameValue;
            if (axis is ButtonControl)
            {
                // a key or button reads 0 or 1, but it stands for the whole stick
                value = value * 2f - 1f;
            }

            // The dead zone is taken off the magnitude and the rest is stretched back to full
            // range. At 0.5 the result is (0.5 - 0.125) / 0.875 ≈ 0.43; at 0.1 it is 0, and at 1
            // it stays 1. The sign is put back afterwards, so both directions behave the same.
            float magnitude = Mathf.Max(0f, Mathf.Abs(value) - DeadZone) / (1f - DeadZone);
            value = Mathf.Sign(value) * magnitude;
        }

        // Full deflection becomes ±65536, so 0.5 gives 32768. The clamp keeps mouse and scaled
        // values inside that range.
        return (int)(Mathf.Clamp(value, -1f, 1f) * 65536f);
    }

    /// <summary>
    /// Moves the virtual cursor by this frame's mouse delta, kept on screen.
    /// </summary>
    /// <returns>The wheel motion this frame.</returns>
    static float PollMouseMotion()
    {
        Mouse mouse = Mouse.current;
        if (mouse == null)
        {
            return 0f;
        }

        float wheel = ControlBindings.WheelThisFrame();
        Vector2 delta = mouse.delta.ReadValue();
        mousePosition.x = Mathf.Clamp(mousePosition.x + delta.x, 0f, Screen.width);
        // Upward mouse motion lowers the cursor y, so this y grows downward.
        mousePosition.y = Mathf.Clamp(mousePosition.y - delta.y, 0f, Screen.height);
        return wheel;
    }

    /// <summary>
    /// Snaps the cursor back to mid screen on the axis a mouse position bind reads.
    /// </summary>
    public static void CenterAxis(InputMap.InputSource p_input)
    {
        if (p_input.Path == "<Mouse>/position/y")
        {
            mousePosition.y = Screen.height / 2f;
            return;
        }

        if (p_input.Path == "<Mouse>/position/x")
        {
            mousePosition.x = Screen.width / 2f;
        }
    }

    /// <summary>
    /// Places the cursor where a mouse position bind reads the given axis value.
    /// </summary>
    public static void MoveAxis(InputMap.InputSource p_input, int p_value)
    {
        float direction = Mathf.Clamp(p_value / 65536f, -1f, 1f);
        if (p_input.Path == "<Mouse>/position/x")
        {
            // This is the inverse of AxisValue for x: -1 puts the cursor at 0, +1 at the screen
            // width.
            mousePosition.x = (direction + 1f) * Screen.width / 2f;
            return;
        }

        if (p_input.Path == "<Mouse>/position/y")
        {
            // This is the inverse of AxisValue for y: +1 puts the cursor at 0, -1 at the screen
            // height.
            mousePosition.y = (1f - direction) * Screen.height / 2f;
        }
    }

    /// <summary>
    /// Clears the mouse's horizontal displacement before a fresh mouse-look,
    /// so the drag starts at rest.
    /// </summary>
    public static void CenterMouseX()
    {
        mousePosition.x = Screen.width / 2f;
    }

    /// <summary>
    /// How far the cursor sits from mid screen, scaled to [-range/2, +range/2] over the
    /// window width; the cursor is centered again afterwards.
    /// </summary>
    public static bool MouseTurn(InputMap.InputSource p_input, int p_range, int p_sign, out long p_turn)
    {
        p_turn = 0;
        if (p_input.Path != "<Mouse>/position/x")
        {
            return false;
        }

        float windowWidth = Math.Max(Screen.width, 1);
        // With width 800, x 600 and range 1000, the turn is 200 / 800 * 1000 * 65536 = 16384000,
        // then multiplied by p_sign. The cast happens before the sign is applied.
        p_turn = (long)((mousePosition.x - windowWidth / 2f) / windowWidth * p_range * 65536f) * p_sign;
        // Recentering makes each call return only the motion since the previous one.
        mousePosition.x = windowWidth / 2f;
        return true;
    }

    /// <summary>
    /// Maps a recorded keyboard key's ShortName back to a key, so
    /// a loaded keyboard state knows which key to turn.
    /// </summary>
    /// <param name="p_name">A ShortName such as "space" or "q".</param>
    /// <returns>The key, or Key.None.</returns>
    public static Key KeyOfShortName(string p_name)
    {
        InputDevices.Enumerate(false);
        InputDeviceInfo keyboard = InputDevices.Get(0);
        if (keyboard?.ButtonShortNames == null)
        {
            return Key.None;
        }

        // Ports past either table are skipped and end as Key.None.
        for (int i = 0; i < keyboard.ButtonShortNames.Length && i < KeyStateKeys.Length; i++)
        {
            // A leading '*' on a short name is ignored, and the match does not care about case.
            if (string.Equals(keyboard.ButtonShortNames[i]?.TrimStart('*'), p_name, StringComparison.OrdinalIgnoreCase))
            {
                return KeyStateKeys[i];
            }
        }

        return Key.None;
    }

    /// <summary>
    /// The UnityEngine.InputSystem.Key of each keyboard button port, in
    /// port order. Ports outside the table stay Key.None.
    /// </summary>
    static readonly Key[] KeyStateKeys = BuildKeyStateKeys();

    static Key[] BuildKeyStateKeys()
    {
        // There are 121 port slots. Slots that are not filled keep the default Key.None.
        Key[] keys = new Key[121];
        Key[] core = new[]
        {
            Key.Escape, Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0, Key.Minus, Key.Equals, Key.Backspace, Key.Tab, Key.Q, Key.W, Key.E, Key.R, Key.T, Key.Y, Key.U, Key.I, Key.O, Key.P, Key.LeftBracket, Key.RightBracket,
            Key.Enter, Key.LeftCtrl, Key.A, Key.S, Key.D, Key.F, Key.G, Key.H, Key.J, Key.K, Key.L, Key.Semicolon, Key.Quote, Key.Backquote, Key.LeftShift, Key.Backslash, Key.Z, Key.X, Key.C, Key.V, Key.B, Key.N, Key.M, Key.Comma, Key.Period, Key.Slash,
            Key.RightShift, Key.NumpadMultiply, Key.LeftAlt, Key.Space, Key.CapsLock, Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6, Key.F7, Key.F8, Key.F9, Key.F10, Key.NumLock, Key.ScrollLock, Key.Numpad7, Key.Numpad8, Key.Numpad9, Key.NumpadMinus,
            Key.Numpad4, Key.Numpad5, Key.Numpad6, Key.NumpadPlus, Key.Numpad1, Key.Numpad2, Key.Numpad3, Key.Numpad0, Key.NumpadPeriod, Key.PrintScreen, Key.NumpadEnter, Key.OEM1, Key.F11, Key.F12, Key.NumpadDivide,
        };

        // The core keys fill ports 0 upward in port order; the named ports below are set on their
        // own.
        Array.Copy(core, keys, core.Length);

        keys[93] = Key.Home;
        keys[94] = Key.UpArrow;
        keys[95] = Key.PageUp;
        keys[96] = Key.LeftArrow;
        keys[97] = Key.RightArrow;
        keys[98] = Key.End;
        keys[99] = Key.DownArrow;
        keys[100] = Key.PageDown;
        keys[101] = Key.Insert;
        keys[102] = Key.Delete;
        keys[111] = Key.RightCtrl;
        keys[112] = Key.RightAlt;
        return keys;
    }
}
