using System.Collections.Generic;
using UnityEngine;

/// <summary>Band source for a simulated shape object without its own mesh.</summary>
public sealed class ObjectBands : IBandSource
{
  private readonly SimShapeObject obj;
  private readonly Matrix4x4 relative;
  private readonly IReadOnlyList<Band> bands;

  private readonly int effectType;

  /// <summary>
  /// An effect type of -1 means no effect boost; the band list is kept as given, not copied.
  /// </summary>
  public ObjectBands(SimShapeObject p_obj, Matrix4x4 p_relative, IReadOnlyList<Band> p_bands, Material p_template, MWImporter.PrjFile p_prj, bool p_weapon = false, int p_effectType = -1, bool p_unlit = false)
  {
    this.obj = p_obj;
    this.Prj = p_prj;
    this.Unlit = p_unlit;
    this.effectType = p_effectType;
    this.Weapon = p_weapon;
    this.relative = p_relative;
    this.bands = p_bands;
    this.Template = p_template;
  }

  /// <summary>Shown.</summary>
  public bool Visible => this.obj.Shown;

  /// <summary>Object transform.</summary>
  public Matrix4x4 Matrix => this.obj.WorldMatrix * this.relative;

  /// <summary>List of bands.</summary>
  public IReadOnlyList<Band> Bands => this.bands;

  /// <summary>Material template, may be null.</summary>
  public Material Template { get; }

  /// <summary>Brightness boost of the effect type.</summary>
  public float Boost => this.effectType < 0 ? 1.0f : EffectHdr.BoostFor(this.effectType);

  /// <summary>Drawn unlit.</summary>
  public bool Unlit { get; }

  /// <summary>Project file.</summary>
  public MWImporter.PrjFile Prj { get; }

  /// <summary>Bands belong to a weapon.</summary>
  public bool Weapon { get; }
}
