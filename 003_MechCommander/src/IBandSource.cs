using System.Collections.Generic;
using UnityEngine;

/// <summary>Something whose bands BandRenderer draws: a shape's own, or a simulated object's.</summary>
public interface IBandSource
{
    bool Visible { get; }
    /// <summary>The bands' space to the world.</summary>
    Matrix4x4 Matrix { get; }
    IReadOnlyList<Band> Bands { get; }
    /// <summary>The material the bands copy their texture from; may be null.</summary>
    Material Template { get; }
    float Boost { get; }
    bool Unlit { get; }
    MWImporter.PrjFile Prj { get; }
}
