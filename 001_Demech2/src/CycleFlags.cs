using System;

namespace Demech2
{
    /// <summary>Filters for Targeting.CycleTarget: which targets a cycle may stop on.</summary>
    [Flags]
    public enum CycleFlags
    {
        None = 0,
        // Not fixed by the code: NavPoint, Piece, Thing and Friendly to Routable.
        NavPoint = 0x1,
        Piece = 0x2,
        Thing = 0x4,
        // Pieces and things, no nav points: the lock keys pass 8.
        Objects = 0x8,
        Friendly = 0x10,
        Enemy = 0x20,
        Owned = 0x40,
        Static = 0x80,
        Routable = 0x100,
        // Only flagged targets: the next-objective key passes 65544 = Objects | MatchFlags.
        MatchFlags = 0x10000
    }
}
