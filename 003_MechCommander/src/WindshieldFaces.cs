using UnityEngine;

/// <summary>
/// A cockpit's windshield glass, split off into a mesh of its own under the head: shown or hidden
/// with the head, and left out of the enhanced view's outlines while hidden.
/// </summary>
public sealed class WindshieldFaces : MonoBehaviour
{
    /// <summary>The glass is hidden, as the head is from inside the cockpit.</summary>
    public bool GlassHidden { get; private set; }

    public void Show(bool p_show)
    {
        GlassHidden = !p_show;
        foreach (Renderer glass in GetComponents<Renderer>())
            glass.forceRenderingOff = !p_show;
    }

    /// <summary>
    /// Whether a face of material p_material and colour p_color is windshield glass: a
    /// see-through material under the open archive's rules.
    /// </summary>
    public static bool IsGlass(int p_material, int p_color)
    {
        return TransparentFaceRules.For(AssetSource.Local.Version).IsTransparent(p_material);
    }
}
