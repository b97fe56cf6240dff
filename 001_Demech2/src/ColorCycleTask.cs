/*
 * Cycles a list of colors across the faces of one object found by shape id. Event 0 parses the
 * data as a shape id, optionally followed by a semicolon and a comma-separated list of colors, and
 * looks the object up through the host. Event 1 asks the host once to prepare the faces. On every
 * call it then paints face i with the color at (offset + i) mod count, and the offset advances one
 * step per period of the clock. Run returns false when the object is missing or there are no
 * colors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Demech2 {
public sealed class ColorCycleTask : TimedCallback {
    readonly IColorCycleHost host;
    Transform m_object;
    int m_shapeId = -1;
    int m_faceCount = -1;
    readonly List<int> m_colors = new List<int>();

    public ColorCycleTask(IColorCycleHost p_host) {
        host = p_host;
    }

    public override bool Run(int p_event, string p_data, int p_clock, int p_period) {
        // A zero period is treated as 1 so that the division below stays valid.
        if (p_period == 0) {
            p_period = 1;
        }
        switch (p_event) {
        case 0:
            string config = p_data;
            int semi = p_data.IndexOf(';');
            if (semi >= 0) {
                config = p_data.Substring(0, semi);
                foreach (var item in p_data.Substring(semi + 1).Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                    // At most 16 colors are kept, and the list is not cleared, so repeated event 0
                    // calls add to it.
                    if (m_colors.Count >= 16) {
                        break;
                    }
                    m_colors.Add((int)Strtoul(item));
                }
            }
            m_shapeId = Atoi(config);
            m_object = host.FindObject(m_shapeId);
            return m_object != null;
        case 1: {
            if (m_object == null || m_colors.Count == 0) {
                return false;
            }
            if (m_faceCount == -1) {
                m_faceCount = host.PrepareFaces(m_shapeId, m_object, m_colors);
                // If the host still reports -1, the task stays alive and retries preparation on
                // the next call.
                if (m_faceCount == -1) {
                    return true;
                }
            }
            // Example: clock 250, period 100 and 4 colors give offset 2, so face 0 gets color 2
            // and face 3 gets color 1.
            int offset = p_clock / p_period % m_colors.Count;
            for (int face = 0; face < m_faceCount; face++) {
                host.SetFaceColor(face, m_colors[(offset + face) % m_colors.Count]);
            }
            return true;
        }
        default:
            return true;
        }
    }

    static uint Strtoul(string p_text) {
        string text = p_text.Trim();
        try {
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
                return Convert.ToUInt32(text.Substring(2), 16);
            }
            // A leading zero selects octal, as C strtoul does with base 0; an item such as 09
            // throws FormatException and yields 0.
            if (text.Length > 1 && text[0] == '0') {
                return Convert.ToUInt32(text, 8);
            }
            int end = 0;
            while (end < text.Length && char.IsDigit(text[end])) {
                end++;
            }
            return end == 0 ? 0U : uint.Parse(text.Substring(0, end), System.Globalization.CultureInfo.InvariantCulture);
        } catch (FormatException) {
            return 0;
        }
    }

    static int Atoi(string p_text) {
        string text = p_text.Trim();
        // Only an optional sign and the digits after it are parsed, so 12abc gives 12 and text
        // with no digits gives 0.
        int sign = text.Length > 0 && (text[0] == '-' || text[0] == '+') ? 1 : 0;
        int end = sign;
        while (end < text.Length && char.IsDigit(text[end])) {
            end++;
        }
        if (end == sign) {
            return 0;
        }
        return int.Parse(text.Substring(0, end), System.Globalization.CultureInfo.InvariantCulture);
    }
}
}
