/*
 * Replays a scripted input run by turning each text step into device changes keyed by frame
 * number. Read parses the file once into a map from frame to the actions due then. Apply is called
 * with each frame number in turn: it runs that frame's actions in the order they were added, then
 * updates the input system so the changed device state is processed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MekEngine.Player
{
    /// <summary>
    /// A run driven without a person: one step a line, "FRAME key NAME", "FRAME hold NAME FRAMES",
    /// "FRAME click X Y [BUTTON]", "FRAME move X Y" or "FRAME type TEXT"; key names are the Key enum's.
    /// Each step becomes the device changes of the frames it covers.
    /// </summary>
    public sealed class InputScript
    {
        /// <summary>
        /// Frame number to the changes due on it. One frame can gather changes from several steps.
        /// </summary>
        readonly Dictionary<int, List<Action>> m_changes = new Dictionary<int, List<Action>>();

        public static InputScript Read(string p_file)
        {
            var script = new InputScript();
            foreach (string f_line in File.ReadAllLines(p_file))
            {
                // The line splits into at most three words (frame, command, rest), so a type step
                // keeps the inner spaces of its text.
                string[] words = f_line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                // Blank lines, lines of fewer than three words and lines starting with # are
                // skipped.
                if (words.Length < 3 || words[0].StartsWith("#")) continue;
                int frame = int.Parse(words[0], CultureInfo.InvariantCulture);
                string[] rest = words[2].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                switch (words[1])
                {
                    case "key":
                        // The key goes down on its frame and up on the next.
                        script.Press(frame, Enum.Parse<Key>(rest[0], true), 1);
                        break;
                    case "hold":
                        // e.g. "100 hold W 30" presses W on frame 100 and releases it on frame
                        // 130.
                        script.Press(frame, Enum.Parse<Key>(rest[0], true), int.Parse(rest[1], CultureInfo.InvariantCulture));
                        break;
                    case "move":
                    case "click":
                        var at = new Vector2(float.Parse(rest[0], CultureInfo.InvariantCulture), float.Parse(rest[1], CultureInfo.InvariantCulture));
                        // Changes run in the order added, so on a click frame the mouse moves
                        // before the button goes down.
                        script.At(frame, () => Mouse.current.SetPosition(at));
                        if (words[1] == "click")
                        {
                            // An optional fourth word names the button: 0 left (the default), 1 right, 2 middle.
                            int button = rest.Length > 2 ? int.Parse(rest[2], CultureInfo.InvariantCulture) : 0;
                            script.At(frame, () => Mouse.current.SetButton(button, true));
                            script.At(frame + 1, () => Mouse.current.SetButton(button, false));
                        }
                        break;
                    case "type":
                        // Each character takes two frames. Text "ab" at frame 10 is a down 10, up
                        // 11, then b down 12, up 13.
                        for (int i = 0; i < words[2].Length; i++)
                            script.Press(frame + 2 * i, KeyOf(words[2][i]), 1);
                        break;
                    default:
                        // An unknown command stops the read. Bad numbers or key names throw from
                        // the parse calls.
                        throw new FormatException("Unknown input step: " + f_line);
                }
            }
            return script;
        }

        static Key KeyOf(char p_char)
        {
            if (p_char == ' ') return Key.Space;
            if (p_char == '.') return Key.Period;
            if (p_char == '/') return Key.Slash;
            if (p_char == '\\') return Key.Backslash;
            if (p_char == '-') return Key.Minus;
            // Letters become the key named by their upper case, and a character with no such key
            // throws.
            if (char.IsDigit(p_char)) return Enum.Parse<Key>("Digit" + p_char);
            return Enum.Parse<Key>(char.ToUpperInvariant(p_char).ToString());
        }

        void Press(int p_frame, Key p_key, int p_frames)
        {
            At(p_frame, () => Keyboard.current.SetKey(p_key, true));
            // With zero frames, the press and release fall on the same frame.
            At(p_frame + p_frames, () => Keyboard.current.SetKey(p_key, false));
        }

        void At(int p_frame, Action p_change)
        {
            if (!m_changes.TryGetValue(p_frame, out List<Action> changes))
                m_changes[p_frame] = changes = new List<Action>();
            changes.Add(p_change);
        }

        /// <summary>Sets the devices as the script has them on this frame.</summary>
        public void Apply(int p_frame)
        {
            // A frame never passed to Apply never runs its changes, so a key whose release falls
            // there stays down.
            if (m_changes.TryGetValue(p_frame, out List<Action> changes))
                foreach (Action change in changes) change();
            // This runs even on frames with no changes.
            InputSystem.Update();
        }
    }
}
