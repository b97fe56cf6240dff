/*
 * Callers fill Vertices and Indices, where each index points into Vertices, and set Source;
 * OnPopulateMesh hands both lists to the UI mesh unchanged. Without a Source the white texture is
 * sampled, so only the vertex colours show.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>UI mesh graphic drawing a merged vertex and index list with one
/// texture.</summary>
public sealed class HudBatch : MaskableGraphic
{
    public readonly List<UIVertex> Vertices = new List<UIVertex>();
    public readonly List<int> Indices = new List<int>();

    public Texture Source;

    public override Texture mainTexture => Source != null ? Source : Texture2D.whiteTexture;

    protected override void OnPopulateMesh(VertexHelper p_helper)
    {
        p_helper.Clear();
        if (Vertices.Count == 0) return;
        p_helper.AddUIVertexStream(Vertices, Indices);
    }

    public void Clear()
    {
        Vertices.Clear();
        Indices.Clear();
    }
}
