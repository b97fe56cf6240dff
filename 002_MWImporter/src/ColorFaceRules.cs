using UnityEngine;

// How a face's material id paints it.  The material id is the high byte of a
// face id: its high nibble is the mode, its low nibble a row of 16 palette
// entries.
public abstract class ColorFaceRules
{
    public abstract bool TryResolve(int p_materialId, int p_textureId, bool p_hasColor, Color32 p_color, out ColorFace p_face);

    protected static int Mode(int p_materialId)
    {
        return (p_materialId >> 4) & 0xF;
    }

    protected static int Row(int p_materialId)
    {
        return p_materialId & 0xF;
    }
}
