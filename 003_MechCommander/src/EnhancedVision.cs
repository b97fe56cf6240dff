/*
 * Projects collision shapes and shot models into view space, culls each face by bounding sphere,
 * back face, far plane and near plane, and queues the projected outlines or polygons for drawing
 * onto a HUD surface. Draw runs two passes over the same static scratch state: world shapes and
 * shots first, then cockpit shapes with a fixed near plane. Each pass clears s_points and s_queue,
 * fills them through Queue or QueueShots and QueueFaces, then DrawQueue sorts and draws them.
 * Queued items index into s_points, so the two lists are only valid together between a clear and
 * the next clear. ExplosionLights keeps a lazily created pool of at most 32 point lights, reusing
 * a disabled light or else the oldest one, and updates each active light's intensity every frame
 * until its lifetime ends.
 */
using System;
using System.Collections.Generic;
using Demech2;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

/// Wireframe used with enhanced vision. Shapes are culled on their bounding sphere and back faces,
/// clipped on the near plane and projected onto the HUD page; lines keep two points while faces
/// become polygons. The main pass and the cockpit pass each sort their own queue farthest first.
public static class EnhancedVision
{
    /// <summary>
    /// Pairs a collision shape with the renderers whose layer and enabled state decide its
    /// visibility; View is a per-entry buffer of view-space vertices that Queue reallocates
    /// whenever its length no longer matches the shape's world vertex count.
    /// </summary>
    public sealed class Entry
    {
        public CollisionShape Shape;
        public Renderer[] Sources;
        public Vector3[] View;
    }

    /// <summary>
    /// Cached shot geometry: Model and Normals are fixed local-space data, while World,
    /// WorldNormals and View are scratch buffers rewritten each time a shot using this entry is
    /// queued.
    /// </summary>
    private sealed class ShotFaces
    {
        public Vector3[] Model, Normals, World, WorldNormals, View;
        public ushort[][] Faces;
    }

    /// <summary>
    /// Draw returns early when this list is empty, even if shots exist; entries with KindType 160
    /// go to the cockpit pass and all others to the main pass.
    /// </summary>
    public static readonly List<Entry> Shapes = new List<Entry>();

    /// <summary>
    /// Wireframe draws edges, optionally over a colour-0 fill; Solid only fills; SolidOutlined
    /// fills and then adds half-brightness edges.
    /// </summary>
    private enum Style : byte { Wireframe, Solid, SolidOutlined }

    /// <summary>
    /// Start and Count index into s_points; Major is the primary sort key and Minor breaks ties;
    /// Group becomes the HUD page's glitch group while the item is drawn.
    /// </summary>
    private struct Queued
    {
        public float Major, Minor;
        public int Start, Count, Color, Group;
        public Style Style;
    }

    /// <summary>
    /// UnitsToView maps sim units (1/100 metre) into camera space still in units, so Near and Far
    /// are in units too. Pane switches Project to a tangent mapping through CenterX, CenterY and
    /// Scale; otherwise Projection and Camera are used.
    /// </summary>
    private struct View
    {
        public Matrix4x4 UnitsToView, Projection;
        public Vector3 Eye;
        public float Near, Far, CenterX, CenterY, Scale;
        public Camera Camera;
        public int Layers;
        public HudPage Hud;
        public bool Pane, Spin, Solid;
    }

    /// <summary>
    /// Replaces the camera near plane in the cockpit pass, in units, so 8 is 0.08 metre.
    /// </summary>
    private const float CockpitNear = 8f;
    private const float SolidAmbient = 0.3f;
    private const float SolidOutlineShade = 0.5f;
    // Palette entry of world outlines; on one edition its strongest channel is floored to this value.
    private const int WorldColor = 8;
    /// <summary>
    /// Compared against the strongest 0..255 channel of palette entry 8.
    /// </summary>
    private const int WorldOutlineFloor = 52;

    private const int ShotColor = 11;

    /// <summary>
    /// Camera space is in metres, and this scales it back to units.
    /// </summary>
    private static readonly Matrix4x4 MetresToUnits = Matrix4x4.Scale(Vector3.one * 100f);
    /// <summary>
    /// Fixed light direction in view space, because QueueFaces turns face normals into view space
    /// before taking the dot product.
    /// </summary>
    private static readonly Vector3 SolidLight = new Vector3(-0.45f, 0.55f, 0.7f).normalized;

