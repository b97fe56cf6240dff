using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Hidden per-slot looks for the shots, cloned from the shapes the load built.
/// </summary>
public static class ShotVisuals
{
  private sealed class Template
  {
    public Transform Node;
    public MeshRenderer[] Parts;
    public ShapeBands[] Bands;
    public WtbShape Shape;
    public Vector3 Scale;
    public Vector3 Offset;
    public Vector3 Center;
    public float Radius;
  }

  private sealed class PendingShape
  {
    public Transform Node;
    public WtbShape Shape;
    public Vector3 Scale;
    public Vector3 Offset;
    public Vector3 Center;
    public float Radius;
    public readonly List<int> Slots = new();
  }

  private static readonly Dictionary<int, Template> s_templates = new();
  private static readonly Dictionary<Transform, PendingShape> s_pending = new();
  private static readonly List<PendingShape> s_pendingOrder = new();

  public static void Reset()
  {
    s_templates.Clear();
    BulletTracers.Clear();
    s_pending.Clear();
    s_pendingOrder.Clear();
  }

  /// <summary>
  /// Claims the next shot record for a shape node; nodes seen more than once share one
  /// pending shape.
  /// </summary>
  public static void AddBooyowThing(Transform p_node, WtbShape p_shape, Vector3 p_scale, Vector3 p_offset, int p_shotType)
  {
    // The shot table is created lazily on the first shape seen.
    if (Demech2.Shots.g_shots[0] == null)
      Demech2.Shots.FirstShots();

    // A negative next record stops all claiming, yet still leaves the counter where it is.
    if (Demech2.Shots.g_nextShotRecord < 0)
      return;

    // Running past the table grows it by one slot and counts the new length as loaded.
    if (Demech2.Shots.g_nextShotRecord >= Demech2.Shots.g_shots.Length)
    {
      Demech2.Shots.AppendSlot();
      Demech2.Shots.s_loadedSlots = Demech2.Shots.g_shots.Length;
    }

    var shot = Demech2.Shots.g_shots[Demech2.Shots.g_nextShotRecord];
    // Slots that already own a look, or calls without a node, only advance the counter.
    if (shot.m_object == null && p_node != null)
    {
      if (!s_pending.TryGetValue(p_node, out var pending))
      {
        pending = new PendingShape { Node = p_node, Shape = p_shape, Scale = p_scale, Offset = p_offset };
        // Bounds are computed once per node and shared by every slot claiming that node.
        pending.Radius = SimShapeObject.ShapeBounds(p_shape, p_scale, p_offset, out pending.Center);
        s_pending[p_node] = pending;
        s_pendingOrder.Add(pending);
      }

      pending.Slots.Add(Demech2.Shots.g_nextShotRecord);
      shot.m_type = p_shotType;
      shot.m_unk0x3c = 0;
    }

    Demech2.Shots.g_nextShotRecord++;
  }

  /// <summary>
  /// Turns every pending shape into a template, fills its slots with clones and switches the
  /// original's colliders and renderers off.
  /// </summary>
  public static void BuildPendingShapes()
  {
    WeaponFx.Load();
    // Light and arc renderers are only prepared when some shot shape is waiting.
    if (s_pending.Count > 0)
    {
      ProjectileLightRenderer.Ensure();
      ImpactArcs.Ensure();
    }

    foreach (var pending in s_pendingOrder)
    {
      if (pending.Node == null)
        continue;

      var bands = pending.Node.GetComponentsInChildren<ShapeBands>();
      foreach (var shapeBands in bands)
      {
        shapeBands.EnsureBuilt();
        shapeBands.Suppressed = true;
      }

      // The first slot's type decides the laser colour for the whole shared node.
      if (pending.Slots.Count > 0 && IsLaser(Demech2.Shots.g_shots[pending.Slots[0]].m_type))
        MakeEmissive(pending.Node, Demech2.Shots.g_shots[pending.Slots[0]].m_type);

      // Parts are taken before they are switched off below, and only enabled ones become the
      // template.
      var parts = System.Array.FindAll(pending.Node.GetComponentsInChildren<MeshRenderer>(), (MeshRenderer p_part) => p_part.enabled);
      var template = new Template
      {
        Node = pending.Node,
        Parts = parts,
        Bands = bands,
        Shape = pending.Shape,
        Scale = pending.Scale,
        Offset = pending.Offset,
        Center = pending.Center,
        Radius = pending.Radius,
      };

      foreach (var slot in pending.Slots)
      {
        Fill(slot, template);
        // The first template registered for a type is kept; later nodes with that type only fill
        // their slots.
        s_templates.TryAdd(Demech2.Shots.g_shots[slot].m_type, template);
      }

      // The original node stays in the scene as the clone source, so it is made inert rather than
      // destroyed.
      foreach (var collider in pending.Node.GetComponentsInChildren<Collider>())
        collider.enabled = false;

      foreach (var part in parts)
        part.enabled = false;
    }

    s_pending.Clear();
    s_pendingOrder.Clear();
    LogTitaniumRadii();
  }

