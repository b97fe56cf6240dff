using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;

/// <summary>
/// Renders a mech's Mad shape through the DOTS EntitiesGraphicsSystem.
/// </summary>
public static class ShapeEntities
{
  private static readonly Dictionary<Material, UnityEngine.Rendering.BatchMaterialID> s_materials = new();
  private static readonly Dictionary<Mesh, UnityEngine.Rendering.BatchMeshID> s_meshes = new();
  private static readonly List<Entity> s_made = new();

  public static World World => World.DefaultGameObjectInjectionWorld;

  public static EntityManager Manager => World.EntityManager;

  /// <summary>
  /// Registration needs the graphics system, so callers check this before creating any rendering
  /// entity.
  /// </summary>
  public static bool Ready => World is { IsCreated: true } && Graphics != null;

  public static void Reset()
  {
    // Without a live world there is nothing to destroy or unregister, so the caches are only
    // forgotten; their ids belonged to a world that is gone.
    if (World == null || !World.IsCreated)
    {
      s_made.Clear();
      s_materials.Clear();
      s_meshes.Clear();
      return;
    }

    var manager = Manager;
    // Tracked entities may already have been destroyed by a linked group or another caller, so
    // each is checked before destroying.
    foreach (var made in s_made)
    {
      if (manager.Exists(made))
        manager.DestroyEntity(made);
    }

    s_made.Clear();

    // Entities go before the material and mesh ids are unregistered, so no remaining entity points
    // at a released id.
    var graphics = Graphics;
    if (graphics != null)
    {
      foreach (var material in s_materials.Values)
        graphics.UnregisterMaterial(material);

      foreach (var mesh in s_meshes.Values)
        graphics.UnregisterMesh(mesh);
    }

    s_materials.Clear();
    s_meshes.Clear();
  }

  /// <summary>
  /// Queued entities may have been flushed by a sync point since the caller collected them,
  /// so anything no longer there is skipped.
  /// </summary>
  public static void Destroy(List<Entity> p_entities)
  {
    if (World == null || !World.IsCreated)
      return;

    var manager = Manager;
    foreach (var entity in p_entities)
    {
      if (manager.Exists(entity))
        manager.DestroyEntity(entity);
    }
  }

  private static EntitiesGraphicsSystem Graphics => World?.GetExistingSystemManaged<EntitiesGraphicsSystem>();

  /// <summary>
  /// Remembers an entity created elsewhere so that Reset destroys it too.
  /// </summary>
  public static void Track(Unity.Entities.Entity p_entity)
  {
    s_made.Add(p_entity);
  }

  private delegate void SubMeshAction(MaterialMeshInfo p_info, RenderMeshDescription p_description, Material p_material);

  /// <summary>
  /// Sub-meshes fan out the way a MeshRenderer does with a mesh's material array: the last
  /// material covers any sub-mesh beyond the array, and a sub-mesh with no material or no
  /// indices is simply not drawn.
  /// </summary>
  private static void ForEachSubMesh(MeshRenderer p_renderer, Mesh p_mesh, SubMeshAction p_action)
  {
    var materials = p_renderer.sharedMaterials;
    // A renderer with no materials draws nothing, so no mesh id is registered for it.
    if (materials.Length == 0)
      return;

    var description = new RenderMeshDescription(p_renderer);
    var mesh = MeshId(p_mesh);
    for (int index = 0; index < p_mesh.subMeshCount; index++)
    {
      // Index 0 with three materials uses material 0; index 4 with three materials clamps to
      // material 2.
      var material = materials[Mathf.Min(index, materials.Length - 1)];
      if (material == null || p_mesh.GetIndexCount(index) == 0)
        continue;

      p_action(new MaterialMeshInfo(MaterialId(material), mesh, (ushort)index), description, material);
    }
  }

  private static UnityEngine.Rendering.BatchMaterialID MaterialId(Material p_material)
  {
    // Each material and mesh is registered once and the id reused, so Reset unregisters each
    // exactly once.
    if (!s_materials.TryGetValue(p_material, out var id))
    {
      id = Graphics.RegisterMaterial(p_material);
      s_materials[p_material] = id;
    }

    return id;
  }

  private static UnityEngine.Rendering.BatchMeshID MeshId(Mesh p_mesh)
  {
    if (!s_meshes.TryGetValue(p_mesh, out var id))
    {
      id = Graphics.RegisterMesh(p_mesh);
      s_meshes[p_mesh] = id;
    }

    return id;
  }