    /// <summary>
    /// Shared scratch state for every pass; a call that queues must finish with DrawQueue before
    /// another pass clears these lists.
    /// </summary>
    private static readonly List<Queued> s_queue = new List<Queued>();
    private static readonly List<Vector2> s_points = new List<Vector2>();
    private static readonly List<Vector3> s_clipIn = new List<Vector3>();
    private static readonly List<Vector3> s_clipOut = new List<Vector3>();
    /// <summary>
    /// Grows to twice the needed count when a queued polygon has more points than it holds.
    /// </summary>
    private static Vector2[] s_polygon = new Vector2[64];
    private static readonly List<Entry> s_target = new List<Entry>();
    /// <summary>
    /// Sorts descending on Major, then descending on Minor, so the farthest items draw first and
    /// nearer ones paint over them.
    /// </summary>
    private static readonly Comparison<Queued> s_farthestFirst = (p_a, p_b) => p_a.Major != p_b.Major
        ? p_b.Major.CompareTo(p_a.Major) : p_b.Minor.CompareTo(p_a.Minor);
    /// <summary>
    /// The key includes scale and offset, so one WtbShape used at two sizes yields two separate
    /// cached geometries.
    /// </summary>
    private static readonly Dictionary<(WtbShape, Vector3, Vector3), ShotFaces> s_shotFaces = new Dictionary<(WtbShape, Vector3, Vector3), ShotFaces>();

    /// Glitch rotation of one group about its pivot; identity when spin is off, the eye is within
    /// reach of the pivot or the group's tear is not active.
    private static Matrix4x4 SpinOf(in View p_view, int p_group, Vector3 p_pivot, float p_reach)
    {
        // Compares squared lengths, so there is no square root: with reach 10 and the eye 8 away,
        // 64 <= 100 and no spin applies.
        if (!p_view.Spin || (p_view.Eye - p_pivot).sqrMagnitude <= p_reach * p_reach) return Matrix4x4.identity;

        int seed = HudGlitchLayer.GroupKey(p_group);
        if (HudGlitchLayer.Tear(seed, out int slot) <= 0f) return Matrix4x4.identity;
        // Maps the hash into a yaw about 90 degrees either side of zero; a hash of 0.75 gives (1.5
        // - 1) * 90 = 45 degrees.
        float yaw = (HudGlitchLayer.Hash(seed, slot, 12) * 2f - 1f) * 90f;
        // Moves the pivot to the origin, turns about Y, and moves it back, so the whole group
        // turns in place.
        return Matrix4x4.Translate(p_pivot) * Matrix4x4.Rotate(Quaternion.Euler(0f, yaw, 0f))
             * Matrix4x4.Translate(-p_pivot);
    }

    /// Draws the world shapes and shots, then the cockpit shapes with the cockpit near plane,
    /// onto the HUD page's display.
    public static void Draw(HudPage p_hud, Camera p_camera)
    {
        if (p_hud == null || p_camera == null || Shapes.Count == 0) return;

        View view = MainView(p_hud, p_camera);
        view.Spin = p_hud.Glitching;
        Pane display = p_hud.Display;
        // Passed to DrawQueue as its fill flag, so each wireframe polygon is first filled with
        // palette colour 0 and hides the farther lines behind it.
        bool outline = SystemSettings.Wireframe != 2 && !EnhancedView.Outlining;
        s_points.Clear();
        s_queue.Clear();
        foreach (Entry entry in Shapes)
        {
            if (entry.Shape.KindType != 160)
                Queue(entry, in view);
        }
        QueueShots(in view);
        // Grouping is on in both passes, so a HudPage gets GlitchGroup set for each item and
        // colour 8 outlines may be floored.
        DrawQueue(p_hud, display, outline, true);

        s_points.Clear();
        s_queue.Clear();
        // The cockpit pass keeps the main camera basis but swaps the near plane and turns spin
        // off.
        view.Near = CockpitNear;
        view.Spin = false;
        foreach (Entry entry in Shapes)
        {
            if (entry.Shape.KindType == 160)
                Queue(entry, in view);
        }
        DrawQueue(p_hud, display, outline, true);
    }

    /// Shared projection basis of the main camera, in units of 1/100 metre.
    private static View MainView(HudPage p_hud, Camera p_camera)
    {
        Transform root = SimShapeObject.Root;
        // Maps sim units to world metres through the sim root; the eye comes from the inverse of
        // this basis so it is in sim units like the vertices it is tested against.
        Matrix4x4 basis = (root != null ? root.localToWorldMatrix : Matrix4x4.identity)
            * Matrix4x4.Scale(Vector3.one / 100f);
        return new View
        {
            UnitsToView = MetresToUnits * p_camera.worldToCameraMatrix * basis,
            Eye = basis.inverse.MultiplyPoint3x4(p_camera.transform.position),
            Near = p_camera.nearClipPlane * 100f,
            Far = WorldFarPlane.Get(p_camera) * 100f,
            Camera = p_camera,
            Layers = ShownLayers(p_camera),
            Projection = p_camera.projectionMatrix,
            Hud = p_hud
        };
    }

