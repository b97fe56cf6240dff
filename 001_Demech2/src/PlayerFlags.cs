using System;

namespace Demech2
{
    /// <summary>Bits of Player.m_flags that the targeting and star code name.</summary>
    [Flags]
    public enum PlayerFlags
    {
        // Together the literal 6 that marks a dead player (KillMech sets it).
        Surrendered = 0x2,
        TeamRemoved = 0x4,
        // Not fixed by the code.
        ZeroHealth = 0x8,
        // Flag 32 with the team's m_inspectedBy bit is what objectives count as reached.
        TargetInspectable = 0x20,
        // Not fixed by the code: Detected, NoRangeLimit, TargetMasked, TargetFlagged.
        Detected = 0x40,
        NoRangeLimit = 0x80,
        TargetMasked = 0x100,
        TargetFlagged = 0x400
    }
}
