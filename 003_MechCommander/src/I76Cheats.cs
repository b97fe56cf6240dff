using System;

/// <summary>
/// Cheat codes typed at the console while a mission runs. Every code except
/// god marks the settings as cheated.
/// </summary>
public static class I76Cheats
{
    /// <summary>True while zombie keeps the AI off.</summary>
    public static bool Zombie;

    /// <summary>True while there is no damage, no ammo count and no mission failure.</summary>
    public static bool God;

    public static bool NoSway;

    /// <summary>True while a mission is running.</summary>
    public static bool Active;

    /// <summary>Run by the getdown code.</summary>
    public static Action GetDown;

    public static bool Handle(string p_code, Action<string> p_print)
    {
        // Any other text returns false so the console can try its other commands.
        if (p_code != "zombie" && p_code != "god" && p_code != "getdown") return false;

        if (!Active)
        {
            p_print("Cheats work only in a mission");
            // Returns true because the code was recognised, even though it did nothing.
            return true;
        }

        // God is the only code that leaves the settings unmarked.
        if (p_code != "god")
        {
            I76Settings.CheatUsed = true;
        }

        if (p_code == "getdown")
        {
            GetDown?.Invoke();
        }
        else if (p_code == "zombie")
        {
            Zombie = !Zombie;
            p_print(Zombie ? "Zombie ON: the AI is off" : "Zombie OFF");
        }
        else
        {
            God = !God;
            p_print(God ? "God ON: no damage, no ammo count, no mission failure" : "God OFF");
        }

        return true;
    }

    /// <summary>Clears the cheat flags when a new world is built.</summary>
    public static void Reset()
    {
        Zombie = false;
        God = false;
        NoSway = false;
        // The getdown action is dropped too, so a handler from the previous world is never run.
        GetDown = null;
    }
}