    /// The camera's culling mask, plus the MechCockpits layer while in cockpit view.
    private static int ShownLayers(Camera p_camera)
    {
        // NameToLayer returns -1 for an unknown name, so the mask only gains the cockpit bit when
        // the layer exists.
        int cockpit = LayerMask.NameToLayer("MechCockpits");
        return Eyepoint.g_inCockpitView && cockpit >= 0
            ? p_camera.cullingMask | 1 << cockpit : p_camera.cullingMask;
    }

    /// Draws an ellipse in colour 15 around each bounding-sphere shape in view.
    public static void DrawBoundingSpheres(HudPage p_hud, Camera p_camera)
    {
        if (p_hud == null || p_camera == null) return;

        View view = MainView(p_hud, p_camera);
        Pane display = p_hud.Display;
        foreach (CollisionShape shape in ShapeCollision.AllShapes)
        {
            // Operator precedence makes this mech bit 0x100 with flag 0x800 clear, or KindType 80
            // on its own.
            bool spherical = (shape.Kind & 0x100) != 0 && (shape.Flags & 0x800) == 0 || shape.KindType == 80;
            if (!spherical || shape.Mesh == null || !shape.Mesh.gameObject.activeInHierarchy) continue;

            Vector3 center = view.UnitsToView.MultiplyPoint3x4(shape.Center);
            // The far test uses the sphere's near edge, but the near test uses only the centre, so
            // a sphere whose centre lies in front of the near plane is skipped.
            if (-center.z - shape.Radius > view.Far || -center.z < view.Near) continue;

            Vector2 page = Project(center, in view);
            // The half axes are the pixel distances from the projected centre to points one radius
            // away along view X and view Y.
            int width = Mathf.RoundToInt(Mathf.Abs(
                Project(center + new Vector3(shape.Radius, 0f, 0f), in view).x - page.x));
            int height = Mathf.RoundToInt(Mathf.Abs(
                Project(center + new Vector3(0f, shape.Radius, 0f), in view).y - page.y));
            // Ellipse takes coordinates relative to the display's origin, hence the subtraction of
            // X0 and Y0.
            p_hud.Ellipse(display, Mathf.RoundToInt(page.x) - display.X0,
                Mathf.RoundToInt(page.y) - display.Y0, width, height, 15);
        }
    }