  /// <summary>
  /// Static entities at the renderers' world matrices. The renderers are switched off at the
  /// same moment.
  /// </summary>
  public static void AddStatic(Transform p_root, Dictionary<Renderer, List<Entity>> p_byRenderer)
  {
    var manager = Manager;
    foreach (var renderer in p_root.GetComponentsInChildren<MeshRenderer>())
    {
      if (!renderer.enabled || !renderer.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null)
        continue;

      var entities = new List<Entity>();
      // The matrix is captured once per renderer; every sub-mesh entity of it shares the same
      // placement.
      var matrix = renderer.localToWorldMatrix;
      ForEachSubMesh(renderer, filter.sharedMesh, (MaterialMeshInfo p_info, RenderMeshDescription p_description, Material p_material) =>
      {
        // Static entities carry no LocalTransform, so the baked LocalToWorld is the final
        // placement and is never recomputed.
        var entity = manager.CreateEntity(typeof(LocalToWorld), typeof(Static));
        manager.SetComponentData(entity, new LocalToWorld { Value = matrix });
        RenderMeshUtility.AddComponents(entity, manager, p_description, p_info);
        s_made.Add(entity);
        entities.Add(entity);
      });

      // The renderer is switched off only after its entities exist, so the shape never vanishes
      // for a frame.
      renderer.enabled = false;
      p_byRenderer?.Add(renderer, entities);
    }
  }

  /// <summary>
  /// A prefab root with one child entity per drawn sub-mesh, placed relative to the root, with
  /// face animation and full-bright data where the parts carry them. The renderers are switched
  /// off afterwards.
  /// </summary>
  public static Entity CreatePrefab(Transform p_root)
  {
    var manager = Manager;
    var root = manager.CreateEntity(typeof(LocalTransform), typeof(LocalToWorld), typeof(Prefab));
    manager.SetComponentData(root, LocalTransform.Identity);
    s_made.Add(root);
    var group = new List<Entity> { root };
    // Parts are expressed relative to the root, so moving an instance root carries every part with
    // it.
    var toRoot = p_root.worldToLocalMatrix;
    foreach (var renderer in p_root.GetComponentsInChildren<MeshRenderer>())
    {
      if (!renderer.enabled || !renderer.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null)
        continue;

      var relative = toRoot * renderer.localToWorldMatrix;
      var scale = relative.lossyScale;
      var animated = renderer.GetComponents<AnimatedFaceTexture>();
      ForEachSubMesh(renderer, filter.sharedMesh, (MaterialMeshInfo p_info, RenderMeshDescription p_description, Material p_material) =>
      {
        int animation = -1;
        // When several AnimatedFaceTexture components name the same material, the last one wins.
        foreach (var texture in animated)
        {
          if (texture.Material == p_material)
            animation = texture.Animation;
        }

        var entity = manager.CreateEntity(typeof(LocalTransform), typeof(LocalToWorld), typeof(Parent), typeof(Prefab));
        manager.SetComponentData(entity, LocalTransform.FromPositionRotation((Vector3)relative.GetColumn(3), relative.rotation));
        manager.SetComponentData(entity, new Parent { Value = root });
        // LocalTransform holds only uniform scale, so a non-unit scale goes into
        // PostTransformMatrix instead.
        if (scale != Vector3.one)
          manager.AddComponentData(entity, new PostTransformMatrix { Value = float4x4.Scale(scale) });

        if (animation >= 0)
          manager.AddComponentData(entity, new FaceAnimation { Index = animation });

        if (FullBright(p_material, out var face))
          manager.AddComponentData(entity, face);

        RenderMeshUtility.AddComponents(entity, manager, p_description, p_info);
        s_made.Add(entity);
        group.Add(entity);
      });
    }

    // The group lists the root first, then every part, so Instantiate copies the whole shape and
    // Destroy removes it together.
    var buffer = manager.AddBuffer<LinkedEntityGroup>(root);
    foreach (var entity in group)
      buffer.Add(entity);

    // Every MeshRenderer is switched off, including ones skipped above as disabled or meshless.
    foreach (var renderer in p_root.GetComponentsInChildren<MeshRenderer>())
      renderer.enabled = false;

    return root;
  }

  /// <summary>
  /// Instantiates a prefab disabled, tracking its whole linked entity group.
  /// </summary>
  public static Entity Instantiate(Entity p_prefab)
  {
    var manager = Manager;
    // Instantiated entities lose the Prefab tag; each copy of the group is tracked so Reset
    // removes it.
    var made = manager.Instantiate(p_prefab);
    var group = manager.GetBuffer<LinkedEntityGroup>(made);
    for (int index = 0; index < group.Length; index++)
      s_made.Add(group[index].Value);

    // SetEnabled on the root also disables the linked group, so the instance stays hidden until
    // enabled.
    manager.SetEnabled(made, false);
    return made;
  }

