using UnityEngine;

/// <summary>
/// The game's own random numbers: a linear congruential step (214013, 2531011) whose bits 16
/// to 30 give 0 to 32767. Seeding with a value replays the same numbers, which is how a
/// contract rolled once comes back the same.
/// </summary>
public static class MercsRandom
{
    static int s_state;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics() => s_state = 0;

    public static void Seed(int seed) => s_state = seed;

    /// <summary>The value that, given to Seed, replays what follows.</summary>
    public static int State => s_state;

    public static int Next()
    {
        s_state = unchecked(s_state * 214013 + 2531011);
        return (s_state >> 16) & 0x7FFF;
    }

    /// <summary>0 to range - 1; 0 for an empty range.</summary>
    public static int Next(int range) => range > 0 ? Next() % range : 0;
}
