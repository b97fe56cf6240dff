using System;

namespace Demech2
{
    /// <summary>Bits of Shape.Kind.</summary>
    [Flags]
    public enum ShapeKind
    {
        // Bits 4 to 7: the shape's type (0x50 debris chunk, 0xA0 cockpit, 0xB0 generator).
        TypeMask = 0xF0,
        // Mech part shapes carry bit 0x100 with their owner's player index; the segment tests
        // skip them for the excluded owner, shots hit them as mechs and the reticle takes
        // them as pieces.
        Scenery = 0x100,
        Dynamic = 0x100,
        Mech = 0x100,
        // Game-thing shapes: bit 0x200, owner is the thing index.
        Data = 0x200
    }
}