  /// <summary>
  /// Turns an instance's rendering on and off. Rendering is DisableRendering, a zero-size tag,
  /// and absent means rendered.
  /// </summary>
  public static void SetRendered(Entity p_root, bool p_rendered)
  {
    if (World == null || !World.IsCreated)
      return;

    var manager = Manager;
    if (!manager.Exists(p_root))
      return;

    // Without a linked group only the root itself is toggled.
    List<Entity> entities = new() { p_root };
    if (manager.HasBuffer<LinkedEntityGroup>(p_root))
    {
      var group = manager.GetBuffer<LinkedEntityGroup>(p_root);
      entities.Clear();
      for (int index = 0; index < group.Length; index++)
        entities.Add(group[index].Value);
    }

    foreach (var entity in entities)
    {
      if (!manager.Exists(entity))
        continue;

      var disabled = manager.HasComponent<DisableRendering>(entity);
      // Add or remove happens only on a change, avoiding needless structural changes.
      if (p_rendered && disabled)
        manager.RemoveComponent<DisableRendering>(entity);
      else if (!p_rendered && !disabled)
        manager.AddComponent<DisableRendering>(entity);
    }
  }

  /// <summary>
  /// Colour multiplier, set in linear space. null removes it, back to the material alone.
  /// </summary>
  public static void SetBaseColor(Entity p_entity, Color? p_color)
  {
    var manager = Manager;
    if (!manager.Exists(p_entity))
      return;

    if (p_color == null)
    {
      if (manager.HasComponent<HDRPMaterialPropertyBaseColor>(p_entity))
        manager.RemoveComponent<HDRPMaterialPropertyBaseColor>(p_entity);

      return;
    }

    // HDRP material overrides are read in linear space, so the gamma colour is converted first.
    var linear = p_color.Value.linear;
    var property = new HDRPMaterialPropertyBaseColor { Value = new float4(linear.r, linear.g, linear.b, linear.a) };
    if (manager.HasComponent<HDRPMaterialPropertyBaseColor>(p_entity))
      manager.SetComponentData(p_entity, property);
    else
      manager.AddComponentData(p_entity, property);
  }

  /// <summary>
  /// Materials whose glow the boost scales: _FullBright ones through their base colour, and
  /// ones with an emissive colour map and no exposure weight through their emissive colour.
  /// </summary>
  private static bool FullBright(Material p_material, out FullBrightFace p_face)
  {
    p_face = default;
    // Shaders with a _FullBright toggle count only when it is on, treating values below 0.5 as
    // off.
    if (p_material.shader.FindPropertyIndex("_FullBright") >= 0)
    {
      if (p_material.GetFloat("_FullBright") < 0.5f)
        return false;

      p_face = new FullBrightFace
      {
        Emission = (Vector4)p_material.GetColor("_BaseColor").linear,
        Dithered = true,
      };

      return true;
    }

    if (p_material.shader.FindPropertyIndex("_EmissiveColorMap") < 0 || p_material.GetTexture("_EmissiveColorMap") == null)
      return false;

    // An emissive material with a positive exposure weight is left out, since scaling its emissive
    // colour would not act the same way.
    if (p_material.HasProperty("_EmissiveExposureWeight") && p_material.GetFloat("_EmissiveExposureWeight") > 0f)
      return false;

    p_face = new FullBrightFace
    {
      Emission = (Vector4)p_material.GetColor("_EmissiveColor").linear,
    };

    return true;
  }

  /// <summary>
  /// Scales the glow of an instance's full-bright parts. A boost of 1 removes the overrides,
  /// back to whatever the material authored.
  /// </summary>
  public static void SetEmissionBoost(Entity p_root, float p_boost)
  {
    if (World == null || !World.IsCreated)
      return;

    var manager = Manager;
    if (!manager.Exists(p_root) || !manager.HasBuffer<LinkedEntityGroup>(p_root))
      return;

    var group = manager.GetBuffer<LinkedEntityGroup>(p_root);
    var faces = new List<Entity>();
    for (int index = 0; index < group.Length; index++)
    {
      if (manager.HasComponent<FullBrightFace>(group[index].Value))
        faces.Add(group[index].Value);
    }

    foreach (var entity in faces)
    {
      var face = manager.GetComponentData<FullBrightFace>(entity);
      // Alpha is kept as authored; only rgb scales. A boost of 2 on (0.5, 0.2, 0, 1) gives (1,
      // 0.4, 0, 1).
      var emission = new float4(face.Emission.xyz * p_boost, face.Emission.w);
      if (face.Dithered)
        SetOverride(manager, entity, new HDRPMaterialPropertyBaseColor { Value = emission }, p_boost != 1f);
      else
        SetOverride(manager, entity, new HDRPMaterialPropertyEmissiveColor { Value = emission.xyz }, p_boost != 1f);
    }
  }

  private static void SetOverride<T>(EntityManager p_manager, Entity p_entity, T p_value, bool p_on) where T : unmanaged, IComponentData
  {
    var has = p_manager.HasComponent<T>(p_entity);
    if (!p_on)
    {
      if (has)
        p_manager.RemoveComponent<T>(p_entity);
    }
    else if (has)
      p_manager.SetComponentData(p_entity, p_value);
    else
      p_manager.AddComponentData(p_entity, p_value);
  }
}

/// <summary>
/// The shape, scale and offset a shot slot's look was built from.
/// </summary>
public sealed class ShotLook
{
  public WtbShape Shape;
  public Vector3 Scale;
  public Vector3 Offset;
}
