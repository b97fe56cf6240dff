using UnityEngine;

// A material id's mode says how a face is painted.  Mode 0 takes a shade
// of the face's own 16-entry palette row, chosen by the texture id; mode 1
// takes the last entry of that row; mode 4 uses the face's own colour.
// Every other mode is left unresolved.
public sealed class CardColorFaceRules : ColorFaceRules
{
    public override bool TryResolve(int p_materialId, int p_textureId, bool p_hasColor, Color32 p_color, out ColorFace p_face)
    {
        p_face = default;
        int mode = Mode(p_materialId);
        switch (mode)
        {
            case 0: // plain texture: a shade of the face's own 16-entry row
                // The texture id's upper bits pick the shade within the row: row 3 with texture id
                // 0x5A gives 3 * 16 + 5 = entry 53.
                p_face = new ColorFace { What = ColorFace.Kind.PaletteEntry, Entry = (Row(p_materialId) << 4) | (p_textureId >> 4), Unlit = true };
                return true;
            case 1: // the last entry of that row
                // Row 3 gives entry 63.
                p_face = new ColorFace { What = ColorFace.Kind.PaletteEntry, Entry = (Row(p_materialId) << 4) | 15 };
                return true;
            case 4: // the face's own colour
                // A mode-4 face without a colour stays unresolved, just like an unknown mode.
                if (!p_hasColor)
                    return false;
                p_face = new ColorFace { What = ColorFace.Kind.FaceColor, Color = p_color };
                return true;
            default:
                return false;
        }
    }
}
