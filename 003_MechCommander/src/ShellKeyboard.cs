using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// The keys typed at the shell, as characters in the order they came, for its text entry. The
/// shell reads the keyboard once a frame; Flush drops what nobody took. Backspace, Enter and
/// Escape come as '\b', '\r' and '\x1b'.
/// </summary>
public static class ShellKeyboard
{
    public const char Backspace = '\b', Enter = '\r', Escape = '\x1b';

    static readonly Queue<char> typed = new Queue<char>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() { typed.Clear(); }

    /// <summary>Takes this frame's key presses.</summary>
    public static void Read()
    {
        var keyboard = CheatCodes.GameKeyboard;
        if (keyboard == null) return;
        bool shift = keyboard.shiftKey.isPressed;
        for (var key = Key.A; key <= Key.Z; key++)
            if (keyboard[key].wasPressedThisFrame) typed.Enqueue((char)((shift ? 'A' : 'a') + (key - Key.A)));
        // Digit1 to Digit9 run in order, with Digit0 after them.
        for (var key = Key.Digit1; key <= Key.Digit0; key++)
            if (keyboard[key].wasPressedThisFrame) typed.Enqueue(key == Key.Digit0 ? '0' : (char)('1' + (key - Key.Digit1)));
        if (keyboard[Key.Space].wasPressedThisFrame) typed.Enqueue(' ');
        if (keyboard[Key.Minus].wasPressedThisFrame) typed.Enqueue(shift ? '_' : '-');
        if (keyboard[Key.Period].wasPressedThisFrame) typed.Enqueue('.');
        // A path: its folders' slashes and a drive's colon.
        if (keyboard[Key.Slash].wasPressedThisFrame) typed.Enqueue('/');
        if (keyboard[Key.Backslash].wasPressedThisFrame) typed.Enqueue('\\');
        if (keyboard[Key.Semicolon].wasPressedThisFrame && shift) typed.Enqueue(':');
        if (keyboard[Key.Backspace].wasPressedThisFrame) typed.Enqueue(Backspace);
        if (keyboard[Key.Enter].wasPressedThisFrame || keyboard[Key.NumpadEnter].wasPressedThisFrame) typed.Enqueue(Enter);
        if (keyboard[Key.Escape].wasPressedThisFrame) typed.Enqueue(Escape);
    }

    /// <summary>The next character typed, or '\0' when there is none.</summary>
    public static char Next() { return typed.Count > 0 ? typed.Dequeue() : '\0'; }

    public static void Flush() { typed.Clear(); }
}
