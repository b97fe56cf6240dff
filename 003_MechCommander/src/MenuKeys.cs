using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// Per-frame "what the player just typed" for console menus: exactly one
/// keypress in a fixed poll order (Esc, 0 to 9 across the main row then the
/// keypad, then tab, enter, space and the arrow keys), or nothing.
/// </summary>
public static class MenuKeys
{
	/// <summary>
	/// Claims the game keyboard for this render frame. Returns false when no
	/// keyboard is available, in which case the caller must not call Pressed.
	/// Also ages the taken-key set: a key drops out once physically released.
	/// </summary>
	public static bool Begin()
	{
		Keyboard keyboard = CheatCodes.GameKeyboard;
		s_keyboard = keyboard;
		if (keyboard != null) {
			// Ages the taken set before any Pressed call this frame, so a released key stops
			// reporting as taken.
			s_takenKeys.RemoveWhere(k => !keyboard[k].isPressed);
		}
		// Returns false with s_keyboard cleared, which is why Pressed must not run then.
		return keyboard != null;
	}

	/// <summary>The key pressed this frame as its character code, or 0.</summary>
	public static int Pressed(bool p_navigates)
	{
		Keyboard keyboard = s_keyboard;
		int character = 0;
		// The key that actually produced the character.
		Key pressedKey = Key.None;

		if (keyboard.escapeKey.wasPressedThisFrame) {
			character = 27;
			pressedKey = Key.Escape;
		} else {
			// Stops at the first digit found, so lower digits win when several are pressed
			// together.
			for (int digit = 0; digit <= 9 && character == 0; digit++) {
				// Top-row digit, then keypad digit.
				Key main = digit == 0 ? Key.Digit0 : Key.Digit1 + (digit - 1);
				Key numpad = Key.Numpad0 + digit;
				if (keyboard[main].wasPressedThisFrame) {
					pressedKey = main;
				} else if (keyboard[numpad].wasPressedThisFrame) {
					pressedKey = numpad;
				} else {
					continue;
				}
				character = '0' + digit;
			}
		}

		// Navigation keys are only read when no escape or digit was seen and the caller asked for
		// them.
		if (character == 0 && p_navigates) {
			bool shift = keyboard.shiftKey.isPressed;
			(Key, int)[] navigationKeys = {
				(Key.Tab, shift ? 521 : 9),
				(Key.Enter, 13),
				(Key.Space, 32),
				(Key.UpArrow, 198),
				(Key.DownArrow, 199),
				(Key.RightArrow, 200),
				(Key.LeftArrow, 201),
			};
			foreach ((Key key, int code) in navigationKeys) {
				if (keyboard[key].wasPressedThisFrame) {
					pressedKey = key;
					character = code;
					break;
				}
			}
		}

		// Only a key that produced a character is recorded, never Key.None.
		if (character != 0) {
			// Mark the key as taken until it is released.
			s_takenKeys.Add(pressedKey);
		}
		return character;
	}

	/// <summary>
	/// True when the control is a key a console consumed and that is still held.
	/// </summary>
	public static bool KeyTaken(UnityEngine.InputSystem.InputControl p_control)
	{
		return p_control is KeyControl key && s_takenKeys.Contains(key.keyCode);
	}

	/// <summary>
	/// True when the physical key was consumed by a console and is still held.
	/// </summary>
	public static bool KeyTaken(Key p_key)
	{
		return s_takenKeys.Contains(p_key);
	}

	// Keys the consoles pressed; aged in Begin once released.
	private static readonly HashSet<Key> s_takenKeys = new HashSet<Key>();
	private static Keyboard s_keyboard;
}
