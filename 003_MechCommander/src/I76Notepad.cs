/*
 * Parses a notepad's ASCII text into objective rows with status flags and a list of failure texts,
 * and tracks each objective's progress. Read splits lines with ReadLine and fills Objectives and
 * Flags in step, so both share an index. Succeed, Fail and Reveal take 1-based objective numbers
 * and change only that objective's bits. Callers set FailureIndex to pick which failure text
 * FailureText returns.
 */
using System;
using System.Collections.Generic;

// Mission objectives from a notepad file. A "(hidden)" prefix hides a row until
// revealed; a "(failure)" row ends the objectives and the lines after it are
// failure texts.
public sealed class I76Notepad
{
    public const int MaxObjectives = 6, MaxFailures = 16;
    // Flag bits per objective.
    public const int Hidden = 1, Succeeded = 2, Failed = 4;

    public readonly List<string> Objectives = new List<string>();
    public readonly List<int> Flags = new List<int>();
    public readonly List<string> Failures = new List<string>();
    public int FailureIndex = -1;

    // Reads at most MaxObjectives lines, then at most MaxFailures after "(failure)".
    public static I76Notepad Read(byte[] p_data)
    {
        var result = new I76Notepad();
        if (p_data == null)
        {
            return result;
        }
        string text = System.Text.Encoding.ASCII.GetString(p_data);
        // at counts the lines still allowed. The "(failure)" line itself uses one of the six, and
        // then sixteen more are read. A seventh line before any "(failure)" stops reading, so
        // later failure texts are never reached.
        int at = MaxObjectives;
        bool inFailure = false;
        int start = 0;
        string line;
        while (ReadLine(text, ref start, out line))
        {
            if (at-- == 0)
            {
                break;
            }
            if (!inFailure)
            {
                if (line.StartsWith("(hidden)", StringComparison.OrdinalIgnoreCase))
                {
                    // Drops the eight characters of "(hidden)" and any spaces after them.
                    result.Objectives.Add(line.Substring(8).TrimStart());
                    result.Flags.Add(Hidden);
                }
                else if (line.StartsWith("(failure)", StringComparison.OrdinalIgnoreCase))
                {
                    inFailure = true;
                    at = MaxFailures;
                }
                else
                {
                    result.Objectives.Add(line);
                    result.Flags.Add(0);
                }
            }
            else
            {
                result.Failures.Add(line);
            }
        }
        return result;
    }

    // Lines are cut at 255 characters; blank space after a line is skipped.
    public static bool ReadLine(string p_text, ref int p_at, out string p_line)
    {
        p_line = null;
        if (p_at >= p_text.Length)
        {
            return false;
        }
        // Trailing whitespace is consumed after each line, so this matters only at the very start
        // of the text.
        if (p_text[p_at] == '\n' || p_text[p_at] == '\r')
        {
            p_at++;
        }
        int start = p_at;
        // A line longer than 255 characters is cut there, and its remainder comes back as the next
        // line.
        while (p_at < p_text.Length && p_at - start < 255 &&
               p_text[p_at] != '\n' && p_text[p_at] != '\r')
        {
            p_at++;
        }
        p_line = p_text.Substring(start, p_at - start);
        // Skips spaces, tabs and blank lines together, so empty lines never yield entries and the
        // next line loses its leading indentation.
        while (p_at < p_text.Length && " \t\n\x0B\x0C\r".IndexOf(p_text[p_at]) >= 0)
        {
            p_at++;
        }
        return true;
    }

    private bool Exists(int p_n, string p_what)
    {
        if (p_n >= 1 && p_n <= Objectives.Count)
        {
            return true;
        }
        UnityEngine.Debug.Log(string.Format("I76Notepad: Objective {0} does not exist... cannot {1}", p_n, p_what));
        return false;
    }

    // False when the objective is missing or already settled.
    public bool Succeed(int p_n)
    {
        if (!Exists(p_n, "succeed"))
        {
            return false;
        }
        int flags = Flags[p_n - 1];
        // Either bit settles an objective, so a failed one cannot later succeed and a succeeded
        // one cannot later fail.
        if ((flags & (Succeeded | Failed)) != 0)
        {
            UnityEngine.Debug.Log(string.Format("I76Notepad: Objective {0} already {1}", p_n,
                (flags & Succeeded) != 0 ? "succeeded" : "failed... cannot succeed"));
            return false;
        }
        Flags[p_n - 1] = flags | Succeeded;
        return true;
    }

    public void Fail(int p_n)
    {
        if (!Exists(p_n, "fail"))
        {
            return;
        }
        int flags = Flags[p_n - 1];
        if ((flags & (Succeeded | Failed)) != 0)
        {
            UnityEngine.Debug.Log(string.Format("I76Notepad: Objective {0} already {1}", p_n,
                (flags & Failed) != 0 ? "failed" : "succeeded... cannot fail"));
            return;
        }
        Flags[p_n - 1] = flags | Failed;
    }

    public bool Reveal(int p_n)
    {
        if (!Exists(p_n, "reveal"))
        {
            return false;
        }
        // Clears Hidden whatever the objective's other bits are; revealing a row that is not
        // hidden changes nothing.
        Flags[p_n - 1] &= ~Hidden;
        return true;
    }

    // Null while no failure text is chosen.
    public string FailureText
    {
        get { return FailureIndex < 0 || FailureIndex >= Failures.Count ? null : Failures[FailureIndex]; }
    }
}
