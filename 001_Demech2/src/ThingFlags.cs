using System;

namespace Demech2
{
    /// <summary>Bits of GameThing.m_flags that targeting names.</summary>
    [Flags]
    public enum ThingFlags
    {
        // Flag 4 marks a destroyed thing (Shots.DamageGameThing, KillGameThing).
        TeamRemoved = 0x4,
        // Flag 32 with the team's m_teamsReached bit is what objectives count as reached.
        TargetInspectable = 0x20,
        // Not fixed by the code; the same bits as in PlayerFlags.
        Detected = 0x1000,
        NoRangeLimit = 0x80,
        TargetMasked = 0x100
    }
}
