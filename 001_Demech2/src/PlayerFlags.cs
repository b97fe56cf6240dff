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
        // A mission's unit options are the player's flags; the missions the code writes give each
        // unit 4096 (MercsBwdWriter), which with 1024 is the 5120 KillMech counts, so 4096 marks
        // a unit seen. Not fixed by the code: NoRangeLimit, TargetMasked, TargetFlagged.
        Detected = 0x1000,
        NoRangeLimit = 0x80,
        TargetMasked = 0x100,
        TargetFlagged = 0x400
    }
}
