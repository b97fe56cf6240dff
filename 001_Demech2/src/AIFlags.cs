using System;

namespace Demech2
{
    /// <summary>Bits of Mech.m_aiFlags that the star orders set.</summary>
    [Flags]
    public enum AIFlags
    {
        // Flag 2 keeps a mech from taking new targets (Mech.AiMessageTargetable).
        NoEngage = 0x2,
        // Not fixed by the code.
        Autonomous = 0x4,
        Cowardly = 0x8,
        // Flag 64 keeps a mech on its target when a teammate finds the same attacker.
        Follow = 0x40
    }
}