    /// Draws one target's shapes into a cockpit pane as seen from `p_eye` with heading `p_heading`.
    /// Kind 1024 takes the thing's mesh and its descendants; otherwise the mech shapes of owner `p_index`.
    public static void DrawTarget(ICockpitSurface p_hud, Pane p_pane, int p_kind, int p_index, Vector3 p_eye,
        float p_heading, float p_fovX, Camera p_camera, bool p_solid)
    {
        if (p_hud == null || p_camera == null) return;

        s_target.Clear();
        Transform root = null;
        if (p_kind == 1024)
        {
            // Without a world or a meshed thing shape there is no root to match against, so
            // nothing is drawn.
            CollisionShape shape = CombatSession.World != null ? CombatSession.World.ThingShape(p_index) : null;
            if (shape == null || shape.Mesh == null) return;
            root = shape.Mesh;
        }

        foreach (CollisionShape shape in ShapeCollision.AllShapes)
        {
            if (shape.Mesh == null || shape.ModelVertices.Length == 0) continue;
            // Transform.IsChildOf is also true for the root itself, so the thing's own mesh is
            // included along with its descendants.
            bool match = p_kind == 1024 ? shape.Mesh.IsChildOf(root)
                : (shape.Kind & 0x100) != 0 && shape.Owner == p_index;
            if (match && shape.KindType != 160)
                s_target.Add(new Entry { Shape = shape, Sources = EnhancedView.ShapeRenderers(shape.Mesh) });
        }

        // Sim units -> eye-local space with Z flipped to face the nose.
        Transform world = SimShapeObject.Root;
        // Reading right to left: units to metres, sim root to world, world into the eye frame
        // posed at p_eye with the given heading, then Z flipped so the nose looks down negative Z
        // as in camera space.
        Matrix4x4 vector = Matrix4x4.Scale(new Vector3(1f, 1f, -1f))
            * Matrix4x4.TRS(WorldSounds.ToWorld(p_eye), Quaternion.Euler(0f, p_heading, 0f), Vector3.one).inverse
            * (world != null ? world.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.Scale(Vector3.one / 100f);
        // Layers -1 sets every bit, so Shown accepts any enabled renderer. For a pane spanning X0
        // 0 to X1 199, CenterX is (0 + 199 + 1) / 2 = 100.
        View view = new View
        {
            UnitsToView = MetresToUnits * vector,
            Eye = p_eye,
            Near = p_camera.nearClipPlane * 100f,
            Far = WorldFarPlane.Get(p_camera) * 100f,
            Layers = -1,
            Hud = p_hud as HudPage,
            Pane = true,
            CenterX = (p_pane.X0 + p_pane.X1 + 1) * 0.5f,
            CenterY = (p_pane.Y0 + p_pane.Y1 + 1) * 0.5f,
            Scale = p_fovX * p_pane.Width * 0.5f,
            Solid = p_solid
        };
        s_points.Clear();
        s_queue.Clear();
        foreach (Entry entry in s_target) Queue(entry, in view);
        // Not grouped, so no glitch groups are set and colour 8 is never floored in panes.
        DrawQueue(p_hud, p_pane, true);
        // Clearing afterwards also drops the references to the target's shapes and renderers.
        s_points.Clear();
        s_queue.Clear();
        s_target.Clear();
    }

    /// True if the shape's mesh is active, not a hidden cockpit head, and one of its enabled source
    /// renderers sits on a shown layer.
    private static bool Shown(Entry p_entry, in View p_view)
    {
        if (p_entry.Shape.Mesh == null || !p_entry.Shape.Mesh.gameObject.activeInHierarchy) return false;
        // In the main view with outlining on, a head that the cockpit camera hides is not drawn.
        if (!p_view.Pane && EnhancedView.Outlining && CockpitCamera.HidesHead(p_entry.Shape.Mesh)) return false;
        foreach (Renderer renderer in p_entry.Sources)
        {
            if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
            if ((p_view.Layers & 1 << renderer.gameObject.layer) != 0) return true;
        }
        return false;
    }

    /// <summary>
    /// Filters by visibility, chooses the spin pivot and glitch group, picks a style and colour
    /// ramp, then hands the shape's world data to QueueFaces.
    /// </summary>
    private static void Queue(Entry p_entry, in View p_view)
    {
        if (!Shown(p_entry, p_view)) return;

        CollisionShape shape = p_entry.Shape;
        // Reallocates only on a size change, so the buffer is reused from frame to frame.
        if (p_entry.View == null || p_entry.View.Length != shape.WorldVertices.Length)
            p_entry.View = new Vector3[shape.WorldVertices.Length];

        bool mech = (shape.Kind & 0x100) != 0;
        // With spin on, every shape of one mech turns about the pilot's render position instead of
        // its own centre, and all of them share one group hash built from the owner.
        MechPilot pilot = mech && p_view.Spin ? CombatSession.MechOf(shape.Owner) : null;
        Vector3 pivot = pilot != null ? pilot.RenderObjectPosition : shape.Center;
        int group = mech ? System.HashCode.Combine(512, shape.Owner) : System.HashCode.Combine(1024, shape);
        // The reach, radius plus pivot-to-centre distance, covers the whole shape as seen from the
        // pivot.
        Matrix4x4 spin = SpinOf(p_view, group, pivot, shape.Radius + Vector3.Distance(pivot, shape.Center));

        int ramp = -1;
        Style style = Style.Wireframe;
        if (p_view.Solid)
        {
            // 1536 is 0x600, so only mechs with neither bit 0x200 nor bit 0x400 get shaded Solid;
            // anything else becomes SolidOutlined and keeps its wireframe colour.
            if (mech && (shape.Kind & 1536) == 0)
            {
                // Bits 4 to 7 give a tier of 0 to 15: tier 0 uses ramp 4, tiers 1 to 11 use ramp
                // 0, and 12 to 15 use ramp 8, so flags 0xC0 give tier 12 and ramp 8.
                int tier = (shape.Flags & 0xF0) >> 4;
                ramp = tier < 1 ? 4 : tier < 12 ? 0 : 8;
                style = Style.Solid;
            }
            else style = Style.SolidOutlined;
        }

        // With outlining in the main view, a mech whose windshield glass is hidden skips its glass faces.
        ushort[] glassIds = mech && !p_view.Pane && EnhancedView.Outlining
            && shape.Mesh.TryGetComponent(out WindshieldFaces window) && window.GlassHidden
            ? shape.FaceIds : null;
        QueueFaces(shape.WorldVertices, shape.WorldNormals, shape.Faces, shape.Center, shape.Radius,
            shape.LoadFlags, EnhancedView.WireframeColor(shape), p_entry.View, p_view, group, spin,
            ramp, style, glassIds);
    }

    private static void QueueShots(in View p_view)
    {
        // The loop only runs when the first slot holds a shot.
        if (Shots.g_shots[0] == null) return;
        foreach (Shot shot in Shots.g_shots)
        {
            if (shot == null || shot.m_flags == 0 || shot.m_object == null || !shot.m_object.Shown
                || !(shot.m_look is ShotLook)) continue;
            ShotFaces faces = FacesOf(shot);
            if (faces.Model.Length == 0) continue;

            Vector3 position = shot.m_object.Position;
            Quaternion rotation = ((SimShapeObject)shot.m_object).Rotation;
            // Writes this shot's pose into the cached buffers, overwriting whatever an earlier
            // shot with the same look left there.
            for (int i = 0; i < faces.Model.Length; i++) faces.World[i] = position + rotation * faces.Model[i];
            for (int i = 0; i < faces.Normals.Length; i++) faces.WorldNormals[i] = rotation * faces.Normals[i];
            float radius = shot.m_object.GetBounds(out Vector3 center);
            int group = System.HashCode.Combine(2048, shot);
            // Flags 0 select the farthest-vertex depth and a normal sort; every shot uses
            // ShotColor.
            QueueFaces(faces.World, faces.WorldNormals, faces.Faces, center, radius, 0, ShotColor,
                faces.View, p_view, group, SpinOf(p_view, group, center, radius), -1, Style.Wireframe);
        }
    }

    private static ShotFaces FacesOf(Shot p_shot)
    {
        ShotLook look = (ShotLook)p_shot.m_look;
        // Shot geometry is built once per WtbShape, scale and offset and cached; the World and View
        // buffers in the cached entry are overwritten for each shot that uses it.
        var key = (look.Shape, look.Scale, look.Offset);
        if (s_shotFaces.TryGetValue(key, out ShotFaces existing)) return existing;

        var model = look.Shape; var vertices = new Vector3[model.Vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            WtbShape.Vertex v = model.Vertices[i];
            vertices[i] = Vector3.Scale(new Vector3(v.X, v.Y, v.Z), look.Scale) + look.Offset;
        }
        ushort[][] faces = new ushort[model.Faces.Length][];
        var normals = new Vector3[faces.Length];
        for (int i = 0; i < faces.Length; i++)
        {
            // A face with null indices becomes empty, and QueueFaces skips it because it has fewer
            // than two points.
            faces[i] = model.Faces[i].Indices ?? new ushort[0];
            normals[i] = CollisionShape.FaceNormal(vertices, faces[i]);
        }
        var made = new ShotFaces { Model = vertices, Normals = normals, Faces = faces,
            World = new Vector3[vertices.Length], WorldNormals = new Vector3[normals.Length],
            View = new Vector3[vertices.Length] };
        s_shotFaces[key] = made;
        return made;
    }

    /// <summary>
    /// Transforms one mesh into view space, then for each face applies back-face, far and
    /// near-plane tests, projects the surviving points into s_points and adds a Queued item with
    /// its sort depth and colour.
    /// </summary>
    private static void QueueFaces(Vector3[] p_vertices, Vector3[] p_normals, ushort[][] p_faces,
        Vector3 p_center, float p_radius, int p_flags, int p_color,
        Vector3[] p_viewVertices, in View p_view, int p_group, Matrix4x4 p_spin = default, int p_ramp = -1,
        Style p_style = Style.Wireframe, ushort[] p_glassIds = null)
    {
        // Spin is applied in model space before the view transform; the eye is carried back
        // through the inverse spin so the back-face test can use the unspun vertices and normals.
        Matrix4x4 unitsToView = p_view.UnitsToView * p_spin;
        Vector3 eye = p_spin.inverse.MultiplyPoint3x4(p_view.Eye);
        float near = p_view.Near, far = p_view.Far;

        // Entry gate on the caller's bounding sphere, before the per-vertex copy below.
        float centerDepth = -unitsToView.MultiplyPoint3x4(p_center).z;
        // Skips the whole mesh when its bounding sphere lies entirely in front of the near plane
        // or entirely beyond the far plane.
        if (p_radius + centerDepth < near || centerDepth - p_radius > far) return;

        Vector3[] vertices = p_vertices, normals = p_normals, viewVertices = p_viewVertices;
        ushort[][] faces = p_faces;
        for (int i = 0; i < vertices.Length; i++) viewVertices[i] = unitsToView.MultiplyPoint3x4(vertices[i]);

        int flags = p_flags, color = p_color;
        bool calibrationBack = (flags & 0x100) != 0;
        for (int f = 0; f < faces.Length; f++)
        {
            ushort[] face = faces[f];
            // Faces with fewer than two indices, or with any index past the vertex array, are
            // dropped instead of read out of range.
            if (face.Length < 2 || Array.Exists(face, p_index => p_index >= vertices.Length)) continue;
            if (p_glassIds != null && WindshieldFaces.IsGlass(p_glassIds[f] >> 8, p_glassIds[f] & 0xFF)) continue;

            // A closed polygon hides its back; a two-point line is never back-face culled.
            if (face.Length >= 3 && Vector3.Dot(vertices[face[0]] - eye, normals[f]) >= 0f) continue;

            s_clipIn.Clear();
            bool beyondFar = true;
            foreach (ushort index in face)
            {
                s_clipIn.Add(viewVertices[index]);
                // A face is dropped only if every vertex lies beyond the far plane; partly distant
                // faces are kept whole.
                if (-viewVertices[index].z <= far) beyondFar = false;
            }
            if (beyondFar) continue;
            // The clipped result must keep at least two points for a line and three for a polygon.
            if (ClipToNear(s_clipIn, s_clipOut, near, face.Length == 2) < (face.Length == 2 ? 2 : 3)) continue;

            // Flag 2 averages the point depths, flag 4 takes the nearest and otherwise the
            // farthest is used: depths 100, 200 and 300 give 200, 100 or 300.
            float depth = (flags & 2) != 0 ? 0f : (flags & 4) != 0 ? float.MaxValue : float.MinValue;
            int start = s_points.Count;
            foreach (Vector3 point in s_clipOut)
            {
                float d = -point.z;
                if ((flags & 2) != 0) depth += d;
                else if ((flags & 4) != 0) depth = Mathf.Min(depth, d);
                else depth = Mathf.Max(depth, d);
                s_points.Add(Project(point, in p_view));
            }
            if ((flags & 2) != 0) depth /= s_clipOut.Count;
            // Adding 1e9 makes the face sort as very far, so it draws first and lies beneath
            // everything else.
            if ((flags & 1) != 0) depth += 1e9f;
            if (p_ramp >= 0)
            {
                Vector3 normal = unitsToView.MultiplyVector(normals[f]).normalized;
                // Lambert shading on a 0 to 15 scale: a face lit head-on reads 15 * (0.3 + 0.7) =
                // 15, and one facing away reads round(4.5) = 4.
                int reading = Mathf.Clamp(Mathf.RoundToInt(15f * (SolidAmbient
                    + 0.7f * Mathf.Max(0f, Vector3.Dot(normal, SolidLight)))), 0, 15);
                // Squeezes the reading into an offset of 0 to 3: 15 * 48 / 15 = 48, and 48 >> 4 =
                // 3, while 4 gives 12 >> 4 = 0.
                color = p_ramp + (reading * 48 / 15 >> 4);
            }
            s_queue.Add(new Queued
            {
                Major = calibrationBack ? centerDepth + ((flags & 1) != 0 ? 1e9f : 0f) : depth,
                Minor = depth, Start = start, Count = s_clipOut.Count, Color = color, Group = p_group,
                Style = p_style
            });
        }
    }

    /// Sutherland-Hodgman clip against viewZ <= -p_near. A two-point line keeps its last point
    /// only while that point is inside.
    private static int ClipToNear(List<Vector3> p_in, List<Vector3> p_out, float p_near, bool p_line)
    {
        p_out.Clear();
        int count = p_in.Count;
        for (int i = 0; i < count; i++)
        {
            // For a line only the first edge is walked; the closing edge back to the first point
            // is never added.
            if (p_line && i == count - 1)
            {
                // Both points outside yields zero points; one outside yields the inside point and
                // the crossing point.
                if (-p_in[i].z < p_near) break;
                p_out.Add(p_in[i]);
                return 2;
            }

            Vector3 a = p_in[i], b = p_in[(i + 1) % count];
            bool inside = -a.z >= p_near, nextInside = -b.z >= p_near;
            if (inside) p_out.Add(a);
            if (inside != nextInside)
            {
                // Fraction along the edge where view z equals -near: with a.z = -50, b.z = -5 and
                // near 10, along = 40 / 45, giving z = -10.
                float along = (-p_near - a.z) / (b.z - a.z);
                p_out.Add(Vector3.Lerp(a, b, along));
            }
        }
        return p_out.Count;
    }

    /// Projects a view-space point to page pixels. A cockpit pane maps the angle tangent into its
    /// own rectangle; otherwise the camera's projection and pixel rect are used.
    private static Vector2 Project(Vector3 p_point, in View p_view)
    {
        if (p_view.Pane)
        {
            // Clamping depth avoids dividing by zero; view-space up moves toward smaller page Y.
            float z = Mathf.Max(-p_point.z, 1e-5f);
            return new Vector2(p_view.CenterX + p_point.x / z * p_view.Scale,
                p_view.CenterY - p_point.y / z * p_view.Scale);
        }

        // The camera projection expects metres, so units are divided by 100 before projecting to
        // clip space and mapping into the pixel rect.
        Vector3 metres = p_point / 100f;
        Vector4 clip = p_view.Projection * new Vector4(metres.x, metres.y, metres.z, 1f);
        float w = Mathf.Max(clip.w, 1e-5f);
        Rect rect = p_view.Camera.pixelRect;
        Vector2 screen = new Vector2(rect.x + (clip.x / w * 0.5f + 0.5f) * rect.width,
            rect.y + (clip.y / w * 0.5f + 0.5f) * rect.height);
        return p_view.Hud.ScreenToPage(screen);
    }

    /// <summary>
    /// Draws the sorted queue; p_grouped only has an effect when the surface is a HudPage, which
    /// then receives glitch groups and the floored colour 8.
    /// </summary>
    private static void DrawQueue(ICockpitSurface p_hud, Pane p_display, bool p_fill,
        bool p_grouped = false)
    {
        s_queue.Sort(s_farthestFirst);
        HudPage spun = p_grouped ? p_hud as HudPage : null;
        Color32? world = spun != null ? FlooredWorldColor() : (Color32?)null;
        foreach (Queued queued in s_queue)
        {
            if (spun != null) spun.GlitchGroup = queued.Group;
            if (queued.Count == 2)
                Outline(p_hud, spun, p_display, s_points[queued.Start], s_points[queued.Start + 1], queued.Color, world);
            else
            {
                if (s_polygon.Length < queued.Count) s_polygon = new Vector2[queued.Count * 2];
                for (int i = 0; i < queued.Count; i++) s_polygon[i] = s_points[queued.Start + i];
                if (queued.Style != Style.Wireframe)
                {
                    p_hud.Polygon(p_display, s_polygon, queued.Count, queued.Color);
                    // Solid stops after the fill; SolidOutlined also draws edges, but only on a
                    // HudPage, whose Line accepts a Color32.
                    if (queued.Style != Style.Solid && p_hud is HudPage solid)
                    {
                        // Outline edges in the fill's palette colour at half brightness.
                        Color32 lit = HudArt.Palette[queued.Color & 0xFF];
                        // Each channel is halved: a palette entry of (200, 100, 50) gives edges of
                        // (100, 50, 25) with alpha kept.
                        Color32 line = new Color32((byte)(lit.r * SolidOutlineShade),
                            (byte)(lit.g * SolidOutlineShade), (byte)(lit.b * SolidOutlineShade), lit.a);
                        for (int i = 0; i < queued.Count; i++)
                            solid.Line(p_display, s_polygon[i], s_polygon[(i + 1) % queued.Count], line);
                    }
                }
                else
                {
                    // The colour-0 fill hides farther lines that lie behind this face before its
                    // edges are drawn.
                    if (p_fill) p_hud.Polygon(p_display, s_polygon, queued.Count, 0);
                    for (int i = 0; i < queued.Count; i++)
                        Outline(p_hud, spun, p_display, s_polygon[i], s_polygon[(i + 1) % queued.Count], queued.Color, world);
                }
            }
        }
        // Resets the group so later drawing on the page is not tied to the last item's group.
        if (spun != null) spun.GlitchGroup = 0;
    }

    /// On the MW2 1.9 edition, scales palette entry 8 up so its strongest channel reaches the floor;
    /// otherwise, or when it is already bright enough or black, null.
    private static Color32? FlooredWorldColor()
    {
        var p = AssetSource.Local;
        if (p.Game != MechWarriorGame.MW2 || p.Edition != MW2Edition.v1_9) return null;
        Color32 c = HudArt.Palette[WorldColor];
        int strength = Mathf.Max(c.r, c.g, c.b);
        if (strength == 0 || strength >= WorldOutlineFloor) return null;
        // Scales all channels by one factor so hue is kept: (26, 13, 0) has strength 26, scale 2,
        // and becomes (52, 26, 0).
        float scale = (float)WorldOutlineFloor / strength;
        return new Color32((byte)(c.r * scale), (byte)(c.g * scale), (byte)(c.b * scale), c.a);
    }

    private static void Outline(ICockpitSurface p_hud, HudPage p_page, Pane p_display,
        Vector2 p_from, Vector2 p_to, int p_color, Color32? p_world)
    {
        // Only a HudPage draws colour 8 with the floored Color32; any other colour or surface uses
        // the plain palette index.
        if (p_page != null && p_color == WorldColor && p_world.HasValue)
        {
            p_page.Line(p_display, p_from, p_to, p_world.Value);
            return;
        }
        p_hud.Line(p_display, p_from, p_to, p_color);
    }
}

/// Pooled point lights for explosion flashes; each flash fades over its duration.
public sealed class ExplosionLights : MonoBehaviour
{
    /// <summary>
    /// Start is the SimClock tick at which the flash began; Seed is a random value below 10 passed
    /// to IntensityAt; Kelvin and Fireball select the colour-temperature path in SetLight.
    /// </summary>
    private sealed class Flash { public Light Light; public int Start, Duration; public FxLight Settings; public float Seed, Kelvin; public bool Fireball; }

