/*
 * Bundles a kind tag, an entry number, a Color32 and an unlit flag for one face.
 */
using UnityEngine;

public struct ColorFace
{
    public enum Kind
    {
        PaletteEntry = 0,
        FaceColor = 1,
        VertexPalette = 2
    }

    public Kind What;
    public int Entry;
    public Color32 Color;
    public bool Unlit;
}