  /// <summary>
  /// Under net rules a shot type listed below launches with its fixed radius; otherwise the
  /// radius of the shot's own look.
  /// </summary>
  public static float LaunchRadius(Demech2.Shot p_shot)
  {
    // Outside net rules, or for a type not in the table, the look's own radius is used.
    if (!CombatSession.NetRules || !TitaniumShotRadius.TryGetValue(p_shot.m_type, out var titanium))
      return p_shot.m_object.Radius;

    return titanium;
  }

  private static readonly Dictionary<int, float> TitaniumShotRadius = new()
  {
    [0] = 660.0017f,
    [1] = 660.0017f,
    [2] = 660.0017f,
    [3] = 189.01057f,
    [4] = 189.01057f,
    [5] = 597.00336f,
    [6] = 360.0014f,
    [7] = 141.42136f,
    [8] = 141.42136f,
    [9] = 305.61578f,
    [10] = 553.21875f,
    [12] = 253.17978f,
  };

  private static bool s_loggedRadii;

  /// <summary>
  /// Logs every template's radius once, in the form of the table above.
  /// </summary>
  private static void LogTitaniumRadii()
  {
    // The report is made at most once per run, and only where net rules are off.
    if (s_loggedRadii || CombatSession.NetRules || !EditionWeapons.NativeTitanium || MechWarriorGames.Current == MechWarriorGame.MW3)
      return;

    if (s_templates.Count == 0)
      return;

    s_loggedRadii = true;
    var types = new System.Collections.Generic.List<int>(s_templates.Keys);
    types.Sort();
    var report = new System.Text.StringBuilder("[TiBake] shot radii (" + GameFiles.Edition + "):");
    foreach (var type in types)
      report.Append(" { " + type + ", " + s_templates[type].Radius.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "f },");

    Debug.Log(report);
  }

  private static void Fill(int p_slot, Template p_template)
  {
    // Each slot gets its own clone; the look starts hidden and in fast mode.
    var look = new SimShapeObject(Clone(p_template.Node, p_template.Parts), p_template.Center, p_template.Radius);
    look.Fast = true;
    look.Show(false);
    var shot = Demech2.Shots.g_shots[p_slot];
    shot.m_object = look;
    shot.m_look = new ShotLook { Shape = p_template.Shape, Scale = p_template.Scale, Offset = p_template.Offset };
    foreach (var bands in p_template.Bands)
    {
      // Bands are placed relative to the node, so they follow the clone as they did the original.
      var offset = p_template.Node.worldToLocalMatrix * bands.transform.localToWorldMatrix;
      BandRenderer.Add(new ObjectBands(look, offset, bands.Bands, bands.Template, bands.Prj, true, -1, false));
    }
  }

  /// <summary>
  /// Appends a slot cloned from the type's template, or under net rules from the visual type's.
  /// Returns -1 when there is none.
  /// </summary>
  public static int Grow(int p_type, int p_visualType = -1)
  {
    var fromType = p_type;
    if (!s_templates.TryGetValue(fromType, out var template))
    {
      // A visual type stands in only under net rules; otherwise a missing template gives -1.
      if (!CombatSession.NetRules || p_visualType < 0 || !s_templates.TryGetValue(p_visualType, out template))
        return -1;
    }

    // A node destroyed since the load leaves nothing to clone.
    if (template.Node == null)
      return -1;

    int slot = Demech2.Shots.AppendSlot();
    Demech2.Shots.g_shots[slot].m_type = p_type;
    Fill(slot, template);
    return slot;
  }