    private const int PoolSize = 32;

    private static ExplosionLights s_instance;

    private readonly List<Flash> flashes = new List<Flash>();

    /// <summary>
    /// Created on first access; OnDestroy clears the field so the next access builds a fresh
    /// object.
    /// </summary>
    private static ExplosionLights Instance
    {
        get
        {
            if (s_instance == null) s_instance = new GameObject("ExplosionLights").AddComponent<ExplosionLights>();
            return s_instance;
        }
    }

    /// `p_kelvin` > 0 drives the fireball colour temperature when the settings light as a fireball.
    public static void Add(FxLight p_settings, Vector3 p_at, float p_radius, int p_duration, float p_kelvin = 0f)
    {
        if (p_settings == null) return;
        bool heat = p_settings.LightsAsFireball && p_kelvin > 0f;
        // LifeTicks may change the duration, and a non-positive result means the flash is not
        // shown at all.
        p_duration = p_settings.LifeTicks(p_duration, heat);
        if (p_duration <= 0) return;

        ExplosionLights lights = Instance;
        Flash flash = null;
        // Takes the first disabled light; otherwise it keeps the enabled light with the smallest
        // Start, which is the oldest flash.
        foreach (Flash candidate in lights.flashes)
        {
            if (!candidate.Light.enabled) { flash = candidate; break; }
            if (flash == null || candidate.Start < flash.Start) flash = candidate;
        }
        // While the pool holds fewer than 32 lights and no disabled one was found, a new light is
        // made instead of cutting short the oldest.
        if (lights.flashes.Count < PoolSize && (flash == null || flash.Light.enabled))
            flash = lights.Create();

        flash.Start = SimClock.Current;
        flash.Duration = p_duration;
        flash.Settings = p_settings;
        flash.Seed = UnityEngine.Random.value * 10f;
        flash.Kelvin = p_kelvin;
        flash.Fireball = heat;
        flash.Light.transform.position = WorldSounds.ToWorld(p_at);
        flash.Light.range = p_settings.RangeFor(p_radius, heat);
        flash.Light.color = p_settings.Color;
        flash.Light.shadows = p_settings.Shadows ? LightShadows.Hard : LightShadows.None;
        // HDRP only consults Light.colorTemperature when useColorTemperature is set.
        flash.Light.useColorTemperature = flash.Fireball;
        // Sets the starting intensity with the same life value that Update passes, before the
        // light is enabled.
        SetLight(flash, 0f, p_duration / 181f);
        flash.Light.enabled = true;
    }

