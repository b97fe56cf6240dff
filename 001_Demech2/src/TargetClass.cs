using System;

namespace Demech2
{
    /// <summary>
    /// Class bits of a target word: bits 8 to 11 hold the class, the low byte the index.
    /// </summary>
    [Flags]
    public enum TargetClass
    {
        // The same bits as Mech.c_aiTargetNav/Player/Thing.
        NavPoint = 0x100,
        Piece = 0x200,
        Thing = 0x400,
        Mask = 0xF00,
        // Marks a target that no longer holds (Mech tests m_target & 0x1000).
        None = 0x1000
    }
}
