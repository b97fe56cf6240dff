/*
 * Provides C-style parsing helpers for floats, integers and zero-terminated strings in loaded
 * data.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace Demech2 {
public static class Libc {
    public static bool ScanFloat(string p_text, out float p_value) {
        // Mirrors `sscanf(text, " %f", &value)`: skip leading whitespace, then take
        // the longest prefix of sign/digits/dot/exponent that still parses.
        string text = p_text.Trim();
        int end = 0;
        // && binds tighter than ||, so each half does its own bounds check; for example, 1.5e3x
        // yields the candidate 1.5e3.
        while (end < text.Length && "+-.eE".IndexOf(text[end]) >= 0 || (end < text.Length && char.IsDigit(text[end]))) {
            end++;
        }
        // Shrinks the candidate until it parses, so 1.5e becomes 1.5 and a lone sign fails.
        while (end > 0 && !float.TryParse(text.Substring(0, end),
                System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out _)) {
            end--;
        }
        p_value = 0.0f;
        return end > 0 && float.TryParse(text.Substring(0, end),
            System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture, out p_value);
    }

    /// <summary>
    /// Fills values in order and stops at the first item that fails; that entry is set to 0, and
    /// later entries keep their old values.
    /// </summary>
    public static void ScanFloats(string p_text, float[] p_values) {
        string[] items = p_text.Split(',');
        for (int i = 0; i < p_values.Length && i < items.Length; i++) {
            if (!ScanFloat(items[i], out p_values[i])) {
                return;
            }
        }
    }

    public static int Atoi(string p_text) {
        string text = p_text.TrimStart();
        // An optional sign and the digits after it are parsed, so -7x gives -7 and text with no
        // digits gives 0.
        int sign = text.Length > 0 && (text[0] == '-' || text[0] == '+') ? 1 : 0;
        int end = sign;
        while (end < text.Length && char.IsDigit(text[end])) {
            end++;
        }
        if (end == sign) {
            return 0;
        }
        return int.Parse(text.Substring(0, end), CultureInfo.InvariantCulture);
    }

    public static string CString(byte[] p_data, int p_start, int p_end) {
        int end = p_start;
        // Stops at the first zero byte or at p_end, whichever comes first.
        while (end < p_end && p_data[end] != 0) {
            end++;
        }
        return System.Text.Encoding.ASCII.GetString(p_data, p_start, end - p_start);
    }
}
}
