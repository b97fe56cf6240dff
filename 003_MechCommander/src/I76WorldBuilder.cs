/*
 * Builds a Unity HDRP scene from one I76 mission. It reads the mission, sets the palette, builds
 * terrain zone meshes, draped road meshes with tarmac decals and the sky, and then one object per
 * mission entry. Each object comes from the caller's replacement callback, from an .sdf part tree
 * or from a vehicle .vcf. Materials, maps and meshes pass through keyed caches and tracking lists,
 * so Clear can destroy them all before the next Load. Once Load has run, HeightAt, NormalAt,
 * GroundAt and the other queries answer from the same Mission. Vehicles get one part tree per
 * damage state, wheels, an eye point and, on request, a cockpit tree with needles and damage
 * children.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

/// <summary>
/// Holds the scene and caches for one mission at a time. Load calls Clear, so meshes and materials
/// behind objects from earlier builds, including vehicles built directly by callers, are destroyed
/// then.
/// </summary>
public sealed class I76WorldBuilder
  {
    /// <summary>
    /// Thirty road texture names indexed by slot. BuildRoads copies this list and lets the
    /// mission's .rtm overwrite entries from slot 0 on. Slots 0–19 are reached through the asphalt
    /// cycles, 20–24 and 25–29 by roads whose number modulo 3 is 1 or 2.
    /// </summary>
    private static readonly string[] DefaultRoadTextures =
      {
        "r2anr_11.map", "r2anr_21.map", "r2anr_31.map", "r2anr_41.map", "r2anr_51.map",
        "r2anr_61.map", "r2anr_71.map", "r2anr_81.map", "r2anr_91.map", "r2anr_01.map",
        "r2ayr_11.map", "r2ayr_21.map", "r2ayr_31.map", "r2ayr_41.map", "r2ayr_51.map",
        "r2ayr_61.map", "r2ayr_71.map", "r2ayr_81.map", "r2ayr_91.map", "r2ayr_01.map",
        "r2dnr_17.map", "r2dnr_27.map", "r2dnr_37.map", "r2dnr_47.map", "r2dnr_57.map",
        "r2wnr_19.map", "r2wnr_29.map", "r2wnr_39.map", "r2wnr_49.map", "r2wnr_59.map"
      };
    /// <summary>
    /// For roads whose number is a multiple of three, quad k uses slot AsphaltCycle[k % 10],
    /// alternating between slots 0–4 and 10–14; quad 3, for example, uses slot 11.
    /// </summary>
    private static readonly int[] AsphaltCycle = { 0, 10, 1, 11, 2, 12, 3, 13, 4, 14 };
    /// <summary>
    /// The far slot paired with the same quad index and handed to I76RoadCycle beside the near
    /// slot; quad 3 pairs slot 11 with slot 16.
    /// </summary>
    private static readonly int[] AsphaltFarCycle = { 5, 15, 6, 16, 7, 17, 8, 18, 9, 19 };
    /// <summary>
    /// Mission object kinds that Load builds from an .sdf file named after the part.
    /// </summary>
    private static readonly int[] SdfClasses = { 2, 3, 4, 7, 10, 11, 12, 80, 82, 83 };
    /// <summary>
    /// Kinds built as vehicles from a .vcf, except parts named spawn or regen; a kind in neither
    /// list is skipped unless the replace callback supplies an object.
    /// </summary>
    private static readonly int[] VehicleClasses = { 1, 8, 9 };
    /// <summary>
    /// Written to the terrain material's _DepthBias; road materials get zero instead.
    /// </summary>
    private const float GroundDepthBias = 0.0005f;
    /// <summary>
    /// Kinds treated as ground: Load lifts the whole object so its top clears the terrain and adds
    /// it to GroundPieces.
    /// </summary>
    private static readonly int[] GroundClasses = { 80, 82, 83 };
    /// <summary>
    /// Nodes of this part type, in any tree BuildParts makes, are collected in groundParts and then
    /// lifted and registered like a ground object.
    /// </summary>
    private const int GroundPartType = 81;
    /// <summary>
    /// Added to every lift. TopDepth never returns below zero, so Load raises each placed object by
    /// at least this amount.
    /// </summary>
    private const float GroundClearance = 0.005f;
    /// <summary>
    /// Vertices within this height of a piece's highest vertex count as part of its top in
    /// TopDepth.
    /// </summary>
    private const float TopTolerance = 0.05f;
    /// <summary>
    /// Alpha for keyed translucent full-bright faces, applied by Make to both the base colour and
    /// the emission.
    /// </summary>
    private const float TranslucentAlpha = 0.6f;
    /// <summary>
    /// Four-character prefixes, matched case-insensitively, that make TextureMaterial draw a
    /// texture as light (Additive) instead of Lit.
    /// </summary>
    private static readonly HashSet<string> FireTextures = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
      {
        "xbd1", "xcx1", "xcs1", "xcl1", "xfr1", "xgx1", "xgr1", "xmn1",
        "xmh1", "xmg1", "xph1", "xmf1", "xbb1", "xbc1", "xbg1", "xfs1"
      };
    /// <summary>
    /// Integer forms of the FaceMode combinations that have templates, so a KeepFaceMaterials
    /// caller can key its dictionary without the private enum: 65 is Lit|Keyed and 192 is
    /// Keyed|Translucent.
    /// </summary>
    public const int KeepLit = 1;
    public const int KeepLitKeyed = 65;
    public const int KeepFullBright = 0;
    public const int KeepKeyed = 64;
    public const int KeepTranslucentKeyed = 192;
    /// <summary>
    /// HorizonPanels needs this many stems in the horizon file; one missing panel drops the whole
    /// horizon.
    /// </summary>
    public const int HorizonPanelCount = 16;
    /// <summary>
    /// Used when the mission's terrain name has no '1' at index 4; GroundMaterial loads only the
    /// first entry.
    /// </summary>
    private static readonly string[] DefaultTerrainTextures = { "terr256.map", "terr128.map", "terr64.map", "terr32.map", "terr16.map" };
    private const string I76GroundShaderName = "MekEngine/I76Ground";
    /// <summary>
    /// A drive polygon counts as the surface under a point when its plane height lies within this
    /// distance above or below the point.
    /// </summary>
    private const float DriveSurfaceWindow = 3f;
    /// <summary>
    /// Added above and below the ground's height range to set a road decal's projection depth.
    /// </summary>
    private const float RoadDecalMargin = 2f;
    /// <summary>
    /// Length added at each end of a road decal box, so the decals of neighbouring quads overlap.
    /// </summary>
    private const float RoadDecalOverlap = 0.5f;
    /// <summary>
    /// Decal layer bit for road decals; it is set in mask 3, which the terrain renderers use, so
    /// the decals land on terrain.
    /// </summary>
    private const uint RoadDecalLayer = 2u;
    private const float RoadDrawDistance = 5000f;
    /// <summary>
    /// Offset applied per earlier overlapping face in CoplanarLift: a face over n earlier faces
    /// moves n times this.
    /// </summary>
    private const float CoplanarStep = 0.002f;
    /// <summary>
    /// Gap tolerance in Separates, and the tolerance for the BDYM part's rotation diagonal in
    /// BuildCockpit.
    /// </summary>
    private const float CoplanarTouch = 0.0001f;
    /// <summary>
    /// Coplanar groups larger than this are left unlifted, which bounds the pairwise overlap tests.
    /// </summary>
    private const int CoplanarGroupMax = 64;
    public const int VehicleLods = 7;
    /// <summary>
    /// Each level of detail in a VGEO chunk stores this many consecutive part runs; state 0 is
    /// intact.
    /// </summary>
    public const int DamageStates = 4;
    /// <summary>
    /// The level of detail whose parts make up the cockpit interior.
    /// </summary>
    public const int CockpitLod = 4;
    /// <summary>
    /// A VLOC chunk needs at least this many bytes after the 8 the code subtracts from its size.
    /// Nine rotation floats start at offset 4 and end where the position at VlocPosition (4 + 9·4 =
    /// 40) begins.
    /// </summary>
    private const int VlocSize = 52;
    private const int VlocPosition = 40;
    /// <summary>
    /// A VLOC whose leading int equals this is the eye point.
    /// </summary>
    private const int EyeType = 40;
    /// <summary>
    /// Prefix of wheel node names; the wheel index is appended, so the fourth entry becomes Wheel3.
    /// </summary>
    public const string WheelName = "Wheel";
    /// <summary>
    /// For each of these textures, the first cockpit part carrying it, together with every part
    /// under it, is left out of the cockpit.
    /// </summary>
    private static readonly string[] CockpitHidden = { "zsy_320.map", "zcm_320.map", "zbk_320.map", "zbks_320.map" };
    private const int MirrorPartType = 29;

    private readonly I76Resources resources;
    /// <summary>
    /// Set by Load from the mission palette, or from I76Files.LoadScreenPalette when the mission's
    /// is missing; texture decoding uses it, so nothing here can load a map before Load.
    /// </summary>
    private UnityEngine.Color32[] palette;
    /// <summary>
    /// The material cache. Keys are texture names with mode suffixes, '#rrggbb' colour strings, or
    /// '~road', '~decal' and '~terrain' prefixed names. A null value records a failed lookup, so it
    /// is not retried.
    /// </summary>
    private readonly Dictionary<string, Material> materials = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);
    // Animated textures: every material that shows an animated texture's map,
    // keyed to the texture's frames and the face flags that reproduce it.
    private readonly Dictionary<Material, (string[] Names, FaceMode Mode, bool Clamp, bool TwoSided)> animated = 
      new Dictionary<Material, (string[] Names, FaceMode Mode, bool Clamp, bool TwoSided)>();
    // Read on demand and cached by file name.
    private readonly Dictionary<string, I76Geo> geos = new Dictionary<string, I76Geo>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Created the first time AddGeo meets an auto-playing material, then shared by every later
    /// renderer.
    /// </summary>
    private I76TextureAutoplay autoplayer;
    /// <summary>
    /// Materials whose .tmt asks for automatic playback, with seconds per frame and frame count.
    /// </summary>
    private readonly Dictionary<Material, (float Seconds, int Frames)> autoplay = 
      new Dictionary<Material, (float Seconds, int Frames)>();
    /// <summary>
    /// One template material per FaceMode without Additive, filled in the constructor.
    /// </summary>
    private readonly Dictionary<FaceMode, Material> templates = new Dictionary<FaceMode, Material>();
    /// <summary>
    /// One entry per object Load placed, in mission order; skipped objects have none.
    /// </summary>
    public readonly List<Placed> Built = new List<Placed>();
    public readonly HashSet<Transform> GroundPieces = new HashSet<Transform>();
    /// <summary>
    /// Filled only by .sdf builds, whose BuildParts call records each node's part; NodeGeos is also
    /// kept up to date by SetPartGeo.
    /// </summary>
    public readonly Dictionary<Transform, I76Part> NodeParts = new Dictionary<Transform, I76Part>();
    public readonly Dictionary<Transform, I76Geo> NodeGeos = new Dictionary<Transform, I76Geo>();
    /// <summary>
    /// Type-81 nodes found by BuildParts while one mission object is built; Load empties it before
    /// each object and reads it right after the build.
    /// </summary>
    private readonly List<Transform> groundParts = new List<Transform>();
    /// <summary>
    /// Resolved file name to every material made from that file, with its keyed and clamp flags, so
    /// SetMapPixels can rebuild each variant's map.
    /// </summary>
    private readonly Dictionary<string, List<(Material, bool, bool)>> byFile = new Dictionary<string, List<(Material, bool, bool)>>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The map SetMapPixels last gave each material; a map it replaces is destroyed.
    /// </summary>
    private readonly Dictionary<Material, Texture2D> written = new Dictionary<Material, Texture2D>();
    // Every map LoadTexture made and every mesh built, so Clear can release them.
    private readonly List<Texture2D> loadedMaps = new List<Texture2D>();
    private readonly List<Mesh> builtMeshes = new List<Mesh>();
    /// <summary>
    /// Extra drivable polygon sets, one per object root; GroundAt checks them before the
    /// heightfield.
    /// </summary>
    private readonly Dictionary<Transform, DriveSurface> driveSurfaces = new Dictionary<Transform, DriveSurface>();
    public I76Mission Mission { get; private set; }
    public GameObject Root { get; private set; }
    public string Error { get; private set; }

    /// <summary>
    /// Passed to I76Part.Orientation for every placement; it must be set before Load or a build to
    /// take effect.
    /// </summary>
    public bool Transpose;

    /// <summary>
    /// Templates are keyed without Additive; Make strips Additive before its lookup and falls back
    /// to a fresh HDRP/Lit material when a template is missing.
    /// </summary>
    public I76WorldBuilder(I76Resources p_resources)
      {
        resources = p_resources;
        templates[FaceMode.Lit] = Resources.Load<Material>("ShaderKeep/00 HDRP Lit");
        templates[FaceMode.Lit | FaceMode.Keyed] = Resources.Load<Material>("ShaderKeep/00 HDRP Lit clip");
        templates[FaceMode.None] = Resources.Load<Material>("ShaderKeep/00 HDRP Lit fullbright");
        templates[FaceMode.Keyed] = Resources.Load<Material>("ShaderKeep/00 HDRP Lit clip fullbright");
        templates[FaceMode.Keyed | FaceMode.Translucent] = Resources.Load<Material>("ShaderKeep/06 Prefab Transparent fullbright");
      }

    /// <summary>
    /// Destroys everything the builder created and empties its caches. Built, GroundPieces,
    /// NodeParts, NodeGeos and the drive surfaces are emptied by Load, not here.
    /// </summary>
    public void Clear()
      {
        if (Root != null)
          UnityEngine.Object.Destroy(Root);
        Root = null;
        foreach (Material material in materials.Values)
          if (material != null)
            UnityEngine.Object.Destroy(material);
        materials.Clear();
        foreach (Texture2D l_map in written.Values)
          if (l_map != null)
            UnityEngine.Object.Destroy(l_map);
        written.Clear();
        foreach (Texture2D l_map in loadedMaps)
          if (l_map != null)
            UnityEngine.Object.Destroy(l_map);
        loadedMaps.Clear();
        foreach (Mesh l_mesh in builtMeshes)
          UnityEngine.Object.Destroy(l_mesh);
        builtMeshes.Clear();
        animated.Clear();
        autoplay.Clear();
        byFile.Clear();
        // Dropping the geometry cache makes the next mission reread its .geo files.
        geos.Clear();
      }

    /// <summary>
    /// Returns a summary line, or null with Error set when the mission cannot be read. p_first
    /// receives the position of the first placed object. The replace callback has first say on each
    /// object, and a null from it falls through to the .sdf or vehicle builders.
    /// </summary>
    public string Load(string p_path, out Nullable<Vector3> p_first, Func<I76Part, int, GameObject> p_replace = null)
      {
        // Clear runs first, so everything built for the previous mission is destroyed, including
        // objects a caller still holds.
        Clear();
        Error = null;
        p_first = null;
        Built.Clear();
        GroundPieces.Clear();
        NodeParts.Clear();
        NodeGeos.Clear();
        driveSurfaces.Clear();
        try
          { Mission = I76Mission.Read(p_path); }
        catch (Exception l_exception)
          { Error = p_path + ": " + l_exception.Message; return null; }
        // Must come before terrain, roads and sky, since their maps are decoded with this palette.
        palette = I76Texture.Palette(resources.Read(Mission.Palette) ?? I76Files.LoadScreenPalette());

        // Root must exist before the builders below, which parent their objects to it.
        Root = new GameObject("I76 " + Mission.Name);
        BuildTerrain();
        BuildRoads();
        BuildSky();

        int l_statics = 0, l_vehicles = 0, l_skipped = 0;
        foreach ((I76Part l_part, int l_kind) in Mission.Objects)
          {
            // BuildParts appends to groundParts while this object is built, so leftovers from the
            // previous object must go.
            groundParts.Clear();
            GameObject l_object = p_replace != null ? p_replace(l_part, l_kind) : null;
            bool l_replaced = l_object != null;
            byte[] l_vcf = null;
            if (l_object == null && Array.IndexOf(SdfClasses, l_kind) >= 0)
              l_object = BuildSdf(l_part.Name + ".sdf", l_part.Name);
            else if (l_object == null && Array.IndexOf(VehicleClasses, l_kind) >= 0 && l_part.Name != "spawn" && l_part.Name != "regen")
              {
                // The .vcf bytes are kept in Placed for callers; BuildVehicle returns null when
                // they are missing, and the object is then counted as skipped.
                l_vcf = resources.Read(l_part.Name + ".vcf");
                Transform l_eye;
                l_object = BuildVehicle(l_vcf, l_part.Name + ".vcf", 0, out l_eye);
              }
            if (l_object == null)
              { l_skipped++; continue; }
            l_object.transform.SetParent(Root.transform, false);
            if (IsRoadPiece(l_part.Name))
              foreach (Renderer l_renderer in l_object.GetComponentsInChildren<Renderer>())
                l_renderer.shadowCastingMode = ShadowCastingMode.Off;
            // Placement is set before TopDepth, which compares world-space vertices with the
            // terrain; Root sits at the origin, so local and world agree.
            l_object.transform.localPosition = l_part.Position;
            l_object.transform.localRotation = l_part.Orientation(Transpose);
            // Ground kinds measure the whole object, other kinds only their type-81 parts, and the
            // largest depth wins. A top sitting 0.3 below ground gives a rise of 0.3, so the
            // object moves up 0.305.
            float l_rise = Array.IndexOf(GroundClasses, l_kind) >= 0 ? TopDepth(l_object.transform) : 0;
            foreach (Transform groundPart in groundParts)
              l_rise = Mathf.Max(l_rise, TopDepth(groundPart));
            if (l_rise + GroundClearance > 0)
              l_object.transform.position += Vector3.up * (l_rise + GroundClearance);
            // Road pieces count as ground by name even when their kind is not a ground class.
            bool l_ground = Array.IndexOf(GroundClasses, l_kind) >= 0 || IsRoadPiece(l_part.Name);
            if (l_ground)
              GroundPieces.Add(l_object.transform);
            foreach (Transform groundPart in groundParts)
              GroundPieces.Add(groundPart);
            Built.Add(new Placed
              { Object = l_object, Part = l_part, Kind = l_kind, Vcf = l_vcf, Ground = l_ground, Replaced = l_replaced });
            if (Array.IndexOf(VehicleClasses, l_kind) >= 0) l_vehicles++; else l_statics++;
            // Nullable, so the first placed object is recorded even when it sits at the origin.
            if (p_first == null) p_first = l_part.Position;
          }
        return string.Format("{0}: {1} objects, {2} vehicles, {3} roads, {4} not drawn", Mission.Name, l_statics, l_vehicles, Mission.Roads.Count, l_skipped);
      }

    /// <summary>How far the piece's top vertices sit below the ground under them.</summary>
    private float TopDepth(Transform piece)
      {
        // Works in two passes. The first finds the highest vertex in the piece's own frame. The
        // second takes the vertices within TopTolerance of it and finds the largest amount by
        // which the terrain at their world x,z exceeds their world y. The result is never
        // negative.
        Matrix4x4 toPiece = piece.worldToLocalMatrix;
        float l_top = float.NegativeInfinity;
        foreach (MeshFilter l_filter in piece.GetComponentsInChildren<MeshFilter>())
          {
            if (l_filter.sharedMesh == null) continue;
            // Mesh space to piece space, so 'top' is measured along the piece's own up axis even
            // when it is tilted.
            Matrix4x4 l_chain = toPiece * l_filter.transform.localToWorldMatrix;
            foreach (Vector3 l_vertex in l_filter.sharedMesh.vertices)
              l_top = Mathf.Max(l_top, l_chain.MultiplyPoint3x4(l_vertex).y);
          }
        // No mesh vertices at all: nothing to lift.
        if (float.IsNegativeInfinity(l_top)) return 0;
        float l_depth = 0;
        foreach (MeshFilter l_filter in piece.GetComponentsInChildren<MeshFilter>())
          {
            if (l_filter.sharedMesh == null) continue;
            Matrix4x4 l_chain = toPiece * l_filter.transform.localToWorldMatrix;
            Matrix4x4 l_world = l_filter.transform.localToWorldMatrix;
            foreach (Vector3 l_vertex in l_filter.sharedMesh.vertices)
              {
                // With the top at 2.0, a vertex at 1.96 counts as top and one at 1.9 does not.
                if (l_chain.MultiplyPoint3x4(l_vertex).y < l_top - TopTolerance) continue;
                Vector3 l_point = l_world.MultiplyPoint3x4(l_vertex);
                l_depth = Mathf.Max(l_depth, HeightAt(l_point.x, l_point.z) - l_point.y);
              }
          }
        return l_depth;
      }

    /// <summary>Pieces whose textures are clamped rather than wrapped.</summary>
    private static bool ClampedPiece(string name)
      {
        return name != null && (name.StartsWith("ija23", StringComparison.OrdinalIgnoreCase) || name.StartsWith("ita23", StringComparison.OrdinalIgnoreCase));
      }

    /// <summary>Road pieces by name.</summary>
    private static bool IsRoadPiece(string name)
      {
        // Load uses this both to turn off shadows and to treat the object as ground.
        return name != null && (name.StartsWith("ij", StringComparison.OrdinalIgnoreCase) || name.StartsWith("id", StringComparison.OrdinalIgnoreCase) || name.IndexOf("lot", StringComparison.OrdinalIgnoreCase) >= 0);
      }

    /// <summary>Fire textures, drawn as light.</summary>
    private static bool IsFire(string p_name)
      {
        // Only the first four characters are compared, so any suffix matches; names shorter than
        // four are never fire.
        return p_name.Length >= 4 && FireTextures.Contains(p_name.Substring(0, 4));
      }

    /// <summary>The face's own flags, before the mesh gets a say.</summary>
    private static FaceMode ModeOf(I76Geo.Face p_face)
      {
        // A nonzero Flags2 overrides everything and gives keyed translucent. Otherwise Flags0
        // equal to 5 selects Lit, and the 4 bit of Flags1 adds Keyed; Flags0 5 with Flags1 4 gives
        // Lit|Keyed.
        if (p_face.Flags2 != 0)
          return FaceMode.Keyed | FaceMode.Translucent;
        FaceMode l_mode = p_face.Flags0 == 5 ? FaceMode.Lit : FaceMode.None;
        if ((p_face.Flags1 & 4) != 0)
          l_mode |= FaceMode.Keyed;
        return l_mode;
      }

    /// <summary>A texture's material: cached, and its map loaded once.</summary>
    private Material TextureMaterial(string name, FaceMode p_mode = FaceMode.Lit, bool p_clamp = false, bool p_twoSided = false)
      {
        // Empty names and the literal 'null' give no material; AddGeo then falls back to the face
        // colour.
        if (string.IsNullOrEmpty(name) || name.Equals("null", StringComparison.OrdinalIgnoreCase)) return null;
        // Fire keeps Keyed and Translucent but swaps Lit for Additive, so Lit|Keyed becomes
        // Keyed|Additive.
        if (IsFire(name))
          p_mode = p_mode & ~FaceMode.Lit | FaceMode.Additive;
        // The key is the bare name for Lit and name~hex mode otherwise, plus ~clamp and ~2s. For
        // example, 'abc.map' with Keyed and clamp gives 'abc.map~40~clamp'. ShowsTexture relies on
        // everything after the first '~' being a suffix.
        string l_key = p_mode == FaceMode.Lit ? name : string.Format("{0}~{1:x2}", name, (int)p_mode);
        if (p_clamp) l_key += "~clamp";
        if (p_twoSided) l_key += "~2s";
        Material existing;
        // A cached null is returned as well, so a missing texture is looked up only once.
        if (materials.TryGetValue(l_key, out existing)) return existing;
        // Resolve may follow a .tmt to the texture of its first frame; it also reports the frame
        // names and any autoplay interval.
        string l_file = Resolve(name, out string[] l_animation, out float l_rate);
        Material l_result = null;
        if (l_file != null)
          {
            Texture2D l_map = LoadTexture(l_file, (p_mode & FaceMode.Keyed) != 0);
            if (l_map != null)
              {
                if (p_clamp)
                  l_map.wrapMode = TextureWrapMode.Clamp;
                l_result = Make(l_map, Color.white, l_key, p_mode, p_twoSided);
              }
          }
        materials[l_key] = l_result;
        if (l_result != null)
          {
            List<(Material, bool, bool)> l_group;
            if (!byFile.TryGetValue(l_file, out l_group))
              byFile[l_file] = l_group = new List<(Material, bool, bool)>();
            // Grouped by resolved file, so every mode and clamp variant of one map can be found
            // again by SetMapPixels.
            l_group.Add((l_result, (p_mode & FaceMode.Keyed) != 0, p_clamp));
          }
        if (l_result != null && l_animation != null)
          {
            // The flags are kept so TextureFrame can build every frame with the same mode,
            // clamping and sidedness.
            animated[l_result] = (l_animation, p_mode, p_clamp, p_twoSided);
            // Only .tmt files that ask for autoplay give a positive interval; AddGeo hands such
            // materials to I76TextureAutoplay.
            if (l_rate > 0) autoplay[l_result] = (l_rate, l_animation.Length);
          }
        return l_result;
      }

    private Texture2D LoadTexture(string p_file, bool p_keyed)
      {
        // The palette and alpha target the decoder reports are the ones Create uses. Every created
        // map is listed for Clear.
        byte[] l_pixels = I76Texture.Load(resources, p_file, palette, out int l_width, out int l_height, out UnityEngine.Color32[] l_palette, out int l_alphaTarget);
        if (l_pixels == null) return null;
        Texture2D l_loaded = I76Texture.Create(l_pixels, l_width, l_height, l_palette, p_file, p_keyed, l_alphaTarget);
        if (l_loaded != null) loadedMaps.Add(l_loaded);
        return l_loaded;
      }

    /// <summary>
    /// Replaces every material showing a map with what that map has become.
    /// </summary>
    public void SetMapPixels(string p_name, byte[] p_pixels, int p_width, int p_height)
      {
        // Looks up by resolved file, so every variant of the map is refreshed; a name never loaded
        // through TextureMaterial changes nothing.
        string l_file = Resolve(p_name);
        List<(Material Material, bool Keyed, bool Clamp)> l_group;
        if (l_file == null || !byFile.TryGetValue(l_file, out l_group)) return;
        foreach ((Material l_material, bool l_keyed, bool l_clamp) in l_group)
          {
            if (l_material == null) continue;
            // A fresh map per material, since keyed and clamped variants need different texture
            // settings; these maps use the mission palette.
            Texture2D l_map = I76Texture.Create(p_pixels, p_width, p_height, palette, l_file, l_keyed);
            if (l_clamp)
              l_map.wrapMode = TextureWrapMode.Clamp;
            // Only slots that already hold a map are replaced, so an untextured material never
            // gains one.
            if (l_material.GetTexture("_BaseColorMap") != null) l_material.SetTexture("_BaseColorMap", l_map);
            if (l_material.HasProperty("_EmissiveColorMap") && l_material.GetTexture("_EmissiveColorMap") != null)
              l_material.SetTexture("_EmissiveColorMap", l_map);
            Texture2D l_previous;
            // The map this method wrote last time is destroyed; the original from LoadTexture
            // stays in loadedMaps until Clear.
            if (written.TryGetValue(l_material, out l_previous) && l_previous != null)
              UnityEngine.Object.Destroy(l_previous);
            written[l_material] = l_map;
          }
      }

    /// <summary>The material for one frame of an animated texture, or null.</summary>
    public Material TextureFrame(Material p_material, int p_index)
      {
        // A material that is not animated, or an index outside the frame list, gives null. Frames
        // go through the cache, so repeated calls return the same material.
        if (p_material == null || !animated.TryGetValue(p_material, out var l_rules) || p_index < 0 || p_index >= l_rules.Names.Length)
          return null;
        return TextureMaterial(l_rules.Names[p_index], l_rules.Mode, l_rules.Clamp, l_rules.TwoSided);
      }

    /// <summary>A keyed, translucent, clamped and two-sided material for a sprite.</summary>
    public Material SpriteMaterial(string p_name)
      {
        // A fire name still gains Additive, giving Keyed|Translucent|Additive, which Make draws
        // from the Keyed|Translucent template.
        return TextureMaterial(p_name, FaceMode.Keyed | FaceMode.Translucent, true, true);
      }

    public bool IsAnimated(Material p_material) => p_material != null && animated.ContainsKey(p_material);
    public Color32[] Palette => palette;

    /// <summary>An animated material's frame set and its keying, for a caller that decodes frames itself.</summary>
    public bool AnimatedInfo(Material p_material, out string[] p_names, out bool p_keyed)
      {
        p_names = null;
        p_keyed = false;
        if (p_material == null || !animated.TryGetValue(p_material, out var l_rules)) return false;
        // Item1 is the frame names and Item2 the mode the animation was made with.
        p_names = l_rules.Item1;
        p_keyed = (l_rules.Item2 & FaceMode.Keyed) != 0;
        return true;
      }

    /// <summary>An animated frame's pixels, for a caller that builds its own map.</summary>
    public byte[] FramePixels(string p_name, out int p_width, out int p_height)
      {
        p_width = p_height = 0;
        string l_file = Resolve(p_name);
        // Decodes the raw frame without a palette; width and height stay zero when the name does
        // not resolve.
        return l_file == null ? null : I76Texture.Decode(resources, resources.Read(l_file), l_file, out p_width, out p_height);
      }

    private string Resolve(string name)
      {
        return Resolve(name, out _, out _);
      }

    /// <summary>The texture a name selects now, and the frames its animation cycles through, or null.</summary>
    private string Resolve(string name, out string[] p_frames, out float p_interval)
      {
        // A .tmt beside the name, or the name itself when it is one, redirects to the texture
        // named at byte 64, the first of the 8-byte frame names that fill the rest of the file.
        // Then .map is tried before .vqm; the result is null when neither exists.
        p_frames = null;
        p_interval = 0;
        string l_stem = Path.GetFileNameWithoutExtension(name);
        string l_tmt = name.EndsWith(".tmt", StringComparison.OrdinalIgnoreCase) ? name : l_stem + ".tmt";
        if (resources.Exists(l_tmt))
          {
            byte[] l_data = resources.Read(l_tmt);
            // At least 72 bytes: the 64-byte header plus one frame name.
            if (l_data != null && l_data.Length >= 72)
              {
                l_stem = I76Catalog.Text(l_data, 64, 8);
                float l_rate = BitConverter.ToSingle(l_data, 40);
                int l_mode = BitConverter.ToInt32(l_data, 44);
                // Autoplay only when both low bits of the mode word are set. The rate is frames
                // per second, so a rate of 10 gives a 0.1-second interval.
                if ((l_mode & 3) == 3 && l_rate > 0)
                  p_interval = 1 / l_rate;
                // Frame count from the length: a 96-byte file holds (96 − 64) / 8 = 4 names, and a
                // trailing partial name is dropped.
                p_frames = new string[(l_data.Length - 64) / 8];
                for (int l_frame = 0; l_frame < p_frames.Length; l_frame++)
                  p_frames[l_frame] = I76Catalog.Text(l_data, 64 + l_frame * 8, 8);
              }
          }
        foreach (string l_extension in new[] { ".map", ".vqm" })
          if (resources.Exists(l_stem + l_extension))
            return l_stem + l_extension;
        return null;
      }

    public Material FlatMaterial(Color32 p_color)
      {
        // Lit, two-sided and untextured, shared through the colour cache.
        return ColorMaterial(p_color, true);
      }

    /// <summary>A face's colour drawn as light rather than reflection.</summary>
    public Material FireMaterial(UnityEngine.Color32 p_color)
      {
        // Keyed by RGB with a '~fire' suffix, apart from ColorMaterial's keys; alpha plays no part
        // in the key.
        string l_key = string.Format("#{0:x2}{1:x2}{2:x2}~fire", p_color.r, p_color.g, p_color.b);
        Material l_material;
        if (materials.TryGetValue(l_key, out l_material)) return l_material;
        l_material = Make(null, p_color, l_key, FaceMode.Additive, true);
        materials[l_key] = l_material;
        return l_material;
      }

    private Material ColorMaterial(UnityEngine.Color32 color, bool p_twoSided = false)
      {
        // Alpha is not part of the key, so colours that differ only in alpha share the first
        // material made.
        var l_key = string.Format("#{0:x2}{1:x2}{2:x2}{3}", color.r, color.g, color.b, p_twoSided ? "~2s" : "");
        Material existing;
        if (materials.TryGetValue(l_key, out existing))
          return existing;
        Material material = Make(null, color, l_key, FaceMode.Lit, p_twoSided);
        materials[l_key] = material;
        return material;
      }

    private Material Make(Texture2D texture, Color color, string name, FaceMode p_mode, bool p_twoSided)
      {
        return Make(templates, texture, color, name, p_mode, p_twoSided);
      }

    /// <summary>Every mode a piece can draw with, made up front.</summary>
    public static List<Material> KeepFaceMaterials(Dictionary<int, Material> p_templates, Texture2D p_texture)
      {
        // The caller's int keys are cast to FaceMode, which is why the Keep constants carry the
        // enum's values. The loops yield 9 modes × textured or flat × one- or two-sided = 36
        // materials, in that nesting order.
        var l_modes = new Dictionary<FaceMode, Material>();
        foreach (var l_pair in p_templates)
          l_modes[(FaceMode)l_pair.Key] = l_pair.Value;
        var l_result = new List<Material>();
        FaceMode[] l_all = { FaceMode.Lit, FaceMode.Lit | FaceMode.Keyed, FaceMode.None,
          FaceMode.Keyed, FaceMode.Keyed | FaceMode.Translucent,
          FaceMode.Additive, FaceMode.Keyed | FaceMode.Additive, FaceMode.Lit | FaceMode.Additive, FaceMode.Lit | FaceMode.Keyed | FaceMode.Additive };
        foreach (FaceMode l_mode in l_all)
          foreach (bool l_textured in new[] { true, false })
            foreach (bool l_twoSided in new[] { false, true })
              l_result.Add(Make(l_modes, l_textured ? p_texture : null, Color.white, string.Format("I76 face {0:x}{1}{2}", (int)l_mode, l_textured ? "" : " flat", l_twoSided ? " 2s" : ""), l_mode, l_twoSided));
        return l_result;
      }

    private static Material Make(Dictionary<FaceMode, Material> templates, Texture2D texture, Color color, string name, FaceMode p_mode, bool p_twoSided)
      {
        // Additive is removed before the lookup, so a fire face uses the template of its remaining
        // flags; with no template, a fresh HDRP/Lit material is made.
        templates.TryGetValue(p_mode & ~FaceMode.Additive, out var l_template);
        Material l_material = l_template != null ? new Material(l_template) : new Material(Shader.Find("HDRP/Lit"));
        l_material.name = name;
        if (texture != null)
          l_material.SetTexture("_BaseColorMap", texture);
        if ((p_mode & FaceMode.Additive) != 0)
          {
            // A light: the card glows with the colour of the texture itself.
            l_material.SetColor("_BaseColor", Color.black);
            if (texture != null) l_material.SetTexture("_EmissiveColorMap", texture);
            l_material.SetColor("_EmissiveColor", texture != null ? Color.white : color);
            l_material.SetFloat("_EmissiveExposureWeight", 0);
            // Made transparent with additive blending (_BlendMode 1) and no depth writes, so
            // glowing faces add light and do not hide what lies behind them.
            HDMaterial.SetSurfaceType(l_material, true);
            l_material.SetFloat("_BlendMode", 1);
            l_material.SetFloat("_ZWrite", 0);
            l_material.SetFloat("_TransparentZWrite", 0);
            l_material.SetFloat("_EnableBlendModePreserveSpecularLighting", 0);
            l_material.SetFloat("_EnableFogOnTransparent", 1);
          }
        else if ((p_mode & FaceMode.Lit) != 0 || texture == null)
          {
            // Lit faces and untextured faces use the colour as base tint; a textured Lit face is
            // tinted white here.
            l_material.SetColor("_BaseColor", color);
          }
        else
          {
            // Full bright: half the colour lit, the same colour added as emission.
            float l_alpha = (p_mode & FaceMode.Translucent) != 0 ? TranslucentAlpha : 1;
            l_material.SetColor("_BaseColor", new Color(0.5f, 0.5f, 0.5f, l_alpha));
            l_material.SetTexture("_EmissiveColorMap", texture);
            l_material.SetColor("_EmissiveColor", Color.white * l_alpha);
            l_material.SetFloat("_EmissiveExposureWeight", 0);
          }
        l_material.SetFloat("_Smoothness", 0);
        // Cull 0 is off and 2 is back-face culling, so two-sided faces draw both sides.
        float l_cull = p_twoSided ? 0 : 2;
        l_material.SetFloat("_DoubleSidedEnable", p_twoSided ? 1 : 0);
        l_material.SetFloat("_CullMode", l_cull);
        l_material.SetFloat("_CullModeForward", l_cull);
        WorldFade.Validate(l_material);
        WorldFade.Adopt(l_material);
        return l_material;
      }

    /// <summary>Sky and horizon.</summary>
    private void BuildSky()
      {
        // An unresolved sky name passes a null map to I76Sky.Apply. Only a null return from Apply
        // sets Error.
        string l_file = Resolve(Mission.Sky ?? "");
        Texture2D l_sky = l_file != null ? LoadTexture(l_file, false) : null;
        if (I76Sky.Apply(Root.transform, palette, l_sky, HorizonPanels(), Mission.Hour, Mission.ViewDistance) == null)
          Error = "No compute shaders: no sky";
      }

    /// <summary>The horizon's panels; null when any of them is missing.</summary>
    private Texture2D[] HorizonPanels()
      {
        // No horizon file named or found: the sky is built without panels.
        byte[] l_data = string.IsNullOrEmpty(Mission.Horizon) ? null : resources.Read(Mission.Horizon);
        if (l_data == null) return null;
        // The stems are letter-led; anything between them is skipped.
        string l_text = System.Text.Encoding.ASCII.GetString(l_data);
        var l_separators = new[] { ' ', ',', '\t', '\r', '\n' };
        var l_panels = new Texture2D[HorizonPanelCount];
        int l_position = 0;
        for (int l_which = 0; l_which < l_panels.Length; l_which++)
          {
            // From the second stem on, skip ahead to the next letter, passing over separators and
            // any other non-letters. The first stem starts at byte 0, so a leading separator makes
            // it empty and drops the horizon.
            if (l_which > 0)
              while (l_position < l_text.Length && !char.IsLetter(l_text[l_position])) l_position++;
            // A stem ends at the next separator or at the end of the text.
            int l_end = l_text.IndexOfAny(l_separators, l_position);
            if (l_end < 0) l_end = l_text.Length;
            string l_stem = l_text.Substring(l_position, l_end - l_position);
            l_position = l_end;
            string l_file = l_stem.Length > 0 ? Resolve(l_stem) : null;
            // Keyed decoding; the wrap mode below is clamped so panel edges do not bleed into each
            // other.
            l_panels[l_which] = l_file != null ? LoadTexture(l_file, true) : null;
            // One missing panel abandons the whole set; panels already loaded stay in loadedMaps
            // until Clear.
            if (l_panels[l_which] == null)
              {
                Debug.LogWarning("I76WorldBuilder: Horizon Texture (" + l_stem + ") not found.");
                return null;
              }
            l_panels[l_which].wrapMode = TextureWrapMode.Clamp;
          }
        return l_panels;
      }

    /// <summary>The terrain: one mesh per declared zone.</summary>
    private void BuildTerrain()
      {
        // Without terrain no ground meshes are built at all, not even the flat sheet for empty
        // zones.
        if (!Mission.HasTerrain) return;
        Material ground = GroundMaterial();
        var l_root = new GameObject("Terrain");
        l_root.transform.SetParent(Root.transform, false);
        // An 80×80 grid of zones, each 128 cells of 5 units, so 640 units wide, the same square
        // BuildEmptyZones uses.
        for (int l_zg = 0; l_zg < 80; l_zg++)
          for (int l_zx = 0; l_zx < 80; l_zx++)
            if (Mission.ZoneAt(l_zx, l_zg) >= 0)
              {
                // One zone: 128x128 cells, a 129x129 lattice shared with its neighbours.
                var l_vertices = new Vector3[129 * 129];
                var l_uvs = new Vector2[l_vertices.Length];
                for (int l_j = 0; l_j <= 128; l_j++)
                  for (int l_i = 0; l_i <= 128; l_i++)
                    {
                      // Absolute cell coordinates. Zone (2,1), cell (3,4) is cell (259,132), at x
                      // 1295 and z 660. UVs repeat the texture every 8 cells.
                      int l_ax = l_zx * 128 + l_i, l_az = l_zg * 128 + l_j;
                      l_vertices[l_j * 129 + l_i] = new Vector3(l_ax * 5f, Mission.HeightAtCell(l_ax, l_az), l_az * 5f);
                      l_uvs[l_j * 129 + l_i] = new Vector2(l_ax * 0.125f, l_az * 0.125f);
                    }
                int[] l_triangles = new int[128 * 128 * 6];
                int l_tri = 0;
                for (int l_j = 0; l_j < 128; l_j++)
                  for (int l_i = 0; l_i < 128; l_i++)
                    {
                      // Two triangles per cell, a,c,b and b,c,d, where b is one column on and c
                      // one row on; this winding makes RecalculateNormals point them up.
                      int l_a = l_j * 129 + l_i, l_b = l_a + 1, l_c = l_a + 129, l_d = l_c + 1;
                      l_triangles[l_tri++] = l_a;
                      l_triangles[l_tri++] = l_c;
                      l_triangles[l_tri++] = l_b;
                      l_triangles[l_tri++] = l_b;
                      l_triangles[l_tri++] = l_c;
                      l_triangles[l_tri++] = l_d;
                    }
                Mesh l_mesh = new Mesh { name = string.Format("Zone {0},{1}", l_zx, l_zg), indexFormat = IndexFormat.UInt32, vertices = l_vertices, uv = l_uvs, triangles = l_triangles };
                l_mesh.RecalculateNormals();
                l_mesh.RecalculateBounds();
                builtMeshes.Add(l_mesh);
                // Mask 3 includes the road decal bit 2, so road decals project onto these
                // renderers.
                AddMesh(l_root, l_mesh.name, l_mesh, new[] { ground }).renderingLayerMask = 3;
              }
        BuildEmptyZones(l_root, ground);
      }

    /// <summary>The zones the mission declares empty: one flat sheet.</summary>
    private void BuildEmptyZones(GameObject terrain, Material ground)
      {
        // One quad at height 0 for each zone without data, all in one mesh. Dividing by 40 keeps
        // the real zones' repeat of 0.125 per 5-unit cell.
        var l_vertices = new List<Vector3>();
        var l_uvs = new List<Vector2>();
        var l_triangles = new List<int>();
        for (int l_zg = 0; l_zg < 80; l_zg++)
          for (int l_zx = 0; l_zx < 80; l_zx++)
            if (Mission.ZoneAt(l_zx, l_zg) < 0)
              {
                int l_first = l_vertices.Count;
                float l_x0 = l_zx * 640f, l_z0 = l_zg * 640f;
                float l_x1 = l_x0 + 640f, l_z1 = l_z0 + 640f;
                l_vertices.Add(new Vector3(l_x0, 0, l_z0));
                l_vertices.Add(new Vector3(l_x1, 0, l_z0));
                l_vertices.Add(new Vector3(l_x0, 0, l_z1));
                l_vertices.Add(new Vector3(l_x1, 0, l_z1));
                foreach (Vector3 l_vertex in l_vertices.GetRange(l_first, 4))
                  l_uvs.Add(new Vector2(l_vertex.x, l_vertex.z) / 40f);
                l_triangles.AddRange(new[] { l_first, l_first + 2, l_first + 1, l_first + 1, l_first + 2, l_first + 3 });
              }
        // Every zone has data: no sheet.
        if (l_vertices.Count == 0) return;
        Mesh l_mesh = new Mesh { name = "Empty zones", indexFormat = IndexFormat.UInt32 };
        builtMeshes.Add(l_mesh);
        l_mesh.SetVertices(l_vertices);
        l_mesh.SetUVs(0, l_uvs);
        l_mesh.SetTriangles(l_triangles, 0);
        l_mesh.RecalculateNormals();
        l_mesh.RecalculateBounds();
        AddMesh(terrain, l_mesh.name, l_mesh, new[] { ground }).renderingLayerMask = 3;
      }

    private Material GroundMaterial()
      {
        Material l_material = NewI76GroundMaterial();
        l_material.name = "I76 terrain";
        l_material.SetFloat("_DepthBias", GroundDepthBias);
        l_material.SetFloat("_Smoothness", 0);
        // Only the first name of the set is used; without its map the material keeps a flat base
        // colour.
        string l_file = Resolve(TerrainTextureNames(Mission.TerrainTexture)[0]);
        Texture2D l_map = l_file != null ? LoadTexture(l_file, false) : null;
        if (l_map != null) l_material.SetTexture("_BaseColorMap", l_map);
        else l_material.SetColor("_BaseColor", new Color32(120, 110, 90, 255));
        // Cached so Clear destroys it with the rest.
        materials["~terrain"] = l_material;
        return l_material;
      }

    /// <summary>The terrain's five texture names, detail first.</summary>
    private static string[] TerrainTextureNames(string p_name)
      {
        // A name with '1' at index 4 expands to five names by replacing that character with '2' to
        // '6', so 'abcd1x.map' gives 'abcd2x.map' through 'abcd6x.map'. Any other name uses the
        // defaults.
        if (string.IsNullOrEmpty(p_name) || p_name.Length <= 4 || p_name[4] != '1') return DefaultTerrainTextures;
        var l_names = new string[5];
        for (int l_set = 0; l_set < l_names.Length; l_set++)
          l_names[l_set] = p_name.Substring(0, 4) + (char)('2' + l_set) + p_name.Substring(5);
        return l_names;
      }

    /// <summary>A world material switched to the ground shader.</summary>
    /// <remarks>
    /// If the shader is missing, Shader.Find returns null, the material keeps
    /// its original shader and the error below names the cause.
    /// </remarks>
    public static Material NewI76GroundMaterial()
      {
        Material l_material = TextureOverrides.NewWorldMaterial(null);
        Shader l_shader = Shader.Find(I76GroundShaderName);
        if (l_shader != null)
          l_material.shader = l_shader;
        else
          Debug.LogError("I76Ground shader not found (" + I76GroundShaderName + "); check the shader graph imported without errors.");
        return l_material;
      }

    /// <summary>A road's tarmac, one per texture.</summary>
    private Material RoadMaterial(string p_texture)
      {
        string l_key = "~road " + p_texture;
        Material existing;
        if (materials.TryGetValue(l_key, out existing)) return existing;
        Material l_material = null;
        // Borrows the map of the two-sided Lit texture material instead of loading its own, then
        // puts it on the ground shader with no depth bias.
        Texture l_map = TextureMaterial(p_texture, FaceMode.Lit, false, true)?.GetTexture("_BaseColorMap");
        if (l_map != null)
          {
            l_material = NewI76GroundMaterial();
            l_material.name = "I76 road " + p_texture;
            l_material.SetFloat("_DepthBias", 0);
            l_material.SetFloat("_Smoothness", 0);
            l_material.SetTexture("_BaseColorMap", l_map);
          }
        // Null is cached when the texture is missing; BuildRoads then falls back to a flat grey
        // material.
        materials[l_key] = l_material;
        return l_material;
      }

    /// <summary>The ground's surface normal beneath (x, z), from the triangle of the cell it falls in.</summary>
    public Vector3 NormalAt(float x, float z)
      {
        // Each 5-unit cell is split along its diagonal from (col,row) to (col+1,row+1). The point
        // lies in the triangle on the x side when its fraction along z is at most its fraction
        // along x; that triangle's x and z slopes set the normal.
        float l_bx = x / 5f, l_bz = z / 5f;
        int l_col = Mathf.FloorToInt(l_bx), l_row = Mathf.FloorToInt(l_bz);
        float l_dh, l_dv;
        if (l_bz - l_row <= l_bx - l_col)
          {
            float l_shared = Mission.HeightAtCell(l_col + 1, l_row);
            l_dh = l_shared - Mission.HeightAtCell(l_col, l_row);
            l_dv = Mission.HeightAtCell(l_col + 1, l_row + 1) - l_shared;
          }
        else
          {
            float l_shared = Mission.HeightAtCell(l_col, l_row + 1);
            l_dh = Mission.HeightAtCell(l_col + 1, l_row + 1) - l_shared;
            l_dv = l_shared - Mission.HeightAtCell(l_col, l_row);
          }
        // A rise of 5 along x with flat z gives (−1, 1, 0)/√2, a 45° slope.
        return new Vector3(-l_dh / 5f, 1, -l_dv / 5f).normalized;
      }

    public int SurfaceAt(float x, float z)
      {
        // Rounds to the nearest lattice point, unlike HeightAt, which interpolates from the cell's
        // lower corner.
        return Mission.SurfaceAtCell(Mathf.RoundToInt(x / 5f), Mathf.RoundToInt(z / 5f));
      }

    public void SetDriveSurface(Transform p_root, Vector3 p_center, float p_radius, List<DrivePoly> p_polys)
      {
        // Replaces any earlier set for this root; a null or empty list only removes it.
        RemoveDriveSurface(p_root);
        if (p_polys == null || p_polys.Count == 0) return;
        var l_surface = new DriveSurface { Center = p_center, Radius = p_radius };
        // Stored in reverse, so GroundAt tests the last polygon given first.
        for (int l_index = p_polys.Count - 1; l_index >= 0; l_index--)
          l_surface.Polys.Add(p_polys[l_index]);
        driveSurfaces[p_root] = l_surface;
      }

    public void RemoveDriveSurface(Transform p_root)
      {
        driveSurfaces.Remove(p_root);
      }

    public float GroundAt(Vector3 p_at, out Vector3 p_normal)
      {
        // Prefers the highest drive polygon whose plane height lies within DriveSurfaceWindow of
        // the point. Failing that, it takes the highest polygon below the point, collected only
        // while no window match exists yet. Failing both, it returns the terrain height and
        // normal.
        float l_drive = -1e30f, l_tile = -1e30f;
        Vector3 l_driveNormal = Vector3.up, l_tileNormal = Vector3.up;
        foreach (DriveSurface l_surface in driveSurfaces.Values)
          {
            float l_dx = p_at.x - l_surface.Center.x, l_dz = p_at.z - l_surface.Center.z;
            // Surfaces whose centre lies farther than their radius in x/z are skipped.
            if (l_dx * l_dx + l_dz * l_dz > l_surface.Radius * l_surface.Radius) continue;
            foreach (DrivePoly l_poly in l_surface.Polys)
              {
                DrivePoly l_drivePoly = l_poly;
                if (!PolyContains(l_drivePoly.Corners, p_at.x, p_at.z))
                  continue;
                // Height of the plane n·p + D = 0 at x,z is y = −(nx·x + nz·z + D)/ny, so normal
                // (0,1,0) with D −10 gives 10.
                float l_y = -(l_drivePoly.Normal.x * p_at.x + l_drivePoly.Normal.z * p_at.z + l_drivePoly.D) / l_drivePoly.Normal.y;
                if (l_drive == -1e30f && l_y < p_at.y && l_tile < l_y)
                  { l_tile = l_y; l_tileNormal = l_drivePoly.Normal; }
                if (p_at.y < l_y + DriveSurfaceWindow && l_y - DriveSurfaceWindow < p_at.y && l_drive < l_y)
                  { l_drive = l_y; l_driveNormal = l_drivePoly.Normal; }
                // Per surface, only the first polygon in stored order that contains the point is
                // used.
                break;
              }
          }
        if (l_drive > -1e30f) { p_normal = l_driveNormal; return l_drive; }
        if (l_tile > -1e30f) { p_normal = l_tileNormal; return l_tile; }
        p_normal = NormalAt(p_at.x, p_at.z);
        return HeightAt(p_at.x, p_at.z);
      }

    public float GroundAt(Vector3 p_at)
      {
        Vector3 l_unused;
        return GroundAt(p_at, out l_unused);
      }

    /// <summary>Even-odd point-in-polygon test on the x/z plane.</summary>
    private static bool PolyContains(Vector3[] p_corners, float p_x, float p_z)
      {
        // Each edge that straddles the point's z and crosses it right of x flips the result; the
        // straddle test also keeps the division away from edges with equal z.
        bool l_inside = false;
        for (int l_index = 0, l_previous = p_corners.Length - 1; l_index < p_corners.Length; l_previous = l_index++)
          {
            Vector3 l_a = p_corners[l_index], l_b = p_corners[l_previous];
            if ((l_a.z > p_z) != (l_b.z > p_z)
              && p_x < (l_b.x - l_a.x) * (p_z - l_a.z) / (l_b.z - l_a.z) + l_a.x)
              l_inside = !l_inside;
          }
        return l_inside;
      }

    public bool ObstacleAt(float x, float z)
      {
        return Mission.ObstacleAtCell(Mathf.RoundToInt(x / 5f), Mathf.RoundToInt(z / 5f));
      }

    /// <summary>Height at (x, z), bilinearly interpolated from the heightfield.</summary>
    public float HeightAt(float x, float z)
      {
        // At x 7.5, z 2.5 both fractions are 0.5 in cell (1,0), giving the mean of its four corner
        // heights. Negative coordinates floor to the cell below.
        float l_fx = x / 5f, l_fz = z / 5f;
        int l_x = Mathf.FloorToInt(l_fx), l_z = Mathf.FloorToInt(l_fz);
        float l_tx = l_fx - l_x, l_tz = l_fz - l_z;
        float l_h00 = Mission.HeightAtCell(l_x, l_z), l_h10 = Mission.HeightAtCell(l_x + 1, l_z);
        float l_h01 = Mission.HeightAtCell(l_x, l_z + 1), l_h11 = Mission.HeightAtCell(l_x + 1, l_z + 1);
        return Mathf.Lerp(Mathf.Lerp(l_h00, l_h10, l_tx), Mathf.Lerp(l_h01, l_h11, l_tx), l_tz);
      }

    /// <summary>The mission's roads, draped on the heightfield.</summary>
    private void BuildRoads()
      {
        // The mission's own .rtm overrides the default texture list.
        var l_textures = (string[])DefaultRoadTextures.Clone();
        // The table is named after the mission in lower case. Its nonempty trimmed lines fill
        // slots from 0 in order, and lines beyond thirty are ignored.
        byte[] l_roadTable = resources.Read(Mission.Name.ToLowerInvariant() + ".rtm");
        if (l_roadTable != null)
          {
            int l_count = 0;
            foreach (string l_line in System.Text.Encoding.ASCII.GetString(l_roadTable).Split('\n'))
              {
                string l_name = l_line.Trim();
                if (l_name.Length > 0 && l_count < l_textures.Length) l_textures[l_count++] = l_name;
              }
          }
        var l_holder = new GameObject("Roads");
        l_holder.transform.SetParent(Root.transform, false);
        I76RoadCycle l_cycle = l_holder.AddComponent<I76RoadCycle>();
        int l_index = 0;
        // Roads with fewer than two points are skipped and do not advance the index used in names.
        foreach ((int l_number, Vector3[] l_centre, Vector3[] l_edge) in Mission.Roads)
          {
            if (l_centre.Length < 2) continue;
            int l_count2 = l_centre.Length;
            Vector3[] l_left = new Vector3[l_count2];
            Vector3[] l_right = new Vector3[l_count2];
            // Both edges are dropped onto the heightfield, so the mesh follows the terrain
            // whatever heights the mission stored.
            for (int i = 0; i < l_count2; i++) l_left[i] = OnGround(l_edge[i]);
            for (int i = 0; i < l_count2; i++) l_right[i] = OnGround(l_centre[i]);
            Vector3[] l_normals = new Vector3[l_count2];
            // Each point's normal sums the up-facing normals of its adjoining quads, then
            // normalises; a point whose quads are all degenerate gets straight up.
            for (int i = 0; i + 1 < l_count2; i++)
              {
                Vector3 normal = Vector3.Cross(l_right[i] - l_left[i], l_left[i + 1] - l_left[i]);
                if (normal.y < 0) normal = -normal;
                l_normals[i] += normal;
                l_normals[i + 1] += normal;
              }
            for (int i = 0; i < l_count2; i++)
              l_normals[i] = l_normals[i].sqrMagnitude > 0 ? l_normals[i].normalized : Vector3.up;
            // One submesh per distinct texture slot.
            var l_subBySlot = new Dictionary<int, int>();
            var l_subSlots = new List<int>();
            // Maps a texture slot to its submesh index, adding a submesh the first time a slot
            // appears; far slots get submeshes too.
            int Sub(int p_slot) { if (!l_subBySlot.TryGetValue(p_slot, out int s)) { l_subBySlot[p_slot] = s = l_subSlots.Count; l_subSlots.Add(p_slot); } return s; }
            var l_quads = new List<(Vector3 Centre, int Slot, int FarSlot, int Vertex, DecalProjector Decal, Material DecalMaterial, Material FarDecalMaterial)>();
            var l_vertices = new List<Vector3>();
            var l_normalsList = new List<Vector3>();
            var l_uvs = new List<Vector2>();
            for (int l_quad = 0; l_quad + 1 < l_count2; l_quad++)
              {
                int l_slot;
                // The road number modulo 3 picks the family: 0 cycles the asphalt slots, 1 uses
                // slots 20–24, 2 uses 25–29. Road 4, quad 7 gives slot 22.
                switch (l_number % 3)
                  {
                    case 0: l_slot = AsphaltCycle[l_quad % 10]; break;
                    case 1: l_slot = 20 + l_quad % 5; break;
                    default: l_slot = 25 + l_quad % 5; break;
                  }
                // Only the asphalt family has a distinct far slot; the others reuse the near slot
                // and get no far decal material.
                int l_slotFar = l_number % 3 == 0 ? AsphaltFarCycle[l_quad % 10] : l_slot;
                // Four vertices per quad, not shared with neighbours, so each quad carries its own
                // 0..1 UVs and can sit in its own submesh.
                int l_v = l_quads.Count * 4;
                l_vertices.Add(l_left[l_quad]); l_vertices.Add(l_right[l_quad]); l_vertices.Add(l_right[l_quad + 1]); l_vertices.Add(l_left[l_quad + 1]);
                l_normalsList.Add(l_normals[l_quad]); l_normalsList.Add(l_normals[l_quad]); l_normalsList.Add(l_normals[l_quad + 1]); l_normalsList.Add(l_normals[l_quad + 1]);
                l_uvs.Add(new Vector2(0, 0)); l_uvs.Add(new Vector2(1, 0)); l_uvs.Add(new Vector2(1, 1)); l_uvs.Add(new Vector2(0, 1));
                var l_decalMaterial = RoadDecal(l_textures[l_slot]);
                // Decals take the road's stored points, not the draped ones; RoadQuad flattens
                // them and samples the ground itself.
                var l_decal = l_decalMaterial != null ? RoadQuad(l_holder.transform, string.Format("Road {0}.{1} decal", l_index, l_quad), l_centre[l_quad], l_edge[l_quad], l_centre[l_quad + 1], l_edge[l_quad + 1], l_decalMaterial) : null;
                Vector3 l_centreOfQuad = (l_left[l_quad] + l_right[l_quad] + l_right[l_quad + 1] + l_left[l_quad + 1]) * 0.25f;
                l_quads.Add((l_centreOfQuad, Sub(l_slot), Sub(l_slotFar), l_v, l_decal, l_decalMaterial, l_slotFar == l_slot ? null : RoadDecal(l_textures[l_slotFar])));
              }
            Mesh l_mesh = new Mesh { name = string.Format("Road {0}", l_index), indexFormat = IndexFormat.UInt32 };
            builtMeshes.Add(l_mesh);
            l_mesh.SetVertices(l_vertices); l_mesh.SetNormals(l_normalsList); l_mesh.SetUVs(0, l_uvs);
            // No triangles are set here; I76RoadCycle gets the mesh, and for each quad its centre,
            // submeshes, first vertex and decals, between BeginRoad and EndRoad.
            l_mesh.subMeshCount = l_subSlots.Count;
            var l_materials = new List<Material>();
            // Materials in submesh order; a missing texture gets a flat two-sided grey.
            foreach (int l_slot in l_subSlots) l_materials.Add(RoadMaterial(l_textures[l_slot]) ?? ColorMaterial(new Color32(70, 70, 70, 255), true));
            l_cycle.BeginRoad(l_mesh);
            foreach (var l_quad in l_quads) l_cycle.AddQuad(l_quad.Centre, l_quad.Slot, l_quad.FarSlot, l_quad.Vertex, l_quad.Decal, l_quad.DecalMaterial, l_quad.FarDecalMaterial);
            l_cycle.EndRoad();
            // Bounds come after EndRoad, once the cycle has had the mesh.
            l_mesh.RecalculateBounds();
            AddMesh(l_holder, l_mesh.name, l_mesh, l_materials.ToArray()).shadowCastingMode = ShadowCastingMode.Off;
            l_index++;
          }
      }

    private Vector3 OnGround(Vector3 point)
      {
        return new Vector3(point.x, HeightAt(point.x, point.z), point.z);
      }

    /// <summary>One road quad's tarmac decal; null when the quad has no length.</summary>
    private DecalProjector RoadQuad(Transform parent, string name, Vector3 left0, Vector3 right0, Vector3 left1, Vector3 right1, Material material)
      {
        // Works in x/z. Heights are zeroed, then the ground heights at the four corners and the
        // two end midpoints set the box's vertical centre and depth.
        left0.y = right0.y = left1.y = right1.y = 0;
        Vector3 l_near = (left0 + right0) * 0.5f, l_far = (left1 + right1) * 0.5f;
        Vector3 l_along = l_far - l_near;
        float l_length = l_along.magnitude;
        // A zero-length quad would divide by zero below.
        if (l_length < 0.001f) return null;
        l_along /= l_length;
        float l_width = Vector3.Distance(left0, right0), l_widthFar = Vector3.Distance(left1, right1);
        float l_meanWidth = (l_width + l_widthFar) * 0.5f, l_maxWidth = Mathf.Max(l_width, l_widthFar);
        float l_boxDepth = l_length + 2 * RoadDecalOverlap;
        float l_top = float.PositiveInfinity, l_bottom = float.NegativeInfinity;
        foreach (Vector3 l_sample in new[] { left0, right0, left1, right1, l_near, l_far })
          {
            float l_ground = HeightAt(l_sample.x, l_sample.z);
            l_top = Mathf.Min(l_top, l_ground);
            l_bottom = Mathf.Max(l_bottom, l_ground);
          }
        Vector3 l_centre = (l_near + l_far) * 0.5f;
        l_centre.y = (l_top + l_bottom) * 0.5f;
        var l_object = new GameObject(name);
        l_object.transform.SetParent(parent, false);
        l_object.transform.position = l_centre;
        // Projects straight down with the box's up along the road, so size.y runs along the road
        // and size.z is the vertical depth.
        l_object.transform.rotation = Quaternion.LookRotation(Vector3.down, l_along);
        DecalProjector l_decal = l_object.AddComponent<DecalProjector>();
        l_decal.material = material;
        // A 10-long quad gets a box 11 long; ground heights from 3 to 4 give a depth of 1 + 4 = 5.
        l_decal.size = new Vector3(l_maxWidth, l_boxDepth, l_bottom - l_top + 2 * RoadDecalMargin);
        l_decal.pivot = Vector3.zero;
        // U is mirrored and scaled by max over mean width. V is stretched so the texture spans
        // exactly the quad's length, with the overlap outside it; a length of 10 gives a v scale
        // of 1.1 and a bias of −0.05.
        float l_itemScale = l_maxWidth / l_meanWidth;
        l_decal.uvScale = new Vector2(-l_itemScale, l_boxDepth / l_length);
        l_decal.uvBias = new Vector2(0.5f + 0.5f * l_itemScale, -RoadDecalOverlap / l_length);
        l_decal.drawDistance = RoadDrawDistance;
        l_decal.decalLayerMask = (UnityEngine.Rendering.HighDefinition.RenderingLayerMask)RoadDecalLayer;
        return l_decal;
      }

    /// <summary>The road texture's HDRP/Decal, or null when the asset is missing.</summary>
    private Material RoadDecal(string texture)
      {
        string l_key = "~decal " + texture;
        Material existing;
        if (materials.TryGetValue(l_key, out existing)) return existing;
        Material l_material = null;
        // Loads its own map, and the decal writes albedo only. Null is cached when the map or the
        // HDRP/Decal shader is missing.
        string l_file = Resolve(texture);
        Texture2D l_map = l_file != null ? LoadTexture(l_file, false) : null;
        Shader l_decal = Shader.Find("HDRP/Decal");
        if (l_map != null && l_decal != null)
          {
            l_material = new Material(l_decal) { name = "I76 road " + texture, enableInstancing = true };
            l_material.SetTexture("_BaseColorMap", l_map);
            l_material.SetFloat("_AffectAlbedo", 1);
            l_material.SetFloat("_AffectNormal", 0);
            l_material.SetFloat("_AffectMetal", 0);
            l_material.SetFloat("_AffectAO", 0);
            l_material.SetFloat("_AffectSmoothness", 0);
            l_material.SetFloat("_AffectEmission", 0);
            l_material.SetFloat("_DecalBlend", 1);
            HDMaterial.ValidateMaterial(l_material);
          }
        materials[l_key] = l_material;
        return l_material;
      }

    /// <summary>An .SDF object, built with its parts recorded.</summary>
    private GameObject BuildSdf(string sdfName, string label)
      {
        // Only the intact parts are built; record makes BuildParts fill NodeParts and NodeGeos.
        byte[] data = resources.Read(sdfName);
        if (data == null) return null;
        return BuildParts(I76Sdf.IntactParts(data), label, null, null, true);
      }

    public GameObject BuildModel(List<I76Part> p_parts, string p_label)
      {
        return BuildParts(p_parts, p_label, null);
      }

    public GameObject BuildModel(List<I76Part> p_parts, string p_label, Dictionary<string, string> p_paint)
      {
        return BuildParts(p_parts, p_label, p_paint);
      }

    /// <summary>Swaps a part node's geometry for another part's; null empties it.</summary>
    public void SetPartGeo(Transform p_node, string p_geo, string p_label)
      {
        // Renderer and filter are removed at once so AddGeo can add fresh components to the same
        // object; the old mesh is destroyed.
        MeshFilter l_filter = p_node.GetComponent<MeshFilter>();
        MeshRenderer l_renderer = p_node.GetComponent<MeshRenderer>();
        if (l_renderer != null) UnityEngine.Object.DestroyImmediate(l_renderer);
        if (l_filter != null)
          {
            if (l_filter.sharedMesh != null) UnityEngine.Object.Destroy(l_filter.sharedMesh);
            UnityEngine.Object.DestroyImmediate(l_filter);
          }
        NodeGeos.Remove(p_node);
        // A null or 'NULL' name leaves the node empty.
        if (p_geo == null || p_geo.Equals("NULL", StringComparison.OrdinalIgnoreCase)) return;
        I76Geo l_geo = Geo(p_geo + ".geo");
        if (l_geo == null) return;
        // Clamping follows either the model label or the node's own name.
        AddGeo(p_node.gameObject, l_geo, null, ClampedPiece(p_label) || ClampedPiece(p_node.name));
        NodeGeos[p_node] = l_geo;
      }

    private GameObject BuildParts(List<I76Part> parts, string label, Dictionary<string, string> remap, ISet<string> bare = null, bool record = false)
      {
        // Two passes. The first gives each named part a node with its local placement and its own
        // .geo; the second parents the nodes by name, so a parent may appear after its child in
        // the list.
        var root = new GameObject(label);
        var nodes = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
        var placements = new List<(I76Part Part, Transform Node)>();
        foreach (I76Part part in parts)
          {
            // Unnamed and 'NULL' parts get no node, so children naming them as parent fall back to
            // the model root.
            if (part.Name == null || part.Name.Equals("NULL", StringComparison.OrdinalIgnoreCase)) continue;
            var node = new GameObject(part.Name);
            node.transform.localPosition = part.Position;
            node.transform.localRotation = part.Orientation(Transpose);
            // A repeated name replaces the earlier node as parent target, but both nodes are still
            // placed.
            nodes[part.Name] = node.transform;
            placements.Add((part, node.transform));
            if (part.Type == GroundPartType) groundParts.Add(node.transform);
            // Names in the bare set get a node without geometry.
            I76Geo l_own = bare != null && bare.Contains(part.Name) ? null : Geo(part.Name + ".geo");
            if (l_own != null)
              AddGeo(node, l_own, remap, ClampedPiece(label) || ClampedPiece(part.Name));
            if (record)
              NodeParts[node.transform] = part;
            if (record && l_own != null) NodeGeos[node.transform] = l_own;
          }
        foreach ((I76Part part, Transform node) in placements)
          {
            Transform parent;
            // A part with no known parent hangs off the model root.
            if (part.Parent == null || part.Parent.Equals("WORLD", StringComparison.OrdinalIgnoreCase) || !nodes.TryGetValue(part.Parent, out parent))
              parent = root.transform;
            else if (parent.IsChildOf(node))
              parent = root.transform;
            // worldPositionStays false keeps the stored position and rotation relative to the new
            // parent.
            node.SetParent(parent, false);
          }
        return root;
      }

    private I76Geo Geo(string name)
      {
        I76Geo existing;
        if (geos.TryGetValue(name, out existing)) return existing;
        // Failed reads are cached as well, so a missing .geo is tried only once.
        I76Geo geo = I76Geo.Read(resources.Read(name), resources.Exists);
        geos[name] = geo;
        return geo;
      }

    /// <summary>True when two convex outlines overlap by more than a touch.</summary>
    private static bool OutlinesOverlap(List<Vector2> p_a, List<Vector2> p_b)
      {
        return !Separates(p_a, p_b) && !Separates(p_b, p_a);
      }

    // Convex outlines are disjoint exactly when some edge of one keeps the
    // other outside its whole range of projection.
    private static bool Separates(List<Vector2> p_edges, List<Vector2> p_other)
      {
        for (int l_index = 0; l_index < p_edges.Count; l_index++)
          {
            Vector2 l_edge = p_edges[(l_index + 1) % p_edges.Count] - p_edges[l_index];
            // A degenerate edge gives no axis.
            if (l_edge.sqrMagnitude < 1e-12f) continue;
            Vector2 l_normal = new Vector2(-l_edge.y, l_edge.x).normalized;
            float l_low = float.MaxValue, l_high = float.MinValue, l_otherLow = float.MaxValue, l_otherHigh = float.MinValue;
            foreach (Vector2 l_corner in p_edges)
              {
                float l_along = Vector2.Dot(l_normal, l_corner);
                l_low = Mathf.Min(l_low, l_along);
                l_high = Mathf.Max(l_high, l_along);
              }
            foreach (Vector2 l_corner in p_other)
              {
                float l_along = Vector2.Dot(l_normal, l_corner);
                l_otherLow = Mathf.Min(l_otherLow, l_along);
                l_otherHigh = Mathf.Max(l_otherHigh, l_along);
              }
            // Projections that only touch, within CoplanarTouch, count as separated, so faces
            // sharing just an edge are not lifted.
            if (l_high <= l_otherLow + CoplanarTouch || l_otherHigh <= l_low + CoplanarTouch)
              return true;
          }
        return false;
      }

    /// <summary>The amounts each face is lifted along its own plane's normal, so coplanar faces do not z-fight.</summary>
    private static float[] CoplanarLift(I76Geo p_geo)
      {
        // Faces are grouped by their plane rounded to 1/200. Within a group, each face is lifted
        // one CoplanarStep for every earlier face it overlaps, so the first face stays and later
        // ones stack; a face over two earlier faces moves 0.004.
        var l_lift = new float[p_geo.Faces.Count];
        var l_groups = new Dictionary<(int, int, int, int), List<int>>();
        for (int l_index = 0; l_index < p_geo.Faces.Count; l_index++)
          {
            Vector4 l_plane = p_geo.Faces[l_index].Plane;
            if (p_geo.Faces[l_index].Vertices.Length < 3) continue;
            // Planes with a near-zero normal are not grouped.
            if (new Vector3(l_plane.x, l_plane.y, l_plane.z).sqrMagnitude < 0.5f) continue;
            var l_key = (Mathf.RoundToInt(l_plane.x * 200f), Mathf.RoundToInt(l_plane.y * 200f), Mathf.RoundToInt(l_plane.z * 200f), Mathf.RoundToInt(l_plane.w * 200f));
            if (!l_groups.TryGetValue(l_key, out List<int> l_group)) l_groups[l_key] = l_group = new List<int>();
            l_group.Add(l_index);
          }
        foreach (List<int> l_group in l_groups.Values)
          {
            // A lone face needs no lift, and groups above CoplanarGroupMax are left alone.
            if (l_group.Count < 2 || l_group.Count > CoplanarGroupMax) continue;
            Vector4 l_plane = p_geo.Faces[l_group[0]].Plane;
            Vector3 l_normal = new Vector3(l_plane.x, l_plane.y, l_plane.z).normalized;
            // In the plane's own coordinates, so overlap can be an area test.
            Vector3 l_axisU = Vector3.Cross(l_normal, Mathf.Abs(l_normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 l_axisV = Vector3.Cross(l_normal, l_axisU);
            var l_projected = new List<Vector2>[l_group.Count];
            for (int l_member = 0; l_member < l_group.Count; l_member++)
              {
                l_projected[l_member] = new List<Vector2>();
                foreach (int l_vertex in p_geo.Faces[l_group[l_member]].Vertices)
                  if (l_vertex >= 0 && l_vertex < p_geo.Vertices.Length)
                    l_projected[l_member].Add(new Vector2(Vector3.Dot(p_geo.Vertices[l_vertex], l_axisU), Vector3.Dot(p_geo.Vertices[l_vertex], l_axisV)));
              }
            for (int l_member = 1; l_member < l_group.Count; l_member++)
              {
                int l_under = 0;
                for (int l_other = 0; l_other < l_member; l_other++)
                  if (l_projected[l_member].Count >= 3 && l_projected[l_other].Count >= 3 && OutlinesOverlap(l_projected[l_member], l_projected[l_other]))
                    l_under++;
                l_lift[l_group[l_member]] = l_under * CoplanarStep;
              }
          }
        return l_lift;
      }

    private void AddGeo(GameObject node, I76Geo geo, Dictionary<string, string> remap, bool clamp)
      {
        // Faces are grouped into submeshes by material, or by colour when untextured. Each face
        // gets its own vertex copies, so per-face UVs, normals and lifts apply.
        var vertices = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var groups = new Dictionary<string, (Material Material, List<int> Triangles)>();
        var lift = CoplanarLift(geo);
        for (int index = 0; index < geo.Faces.Count; index++)
          {
            I76Geo.Face face = geo.Faces[index];
            if (face.Vertices.Length < 3) continue;
            string texture = face.Texture;
            string translated;
            // The paint remap is keyed by texture name without its extension.
            if (remap != null && texture != null && remap.TryGetValue(TextureBase(texture), out translated))
              texture = translated;
            Material material = TextureMaterial(texture, ModeOf(face), clamp);

            // Texture materials are named by their cache key, so faces with the same texture, mode
            // and clamp share a submesh.
            string key = material != null ? material.name : string.Format("#{0:x2}{1:x2}{2:x2}", face.Color.r, face.Color.g, face.Color.b);

            if (material == null) material = ColorMaterial(face.Color);
            if (!groups.TryGetValue(key, out var group)) groups[key] = group = (material, new List<int>());
            int start = vertices.Count;
            for (int i = 0; i < face.Vertices.Length; i++)
              {
                int v = face.Vertices[i], n = face.Normals[i];
                Vector3 p = v >= 0 && v < geo.Vertices.Length ? geo.Vertices[v] : Vector3.zero;
                if (lift[index] > 0)
                  p -= new Vector3(face.Plane.x, face.Plane.y, face.Plane.z) * lift[index];
                vertices.Add(p);
                // Stored normals are negated; a bad index falls back to straight up.
                normals.Add(n >= 0 && n < geo.Normals.Length ? -geo.Normals[n] : Vector3.up);
                // V is flipped for Unity's bottom-up texture space.
                uvs.Add(new Vector2(face.Uvs[i].x, 1 - face.Uvs[i].y));
              }
            // A fan per convex face.
            for (int i = 1; i + 1 < face.Vertices.Length; i++)
              group.Triangles.AddRange(new[] { start, start + i + 1, start + i });
          }
        // A geometry with no usable faces gets no mesh or renderer.
        if (vertices.Count == 0) return;
        Mesh mesh = new Mesh { name = geo.Name, indexFormat = IndexFormat.UInt32 };
        builtMeshes.Add(mesh);
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.subMeshCount = groups.Count;
        var used = new List<Material>();
        int sub = 0;
        foreach (var group in groups.Values)
          {
            mesh.SetTriangles(group.Triangles, sub++);
            used.Add(group.Material);
          }
        mesh.RecalculateBounds();
        node.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = node.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = used.ToArray();
        // Each auto-playing material is registered with its renderer and submesh slot.
        for (int sub2 = 0; sub2 < used.Count; sub2++)
          if (autoplay.TryGetValue(used[sub2], out var rate))
            {
              if (autoplayer == null) autoplayer = new GameObject("I76 texture animation").AddComponent<I76TextureAutoplay>();
              autoplayer.Add(this, renderer, sub2, used[sub2], rate.Seconds, rate.Frames);
            }
      }

    private static MeshRenderer AddMesh(GameObject parent, string name, Mesh mesh, Material[] used)
      {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = used;
        return renderer;
      }

    // ------------------------------------------------------------------
    // Vehicles
    // ------------------------------------------------------------------

    public GameObject BuildVehicle(byte[] vcf, string vcfName, int p_lod, out Transform p_eye)
      {
        // Builds without a cockpit.
        return BuildVehicle(vcf, vcfName, p_lod, out p_eye, false, out _);
      }

    /// <summary>
    /// A vehicle at one level of detail, with its damage states, wheels, eye
    /// point and, on request, its cockpit.
    /// </summary>
    public GameObject BuildVehicle(byte[] vcf, string vcfName, int p_lod, out Transform p_eye, bool p_withCockpit, out GameObject p_cockpit)
      {
        p_eye = null;
        p_cockpit = null;
        if (vcf == null) return null;

        string mod = null, vtf = null;
        var wheels = new string[3];
        // The VCFC chunk names the model, the texture file and three wheel files in 13-byte
        // fields; a later VCFC overwrites an earlier one.
        foreach ((string tag, int offset, int size) in I76Catalog.Chunks(vcf))
          if (tag == "VCFC" && size >= 137)
            {
              mod = I76Catalog.Text(vcf, offset + 16, 13);
              vtf = I76Catalog.Text(vcf, offset + 29, 13);
              wheels[0] = I76Catalog.Text(vcf, offset + 54, 13);
              wheels[1] = I76Catalog.Text(vcf, offset + 67, 13);
              wheels[2] = I76Catalog.Text(vcf, offset + 80, 13);
            }
        byte[] model = resources.Read(mod);
        // No model bytes: no vehicle.
        if (model == null) return null;

        // Each level of detail stores its damage states one after another.
        var lods = new List<I76Part>[DamageStates];
        for (int l_state = 0; l_state < lods.Length; l_state++) lods[l_state] = new List<I76Part>();

        var wheelPositions = new List<Vector3>();
        var cockpitNearest = new List<I76Part>();
        var cockpitInside = new List<I76Part>();
        var cockpitDamaged = new List<I76Part>[DamageStates];
        for (int l_state = 1; l_state < DamageStates; l_state++) cockpitDamaged[l_state] = new List<I76Part>();
        I76Part cockpitEye = null;
        var parsedRigs = new List<(int Type, I76Part Rig)>();
        var parsedChunks = new List<(string Name, I76Part Part)>();
        foreach ((string tag, int offset, int size) in I76Catalog.Chunks(model))
          {
            if (tag == "VCHK")
              {
                // VCHK: an item count at offset 8, then 100-byte part records from offset 12, read
                // while they fit; each is paired with the chunk's name.
                int l_count = BitConverter.ToInt32(model, offset + 8);
                string l_chunk = I76Resources.AssetName(model, offset, 8, "");
                for (int l_item = 0; l_item < l_count && offset + 12 + (l_item + 1) * 100 <= model.Length; l_item++)
                  parsedChunks.Add((l_chunk, I76Part.Read(model, offset + 12 + l_item * 100)));
              }
            else if (tag == "VGEO")
              {
                // VGEO: a count, then for each level and damage state a run of count 100-byte
                // records. Level L, state s starts at 4 + (L·4 + s)·count·100, so count 10, level
                // 1, state 2 starts 6004 bytes in.
                int l_count = BitConverter.ToInt32(model, offset);
                int l_span = l_count * 100;
                for (int l_state = 0; l_state < DamageStates; l_state++)
                  {
                    int l_base = offset + 4 + (p_lod * DamageStates + l_state) * l_span;
                    for (int l_item = 0; l_item < l_count && l_base + (l_item + 1) * 100 <= model.Length; l_item++)
                      lods[l_state].Add(I76Part.Read(model, l_base + l_item * 100));
                  }
                // The cockpit takes the nearest level's parts and the cockpit level's parts,
                // with the cockpit level's damage states.
                if (p_withCockpit)
                  for (int l_item = 0; l_item < l_count; l_item++)
                    {
                      int l_nearest = offset + 4 + l_item * 100;
                      // Cockpit parts pair level 0 state 0 with level CockpitLod state 0; reading
                      // stops once a cockpit record would run past the data.
                      int l_inside = offset + 4 + CockpitLod * DamageStates * l_span + l_item * 100;
                      if (l_inside + 100 > model.Length) break;
                      cockpitNearest.Add(I76Part.Read(model, l_nearest));
                      cockpitInside.Add(I76Part.Read(model, l_inside));
                      for (int l_state = 1; l_state < DamageStates; l_state++)
                        {
                          int l_damaged = l_inside + l_state * l_span;
                          // A damage record past the end falls back to the intact cockpit part.
                          cockpitDamaged[l_state].Add(l_damaged + 100 <= model.Length
                            ? I76Part.Read(model, l_damaged) : cockpitInside[cockpitInside.Count - 1]);
                        }
                    }
              }
            else if (tag == "VLOC")
              {
                // Types 35 and 36 are the gauges' needles; type 40 is the eye.
                int l_leading = offset + 4 <= model.Length ? BitConverter.ToInt32(model, offset) : 0;
                // Needle poses: nine rotation floats from offset 4 and a position at VlocPosition;
                // a needle chunk is never taken as the eye.
                if ((l_leading == 35 || l_leading == 36) && size - 8 >= VlocSize)
                  {
                    var l_pose = new I76Part { Position = I76Geo.Vec(model, offset + VlocPosition) };
                    for (int l_number = 0; l_number < 9; l_number++)
                      l_pose.Rotation[l_number] = BitConverter.ToSingle(model, offset + 4 + l_number * 4);
                    parsedRigs.Add((l_leading, l_pose));
                    continue;
                  }
                // Only the first eye VLOC counts.
                if (size - 8 >= VlocSize && BitConverter.ToInt32(model, offset) == EyeType && cockpitEye == null)
                  {
                    cockpitEye = new I76Part { Position = I76Geo.Vec(model, offset + VlocPosition) };
                    for (int l_number = 0; l_number < 9; l_number++)
                      cockpitEye.Rotation[l_number] = BitConverter.ToSingle(model, offset + 4 + l_number * 4);
                  }
              }
            else if (tag == "WLOC")
              {
                // WLOC: up to six 56-byte entries. An entry whose first int is zero is recorded as
                // NaN, so the list index still lines up with its wheel.
                for (int l_item = 0; l_item < 6 && offset + (l_item + 1) * 56 <= model.Length; l_item++)
                  {
                    int l_entry = offset + l_item * 56;
                    wheelPositions.Add(BitConverter.ToInt32(model, l_entry) != 0 ? I76Geo.Vec(model, l_entry + 40) : new Vector3(float.NaN, 0, 0));
                  }
              }
          }

        var paint = Paint(vtf);
        // State 0 is the root itself; states 1–3 hang under it, and I76DamageLook switches between
        // them.
        GameObject root = BuildParts(lods[0], vcfName, paint);
        var looks = root.AddComponent<I76DamageLook>();
        looks.Register(0, root.transform, lods[0]);
        for (int l_number = 1; l_number < DamageStates; l_number++)
          {
            GameObject l_state = BuildParts(lods[l_number], string.Format("{0} damage {1}", vcfName, l_number), paint);
            l_state.transform.SetParent(root.transform, false);
            looks.Register(l_number, l_state.transform, lods[l_number]);
          }
        looks.ShowIntact();

        if (parsedChunks.Count > 0)
          {
            var l_chunks = root.AddComponent<I76VehicleChunks>();
            l_chunks.Init(this, paint);
            foreach ((string l_name, I76Part l_part) in parsedChunks)
              l_chunks.Add(l_name, l_part);
          }

        for (int index = 0; index < wheelPositions.Count; index++)
          {
            // Wheels pair up by index: entries 0–1 use the first wheel file, 2–3 the second and
            // 4–5 the third, and even indices build the right-hand side.
            string wdfName = wheels[index / 2];
            if (float.IsNaN(wheelPositions[index].x) || string.IsNullOrEmpty(wdfName) || wdfName.Equals("null", StringComparison.OrdinalIgnoreCase)) continue;
            GameObject wheel = BuildWheel(wdfName, index % 2 == 0);
            if (wheel == null) continue;
            wheel.name = WheelName + index;
            wheel.transform.SetParent(root.transform, false);
            wheel.transform.localPosition = wheelPositions[index];
          }

        if (cockpitEye != null)
          {
            p_eye = new GameObject("Eye").transform;
            p_eye.SetParent(root.transform, false);
            p_eye.localPosition = cockpitEye.Position;
            p_eye.localRotation = cockpitEye.Orientation(Transpose);
          }
        // Built inactive under the vehicle root. Needles are placed in cockpit space and need
        // needle.geo; without it no needle is added.
        if (p_withCockpit && cockpitInside.Count > 0)
          {
            p_cockpit = BuildCockpit(cockpitNearest, cockpitInside, vcfName + " cockpit", paint, cockpitDamaged, looks);
            p_cockpit.transform.SetParent(root.transform, false);
            p_cockpit.SetActive(false);
            var l_dials = p_cockpit.AddComponent<I76CockpitGauges>();
            I76Geo l_needle = parsedRigs.Count > 0 ? Geo("needle.geo") : null;
            // Type 35 is the speedometer, 36 the tachometer.
            foreach ((int l_type, I76Part l_pose) in parsedRigs)
              {
                if (l_needle == null) break;
                var l_needleNode = new GameObject(l_type == 35 ? "needle speed" : "needle tach");
                l_needleNode.transform.SetParent(p_cockpit.transform, false);
                l_needleNode.transform.localPosition = l_pose.Position;
                l_needleNode.transform.localRotation = l_pose.Orientation(Transpose);
                AddGeo(l_needleNode, l_needle, paint, false);
                l_dials.Add(l_type, l_needleNode.transform);
              }
          }
        return root;
      }

    private static bool Named(I76Part p_part) => !string.IsNullOrEmpty(p_part.Name) && !p_part.Name.Equals("NULL", StringComparison.OrdinalIgnoreCase);

    /// <summary>The cockpit part that carries the reticle texture.</summary>
    public string CockpitReticle { get; private set; }

    /// <summary>The cockpit part that carries the binocular view's reticle.</summary>
    public string CockpitBinocularReticle { get; private set; }

    /// <summary>The rear-view mirror: which part draws it, and the texture it shows.</summary>
    public string CockpitMirror { get; private set; }
    public string CockpitMirrorTexture { get; private set; }

    /// <summary>True when a material carries the named texture, by its build name.</summary>
    public static bool ShowsTexture(Material p_material, string p_texture)
      {
        // Compares the material name up to its first '~' with the texture, both without extension,
        // so every mode variant of a texture matches.
        if (p_material == null || string.IsNullOrEmpty(p_texture)) return false;
        int l_tilde = p_material.name.IndexOf('~');
        string l_name = l_tilde >= 0 ? p_material.name.Substring(0, l_tilde) : p_material.name;
        return TextureBase(l_name).Equals(TextureBase(p_texture), StringComparison.OrdinalIgnoreCase);
      }

    /// <summary>The first piece, in tree order, whose own geometry carries the named texture.</summary>
    private string FirstByTexture(List<I76Part> p_inside, string[] p_names, string p_texture)
      {
        // Builds a parent-to-children index over the named slots, then searches depth-first from
        // each root. Insert(0) reverses both lists, so later parts are searched first.
        var l_children = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
        var l_roots = new List<int>();
        for (int l_index = 0; l_index < p_names.Length; l_index++)
          {
            if (p_names[l_index] == null) continue;
            string l_parent = p_inside[l_index].Parent;
            if (l_parent == null || l_parent.Equals("WORLD", StringComparison.OrdinalIgnoreCase)
              || Array.FindIndex(p_names, n => n != null && n.Equals(l_parent, StringComparison.OrdinalIgnoreCase)) < 0)
              { l_roots.Insert(0, l_index); continue; }
            List<int> l_group;
            if (!l_children.TryGetValue(l_parent, out l_group)) l_children[l_parent] = l_group = new List<int>();
            l_group.Insert(0, l_index);
          }
        foreach (int l_root in l_roots)
          {
            string l_found = FindTextured(l_root, p_inside, p_names, l_children, p_texture);
            if (l_found != null) return l_found;
          }
        return null;
      }

    // Matched on the first face of the part's own geometry.
    private string FindTextured(int p_index, List<I76Part> p_inside, string[] p_names, Dictionary<string, List<int>> p_children, string p_texture)
      {
        // A slot whose cockpit part is unnamed has no geometry of its own to test, but its
        // children are still searched.
        if (Named(p_inside[p_index]))
          {
            var l_geo = Geo(p_inside[p_index].Name + ".geo");
            if (l_geo != null && l_geo.Faces.Count > 0 && l_geo.Faces[0].Texture != null && TextureBase(l_geo.Faces[0].Texture).Equals(TextureBase(p_texture), StringComparison.OrdinalIgnoreCase))
              return p_names[p_index];
          }
        List<int> l_group;
        if (p_children.TryGetValue(p_names[p_index], out l_group))
          foreach (int l_child in l_group)
            {
              string l_found = FindTextured(l_child, p_inside, p_names, p_children, p_texture);
              if (l_found != null) return l_found;
            }
        return null;
      }

    private static string TextureBase(string p_name)
      {
        // Strips only the last extension, so 'a.b.map' becomes 'a.b'.
        int l_dot = p_name.LastIndexOf('.');
        return l_dot < 0 ? p_name : p_name.Substring(0, l_dot);
      }

    /// <summary>True when the part, or any part it hangs under, is hidden.</summary>
    private static bool UnderHidden(I76Part p_inside, I76Part p_nearest, string[] p_names, HashSet<string> p_hidden, List<I76Part> p_all)
      {
        // Walks up the parent chain by name through the cockpit level's parts. A name not found
        // there ends the walk, and the 64-step cap stops a cycle.
        string l_name = Named(p_inside) ? p_inside.Name : p_nearest.Name;
        for (int l_step = 0; l_name != null && l_step < 64; l_step++)
          {
            if (p_hidden.Contains(l_name)) return true;
            int l_index = p_all.FindIndex(delegate(I76Part p) { return Named(p) && p.Name.Equals(l_name, StringComparison.OrdinalIgnoreCase); });
            l_name = l_index >= 0 ? p_all[l_index].Parent : null;
          }
        return false;
      }

    /// <summary>
    /// The cockpit as one tree: the cockpit level's parts placed where the
    /// nearest level puts them, with their damage states.
    /// </summary>
    private GameObject BuildCockpit(List<I76Part> p_nearest, List<I76Part> p_inside, string p_label, Dictionary<string, string> p_paint, List<I76Part>[] p_damaged, I76DamageLook p_look)
      {
        // The cockpit part where it exists, otherwise the nearest level's part without geometry.
        var l_names = new string[p_inside.Count];
        // Bare names come only from the nearest level; BuildParts gives them nodes without
        // geometry.
        var l_bare = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int l_index = 0; l_index < l_names.Length; l_index++)
          {
            l_names[l_index] = Named(p_inside[l_index]) ? p_inside[l_index].Name : Named(p_nearest[l_index]) ? p_nearest[l_index].Name : null;
            if (l_names[l_index] != null && !Named(p_inside[l_index])) l_bare.Add(l_names[l_index]);
          }
        // Reticle carriers are found by texture among the cockpit parts; null when none carries
        // it.
        CockpitReticle = FirstByTexture(p_inside, l_names, "zretc_1.map");
        CockpitBinocularReticle = FirstByTexture(p_inside, l_names, "zretc_6.map");
        CockpitMirror = CockpitMirrorTexture = null;
        // The first slot with a mirror-type part at either level, geometry of its own and a
        // textured face becomes the mirror, recorded with that face's texture.
        for (int l_index = 0; l_index < l_names.Length && CockpitMirror == null; l_index++)
          {
            if (l_names[l_index] == null || l_bare.Contains(l_names[l_index])) continue;
            if (p_nearest[l_index].Type != MirrorPartType && p_inside[l_index].Type != MirrorPartType) continue;
            var l_geo = Geo(l_names[l_index] + ".geo");
            I76Geo.Face l_face = l_geo?.Faces.Find(face => !string.IsNullOrEmpty(face.Texture));
            if (l_face == null) continue;
            CockpitMirror = l_names[l_index];
            CockpitMirrorTexture = l_face.Texture;
          }
        var l_hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string l_texture in CockpitHidden)
          {
            string l_name = FirstByTexture(p_inside, l_names, l_texture);
            if (l_name != null) l_hidden.Add(l_name);
          }
        // Parts under a hidden part are left out.
        for (int l_index = 0; l_index < l_names.Length; l_index++)
          if (l_names[l_index] != null && UnderHidden(p_inside[l_index], p_nearest[l_index], l_names, l_hidden, p_inside))
            l_names[l_index] = null;
        var l_parts = new List<I76Part>();
        for (int l_index = 0; l_index < l_names.Length; l_index++)
          if (l_names[l_index] != null)
            {
              // Each kept slot takes the nearest level's position and rotation. When the nearest
              // part is named, its parent name is translated to the name chosen for that parent's
              // slot.
              I76Part l_own = Named(p_nearest[l_index]) ? p_nearest[l_index] : p_inside[l_index];
              string l_parent = l_own.Parent;
              if (l_own == p_nearest[l_index])
                {
                  int l_substitute = p_nearest.FindIndex(delegate(I76Part p) { return Named(p) && p.Name.Equals(l_parent, StringComparison.OrdinalIgnoreCase); });
                  if (l_substitute >= 0) l_parent = l_names[l_substitute];
                }
              l_parts.Add(new I76Part { Name = l_names[l_index], Parent = l_parent,
                Position = p_nearest[l_index].Position, Rotation = p_nearest[l_index].Rotation });
              }
        // Parts with no parent of their own hang on the BDYM part when it is not turned.
        I76Part l_body = l_parts.Find(part => part.Name.EndsWith("BDYM", StringComparison.OrdinalIgnoreCase));
        if (l_body == null)
          Debug.LogWarning("I76WorldBuilder: " + p_label + " has no BDYM part to hang its instruments on");
        else if (Mathf.Abs(l_body.Rotation[0] - 1) + Mathf.Abs(l_body.Rotation[4] - 1) + Mathf.Abs(l_body.Rotation[8] - 1) >= CoplanarTouch)
          Debug.LogWarning("I76WorldBuilder: " + p_label + "'s " + l_body.Name + " is turned; its instruments stay on the cockpit root");
        else
          foreach (I76Part l_part in l_parts)
            if (l_part != l_body && !l_part.Name.Contains("BDY") && !l_part.Name.Contains("BWLL")
              && (!l_part.Name.Contains("MIR") || l_part.Parent == null || l_part.Parent.Equals("WORLD", StringComparison.OrdinalIgnoreCase))
              && (l_part.Parent == null || l_part.Parent.Equals("WORLD", StringComparison.OrdinalIgnoreCase)))
              {
                l_part.Parent = l_body.Name;
                l_part.Position -= l_body.Position;
              }
        GameObject root = BuildParts(l_parts, p_label, p_paint, l_bare);
        var l_damage = root.AddComponent<I76CockpitDamage>();
        var l_nodes = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
        // When names repeat, the first node found wins.
        foreach (Transform l_node in root.GetComponentsInChildren<Transform>(true))
          if (l_node != root.transform && !l_nodes.ContainsKey(l_node.name)) l_nodes[l_node.name] = l_node;
        for (int l_index = 0; l_index < l_names.Length; l_index++)
          {
            Transform l_node;
            if (l_names[l_index] == null || !l_nodes.TryGetValue(l_names[l_index], out l_node)) continue;
            // A damage state that names the same part as the intact one adds nothing.
            string l_base = l_bare.Contains(l_names[l_index]) ? null : l_names[l_index];
            for (int l_state = 1; l_state < DamageStates; l_state++)
              {
                if (p_damaged[l_state] == null || l_index >= p_damaged[l_state].Count) continue;
                string l_variant = Named(p_damaged[l_state][l_index]) ? p_damaged[l_state][l_index].Name : null;
                if (string.Equals(l_variant, l_base, StringComparison.OrdinalIgnoreCase)) continue;
                // Each differing state becomes a child of the part's node. It stays empty when the
                // variant is unnamed or has no .geo. I76CockpitDamage receives the intact and
                // damaged renderers by slot and state.
                var l_child = new GameObject(string.Format("{0} damage {1}", l_names[l_index], l_state));
                l_child.transform.SetParent(l_node, false);
                I76Geo l_geo = l_variant != null ? Geo(l_variant + ".geo") : null;
                if (l_geo != null) AddGeo(l_child, l_geo, p_paint, ClampedPiece(p_label) || ClampedPiece(l_variant));
                l_damage.Add(l_index, l_state, l_node.GetComponent<MeshRenderer>(), l_child.GetComponent<MeshRenderer>());
              }
          }
        // Links the cockpit damage to the vehicle's damage look.
        if (p_look != null) p_look.Cockpit = l_damage;
        return root;
      }

    /// <summary>
    /// The vehicle's livery: texture names remapped to the ones its .vtf names.
    /// </summary>
    private Dictionary<string, string> Paint(string vtfName)
      {
        // Always returns a dictionary, which stays empty when the .vtf is missing.
        var remap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        byte[] vtf = resources.Read(vtfName);
        if (vtf == null) return remap;
        foreach ((string tag, int offset, int size) in I76Catalog.Chunks(vtf))
          if (tag == "VTFC")
            {
              // Four body sections of six 13-byte names each, at VTFC offsets 29, 107, 185 and
              // 263, fill keys such as 'V1 MD TP'; three single names follow.
              string[] l_faces = { "FT", "BK", "RT", "LF", "TP", "UN" };
              foreach ((string l_body, int l_section) in new[] { ("FT", 29), ("MD", 107), ("BK", 185), ("TP", 263) })
                for (int l_face = 0; l_face < l_faces.Length; l_face++)
                  Map(remap, "V1 " + l_body + " " + l_faces[l_face], vtf, offset + l_section + l_face * 13);
              Map(remap, "V1 FB FT", vtf, offset + 341);
              Map(remap, "V1 BB BK", vtf, offset + 354);
              Map(remap, "V1 BO DY", vtf, offset + 1199);
            }
        return remap;
      }

    private static void Map(Dictionary<string, string> remap, string from, byte[] data, int at)
      {
        // An out-of-range field, an empty name or 'null' leaves the key unmapped, so that face
        // keeps its own texture.
        if (at + 13 > data.Length) return;
        string name = I76Catalog.Text(data, at, 13); // 13-char field
        if (name.Length > 0 && !name.Equals("null", StringComparison.OrdinalIgnoreCase)) remap[from] = name;
      }

    private GameObject BuildWheel(string wdfName, bool right)
      {
        byte[] data = resources.Read(wdfName);
        if (data == null) return null;
        foreach ((string tag, int offset, int size) in I76Catalog.Chunks(data))
          if (tag == "WGEO")
            {
              int count = BitConverter.ToInt32(data, offset);
              // WGEO holds count 100-byte parts per set; the right wheel uses set 0 and the left
              // set 8, so with count 3 the left set starts 2404 bytes in.
              int side = right ? 0 : 8;
              var parts = new List<I76Part>();
              for (int i = 0; i < count; i++)
                {
                  int at = offset + 4 + (side * count + i) * 100;
                  if (at + 100 > data.Length) break;
                  parts.Add(I76Part.Read(data, at));
                }
              // Only the first WGEO chunk is used.
              return BuildParts(parts, wdfName, null);
            }
        return null;
      }

    // The mission's object classes that are named: a helicopter is a vehicle class of its own.
    public static class PartKind
      {
        public const int Helicopter = 9;
      }

    /// <summary>
    /// One placed mission object. Replaced marks one the callback supplied, Vcf is set only for
    /// vehicles, and Ground marks pieces that were also added to GroundPieces.
    /// </summary>
    public sealed class Placed
      {
        public GameObject Object;
        public I76Part Part;
        public int Kind;
        public byte[] Vcf;
        public bool Ground;
        public bool Replaced;
      }

    private sealed class DriveSurface
      {
        public Vector3 Center;
        public float Radius;
        public readonly List<DrivePoly> Polys = new List<DrivePoly>();
      }

    /// <summary>
    /// A plane n·p + D = 0 for heights, with corners used only for the x/z containment test;
    /// GroundAt divides by Normal.y.
    /// </summary>
    public struct DrivePoly
      {
        public Vector3 Normal;
        public float D;
        public Vector3[] Corners;
      }

    /// <summary>
    /// Values match the public Keep constants; Additive is never a template key.
    /// </summary>
    [Flags]
    private enum FaceMode
      {
        None = 0,
        Lit = 1,
        Keyed = 64,
        Translucent = 128,
        Additive = 256,
      }
  }
