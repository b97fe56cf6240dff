using UnityEngine;

/// <summary>
/// One textured band of a shape: a strip from Start to End in the shape's space that turns about
/// its length to face the eye (sprites and beams). Animation picks its frames: below 256 an
/// effect's, from 256 up a sprite's.
/// </summary>
public struct Band
{
    public Vector3 Start;
    public Vector3 End;
    /// <summary>The texture runs the other way along the band.</summary>
    public bool Flip;
    public int Animation;
}
