using System;

namespace Demech2
{
    /// <summary>Bits of NavPoint.m_flags.</summary>
    [Flags]
    public enum NavFlags
    {
        // A point owned by one mech (Teams.AddNavPoint sets 1 and the owner).
        Personal = 0x1,
        // Flag 32, as the autopilot and the objectives test it.
        Reached = 0x20,
        // Not fixed by the code.
        TargetFlagged = 0x400
    }
}