    private Flash Create()
    {
        GameObject pointObject = new GameObject("Explosion light");
        pointObject.transform.SetParent(transform, false);
        Light point = pointObject.AddComponent<Light>();
        // HDRP lights carry HDAdditionalLightData next to the Light component.
        pointObject.AddComponent<HDAdditionalLightData>();
        point.type = LightType.Point;
        point.lightUnit = UnityEngine.Rendering.LightUnit.Lumen;
        point.shadows = LightShadows.None;
        // New lights start disabled, so the pool treats them as free until Add sets them up and
        // enables them.
        point.enabled = false;

        Flash flash = new Flash { Light = point };
        flashes.Add(flash);
        return flash;
    }

    private void Update()
    {
        foreach (Flash flash in flashes)
        {
            if (!flash.Light.enabled) continue;
            float t = (SimClock.RenderTicks - flash.Start) / flash.Duration;
            // Ending the flash disables the light, which marks it free for the next Add.
            if (t >= 1f || t < 0f) { flash.Light.enabled = false; continue; }
            SetLight(flash, t, flash.Duration / 181f);
        }
    }

    private static void SetLight(Flash p_flash, float p_t, float p_life)
    {
        FxLight settings = p_flash.Settings;
        if (p_flash.Fireball)
        {
            p_flash.Light.color = Color.white;
            // The fireball path keeps the colour white and lets the temperature, held at 1500 K or
            // above, tint the light.
            p_flash.Light.intensity = settings.FireballAt(p_t * p_life, p_flash.Kelvin, out float temperature);
            p_flash.Light.colorTemperature = Mathf.Max(1500f, temperature);
            return;
        }
        p_flash.Light.color = settings.Color;
        // Passes elapsed time, remaining time, total life and the per-flash seed.
        p_flash.Light.intensity = settings.IntensityAt(p_t * p_life, (1f - p_t) * p_life, p_life, p_flash.Seed);
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}