  /// <summary>
  /// Grows the shot table to the given types and resets every slot past them.
  /// </summary>
  public static void MatchSlots(int[] p_types)
  {
    if (Demech2.Shots.g_shots[0] == null)
      return;

    // A type without a template still gets a plain slot, so the table always reaches the requested
    // length.
    while (Demech2.Shots.g_shots.Length < p_types.Length)
    {
      if (Grow(p_types[Demech2.Shots.g_shots.Length]) < 0)
        Demech2.Shots.AppendSlot();
    }

    // Slots beyond the requested types are reset, not removed.
    for (int i = p_types.Length; i < Demech2.Shots.g_shots.Length; i++)
      Demech2.Shots.ResetShotSlot(i);
  }

  /// <summary>
  /// Copies the parts' renderers under a new object beside the node, relative to the node.
  /// </summary>
  private static Transform Clone(Transform p_node, MeshRenderer[] p_parts)
  {
    var clone = new GameObject(p_node.name + " shot");
    // The clone is a sibling of the node, so the node's world-to-local matrix places parts as
    // under the node.
    clone.transform.SetParent(p_node.parent, false);
    var world = p_node.worldToLocalMatrix;
    foreach (var part in p_parts)
    {
      if (!part.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null)
        continue;

      var matrix = world * part.localToWorldMatrix;
      var holder = new GameObject(part.name) { layer = part.gameObject.layer };
      holder.transform.SetParent(clone.transform, false);
      holder.transform.localPosition = matrix.GetColumn(3);
      holder.transform.localRotation = matrix.rotation;
      holder.transform.localScale = matrix.lossyScale;
      holder.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
      var renderer = holder.AddComponent<MeshRenderer>();
      renderer.sharedMaterials = part.sharedMaterials;
      renderer.shadowCastingMode = part.shadowCastingMode;
      renderer.receiveShadows = part.receiveShadows;
    }

    return clone.transform;
  }

  private const float LaserEmissiveBoost = 4f;

  /// <summary>
  /// One shared unlit material per laser type.
  /// </summary>
  private static readonly Material[] s_laserMaterials = new Material[3];

  private static bool IsLaser(int p_type)
  {
    // Types 0 to 2 are lasers, matching the three shared materials.
    return p_type >= 0 && p_type <= 2;
  }

  /// <summary>
  /// Puts the laser type's bright unlit material on every renderer under the node.
  /// </summary>
  private static void MakeEmissive(Transform p_node, int p_type)
  {
    var material = s_laserMaterials[p_type];
    if (material == null)
    {
      // Type 0 is blue, 1 green and 2 red; the colour is multiplied by the boost so it reads as
      // bright under HDRP exposure.
      var bark = p_type switch { 1 => new Color(0.05f, 1f, 0.05f), 0 => new Color(0.05f, 0.05f, 1f), _ => new Color(1f, 0.05f, 0.05f) };
      var emission = bark * LaserEmissiveBoost;
      material = new Material(Shader.Find("HDRP/Unlit")) { name = "Laser " + p_type };
      material.SetColor("_UnlitColor", emission);
      // Validation sets the keywords and passes HDRP needs after properties are set from script.
      UnityEngine.Rendering.HighDefinition.HDMaterial.ValidateMaterial(material);
      s_laserMaterials[p_type] = material;
    }

    // Inactive children are included, so every renderer under the node ends up with the laser
    // material.
    foreach (var part in p_node.GetComponentsInChildren<Renderer>(true))
    {
      var materials = part.sharedMaterials;
      for (int index = 0; index < materials.Length; index++)
        materials[index] = material;

      part.sharedMaterials = materials;
    }
  }

  /// <summary>
  /// Turns the renderers of every shot's look on and off.
  /// </summary>
  public static void SetRendered(bool p_rendered)
  {
    if (Demech2.Shots.g_shots[0] == null)
      return;

    foreach (var shot in Demech2.Shots.g_shots)
    {
      var node = shot?.m_object?.Transform;
      if (node == null)
        continue;

      foreach (var part in node.GetComponentsInChildren<MeshRenderer>(true))
        part.enabled = p_rendered;
    }
  }
}
