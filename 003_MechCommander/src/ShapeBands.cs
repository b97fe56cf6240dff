/*
 * Finds the faces of a WTB shape that should be drawn as bands and turns them into Band start/end
 * pairs. Attach scans the faces, adds this component only if a band face exists, and records which
 * mesh subgroups those faces use. EnsureBuilt runs once the mesh is present: it clones the mesh,
 * empties those submeshes and takes a template material from them. While enabled the component is
 * registered with BandRenderer, and LateUpdate retries EnsureBuilt until it succeeds.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Helper class to manage the textured band geometry of a WTB shape.</summary>
public sealed class ShapeBands : MonoBehaviour, IBandSource
{
  /// <summary>
  /// Set only by EnsureBuilt; it gates Visible and stops the LateUpdate retries.
  /// </summary>
  private bool built;

  /// <summary>Geometry-filtered bands.</summary>
  public IReadOnlyList<Band> Bands => this.bands;

  /// <summary>Built, not suppressed, and active.</summary>
  public bool Visible => this.built && !this.Suppressed && this.isActiveAndEnabled;

  /// <summary>The object transform.</summary>
  public Matrix4x4 Matrix => this.transform.localToWorldMatrix;

  /// <summary>Material template taken from the hidden faces.</summary>
  public Material Template { get; private set; }

  /// <summary>Hides the bands when set.</summary>
  public bool Suppressed;

  /// <summary>Project file of the shape's asset source.</summary>
  public MWImporter.PrjFile Prj { get; private set; }

  /// <summary>Brightness boost factor.</summary>
  public float Boost => 1.0f;

  /// <summary>Always lit.</summary>
  public bool Unlit => false;

  /// <summary>Creates bands for the band faces of a shape and marks their submeshes to be hidden.</summary>
  public static ShapeBands Attach(Transform p_mesh, WtbShape p_shape)
  {
    if((p_mesh == null) || (p_shape == null))
    {
      return null;
    }

    AssetSource scope = AssetScope.For(p_mesh);

    // Faces with the same key share one subgroup index, and EnsureBuilt treats these indices as
    // submesh indices.
    int[] meshGroups = LegacyMeshGroups.FaceGroups(p_shape, out _);
    ShapeBands holder = null;

    // Deduplicates only the id-based bands; sprite bands are added without this check.
    HashSet<(Vector3, Vector3, int, bool)> seen = new HashSet<(Vector3, Vector3, int, bool)>();
    bool titanium = scope.Edition == GameEdition.Titanium;

    bool legacy = scope.Version == MWImporter.MWArchive.ArchiveVersion.Classic;
    // With no textures on the scope, classic or Titanium scopes fall back to the SceneLoad on the
    // object tagged SceneManager; if slots stay null, both sprite tests return false and only
    // id-based bands can appear.
    GameObject scene = ((legacy || titanium) && !scope.Textures) ? GameObject.FindGameObjectWithTag("SceneManager") : null;
    SceneLoad textures = scope.Textures ? scope.Textures : (scene != null ? scene.GetComponent<SceneLoad>() : null);
    // Only the first texture set's slot dictionary is consulted.
    Dictionary<int, MWImporter.BWD.BWDTextureID> slots = (textures != null) && (textures.textures.Count > 0) ? textures.textures[0].Textures : null;

    for(int facei = 0; facei < p_shape.Faces.Length; ++facei)
    {

      WtbShape.Face face = p_shape.Faces[facei];

      // Checks run in order legacy sprite, Titanium sprite, then id type, and each sprite branch
      // continues, so a face adds at most one band.
      if(legacy && IsSprite(face, slots, scope.Edition))
      {
        // Added lazily, so a shape with no band faces gets no component and Attach returns null.
        holder ??= p_mesh.gameObject.AddComponent<ShapeBands>();

        if(!holder.hiddenGroups.Contains(meshGroups[facei]))
        {
          holder.hiddenGroups.Add(meshGroups[facei]);
        }

        if(SpriteEnds(p_shape, face, out Vector3 bottomSprite, out Vector3 topSprite))
        {
          // Sprite animations are 256 plus the low id byte, e.g. low byte 52 gives 308; id-based
          // bands get (Id & 0x0FF0) >> 4, which stays within 0..255, so the ranges do not overlap.
          holder.bands.Add(new Band { Start = bottomSprite, End = topSprite, Animation = 256 + (face.Id & 255), });
        }

        continue;
      }

      if(titanium && IsTitaniumSprite(face, slots))
      {
        holder ??= p_mesh.gameObject.AddComponent<ShapeBands>();

        if(!holder.hiddenGroups.Contains(meshGroups[facei]))
        {
          holder.hiddenGroups.Add(meshGroups[facei]);
        }

        if(SpriteEnds(p_shape, face, out Vector3 bottomSprite, out Vector3 topSprite))
        {
          // Titanium sprite bands run top to bottom, the reverse of the classic branch.
          holder.bands.Add(new Band { Start = topSprite, End = bottomSprite, Animation = 256 + (face.Id & 255), });
        }

        continue;
      }

      // 61440 masks the top nibble and 12288 selects type 3; the subgroup is hidden even when no
      // band results.
      if((face.Id & 61440) == 12288)
      {
        holder ??= p_mesh.gameObject.AddComponent<ShapeBands>();

        if(!holder.hiddenGroups.Contains(meshGroups[facei]))
        {
          holder.hiddenGroups.Add(meshGroups[facei]);
        }

        if(legacy || ((face.Id & 15) == 0) || ((face.Id & 15) == 3))
        {
          // For example Id 0x3123 gives (0x3123 & 0x0FF0) >> 4 = 18; its low nibble 3 also passes
          // the non-legacy test.
          int animationType = (face.Id & 4080) >> 4;

          if(animationType >= 256)
          {
            animationType -= 256;
          }

          if(FindEnds(p_shape, face, out Vector3 start, out Vector3 end, out bool flip) && seen.Add((start, end, animationType, flip)))
          {
            holder.bands.Add(new Band { Start = start, End = end, Flip = flip, Animation = animationType });
          }
        }
      }
    }

    if(holder != null)
    {
      holder.Prj = scope.Prj;
    }

    return holder;
  }

  // Transparent faces whose texture slot is missing.
  private static bool IsSprite(WtbShape.Face p_face, Dictionary<int, MWImporter.BWD.BWDTextureID> p_slots, GameEdition p_edition)
  {
    // Transparency comes from the high id byte; the slot comes from FaceSlot of the low byte for
    // the edition, whereas Titanium uses 256 plus the low byte.
    return (p_slots != null) && TransparentFaceRules.Card.IsTransparent(p_face.Id >> 8) && !p_slots.ContainsKey(MWImporter.BWD.BWDTextureContainer.FaceSlot(p_face.Id & 255, p_edition));
  }

  // Titanium: transparent faces whose texture slot is missing.
  private static bool IsTitaniumSprite(WtbShape.Face p_face, Dictionary<int, MWImporter.BWD.BWDTextureID> p_slots)
  {
    return (p_slots != null) && TransparentFaceRules.Software.IsTransparent(p_face.Id >> 8) && !p_slots.ContainsKey(256 + (p_face.Id & 255));
  }

  // Bottom and top centre of the face's bounding box.
  private static bool SpriteEnds(WtbShape p_shape, WtbShape.Face p_face, out Vector3 p_bottom, out Vector3 p_top)
  {
    // Outputs are zeroed first so every false return leaves defined values.
    p_bottom = p_top = Vector3.zero;

    if((p_face.Indices == null) || (p_face.Indices.Length < 3))
    {
      return false;
    }

    Vector3 min = Vector3.positiveInfinity, max = Vector3.negativeInfinity;

    foreach(ushort index in p_face.Indices)
    {
      WtbShape.Vertex vertex = p_shape.Vertices[index];
      Vector3 point = new Vector3(vertex.X, vertex.Y, vertex.Z) / 100;
      min = Vector3.Min(min, point);
      max = Vector3.Max(max, point);
    }

    // Faces with no height are rejected, so their subgroup is hidden without a band.
    if((max.y - min.y) <= 0)
    {
      return false;
    }

    // For example min (0,0,0) and max (2,4,2) give bottom (1,0,1) and top (1,4,1).
    Vector3 middle = (min + max) / 2;
    p_bottom = new Vector3(middle.x, min.y, middle.z);
    p_top = new Vector3(middle.x, max.y, middle.z);
    return true;
  }

  // Start is the vertex with U=V=0, end the one with U=0 and V!=0; a negative V flips the band.
  private static bool FindEnds(WtbShape p_shape, WtbShape.Face p_face, out Vector3 p_start, out Vector3 p_end, out bool p_flip)
  {
    bool haveStart = false, haveEnd = false;
    p_start = p_end = Vector3.zero;
    p_flip = false;

    if((p_face.Indices == null) || (p_face.Indices.Length < 2))
    {
      return false;
    }

    // Only the first three vertices count, and a later match overwrites an earlier one; any
    // examined vertex with negative V sets flip, e.g. vertices (U0,V0), (U0,V-5), (U3,V2) give
    // start, end and flip true.
    for(int i = 0; (i < 3) && (i < p_face.Indices.Length); i++)
    {
      WtbShape.Vertex vertex = p_shape.Vertices[p_face.Indices[i]];
      Vector3 point = new Vector3(vertex.X, vertex.Y, vertex.Z) / 100;

      if(vertex.U == 0)
      {
        if(vertex.V != 0)
        {
          p_end = point;
          haveEnd = true;
          p_flip = p_flip || (vertex.V < 0);
        }
        else
        {
          p_start = point;
          haveStart = true;
        }
      }
      else if(vertex.V < 0)
      {
        p_flip = true;
      }
    }

    return haveStart && haveEnd;
  }

  /// <summary>Hides the submeshes of band faces once the mesh is present.</summary>
  public bool EnsureBuilt()
  {
    if(this.built)
    {
      return true;
    }

    // Returns without setting built, so LateUpdate tries again next frame.
    if(!this.TryGetComponent(out MeshFilter filter) || (filter.sharedMesh == null) || !this.TryGetComponent(out MeshRenderer renderer))
    {
      return false; // Geometry not streamed in yet.
    }

    Material[] materials = renderer.sharedMaterials;
    Mesh built = null;

    foreach(int subgroup in this.hiddenGroups)
    {
      // Subgroups beyond the mesh's submesh count are skipped.
      if(subgroup < filter.sharedMesh.subMeshCount)
      {
        // The template is the material of the first in-range hidden subgroup, in the order Attach
        // recorded them.
        if((this.Template == null) && (subgroup < materials.Length))
        {
          this.Template = materials[subgroup];
        }

        // The mesh is copied once, so only the copy's triangles are cleared and the previously
        // assigned mesh stays unchanged.
        built ??= Object.Instantiate(filter.sharedMesh);
        built.SetTriangles(new int[0], subgroup);
      }
    }

    if(built != null)
    {
      filter.sharedMesh = built;
    }

    // Marked built even when no submesh was hidden.
    this.built = true;
    return true;
  }

  private void OnEnable()
  {
    // BandRenderer only knows this source while the component is enabled.
    BandRenderer.Add(this);
  }

  private void OnDisable()
  {
    BandRenderer.Remove(this);
  }

  // Retries until the mesh is present.
  private void LateUpdate()
  {
    if(!this.built)
    {
      this.EnsureBuilt();
    }
  }

  /// <summary>
  /// Filled only by Attach.
  /// </summary>
  private readonly List<Band> bands = new List<Band>(); // All valid bands.
  private readonly List<int> hiddenGroups = new List<int>(); // Submeshes to be hidden.
}
