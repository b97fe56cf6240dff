using System;
using System.Collections.Generic;
using Demech2;
using UnityEngine;

/// <summary>
/// The scene side of a Demech2 ColorCycleTask: the faces of a shape whose palette entry is one
/// of the cycled colours take each colour in turn, through their face group's material slot.
/// </summary>
public sealed class FaceColorCycler : IColorCycleHost
{
    /// <summary>The objects whose faces cycle, so they stay drawn per renderer.</summary>
    public static readonly HashSet<Transform> Cycled = new HashSet<Transform>();

    private static readonly int s_baseColor = Shader.PropertyToID("_BaseColor");

    private readonly Func<int, Transform> find;
    private readonly Func<int, WtbShape> shape;
    private readonly Color[] colors;
    private readonly List<int> faceGroups = new List<int>();
    private Renderer renderer;
    private MaterialPropertyBlock block;

    public FaceColorCycler(Func<int, Transform> p_find, Func<int, WtbShape> p_shape, Color[] p_colors)
    {
        find = p_find;
        shape = p_shape;
        colors = p_colors;
    }

    public Transform FindObject(int p_id) => find(p_id);

    /// <summary>The faces whose palette entry (the low byte of their id) is cycled; -1 while the shape isn't there.</summary>
    public int PrepareFaces(int p_shapeId, Transform p_obj, List<int> p_colors)
    {
        WtbShape geometry = shape(p_shapeId);
        Renderer[] renderers = p_obj != null ? p_obj.GetComponentsInChildren<Renderer>() : new Renderer[0];
        renderer = renderers.Length > 0 ? renderers[0] : null;
        if (geometry == null || renderer == null)
            return -1;
        int[] groups = LegacyMeshGroups.FaceGroups(geometry, out _);
        faceGroups.Clear();
        for (int i = 0; i < geometry.Faces.Length; i++)
            if (p_colors.Contains(geometry.Faces[i].Id & 0xff))
                faceGroups.Add(groups[i]);
        Cycled.Add(p_obj);
        block = new MaterialPropertyBlock();
        return faceGroups.Count;
    }

    public void SetFaceColor(int p_face, int p_entry)
    {
        if (p_face < 0 || p_face >= faceGroups.Count || colors == null || p_entry < 0 || p_entry >= colors.Length
            || renderer == null)
            return;
        renderer.GetPropertyBlock(block, faceGroups[p_face]);
        block.SetColor(s_baseColor, colors[p_entry]);
        renderer.SetPropertyBlock(block, faceGroups[p_face]);
    }
}
