/*
 * Builds collision shapes from a mesh's vertex and face lists and keeps float and fixed-point
 * copies of the geometry side by side. CollisionShape computes its center, bounding radius and
 * face normals once, at construction. It recomputes its world center, vertices and normals lazily,
 * and only after its transform matrix changes. ShapeRegistry indexes shapes by their mesh
 * transform and passes them to ShapeCollision. It also answers the simulation's segment test with
 * a Unity raycast, converting between point units (100 per Unity unit) and world space in both
 * directions.
 */
using System;
using UnityEngine;
using Demech2;

/// <summary>
/// Obstacle/projectile shape for terrain, buildings, rocks, vehicles: a mesh-backed shape that
/// reads the transform world matrix live, so moving objects stay solid.
/// </summary>
/// <remarks>
/// The collision tests consume the fixed-point arrays; the Vector3 side is read through
/// <see cref="WorldVertices"/> and <see cref="WorldNormals"/>, which are only recomputed when
/// the pose has changed.
/// </remarks>
public sealed class CollisionShape : Shape
{
    /// <summary>
    /// May be null; the shape then has no pose, uses a scale of one, and Place leaves it unplaced.
    /// </summary>
    public readonly Transform Mesh;
    private readonly Vector3[] modelVertices;
    private Vector3[] modelNormals;
    private readonly Vector3 modelCenter;
    // The largest vertex distance from the mesh center, in world scale.
    public readonly float Radius;
    /// <summary>
    /// The last matrix applied by Place; Place compares a fresh matrix with it to decide whether
    /// the cached world data is stale.
    /// </summary>
    private Matrix4x4 matrix;
    private bool placed;
    private Vector3 center;
    private Vector3[] worldVertices;
    private Vector3[] worldNormals;
    /// <summary>
    /// Cleared by Place whenever the matrix changes; set again once WorldVertices has refilled both
    /// vertex and normal buffers.
    /// </summary>
    private bool verticesValid;
    /// <summary>
    /// Runs parallel to faces: FaceIds[i] is the Id of the face whose indices are faces[i].
    /// </summary>
    public readonly ushort[] FaceIds;

    /// <summary>When the mesh has no transform, the scale is one.</summary>
    public CollisionShape(Transform p_mesh, WtbShape p_shape, bool p_dynamic) : base(p_dynamic)
    {
        Mesh = p_mesh;
        hasPose = p_mesh != null;
        // A shape with at least one vertex gets its geometry; otherwise every array is empty, so
        // all later loops run zero times.
        bool worldMesh = p_shape != null && p_shape.Vertices.Length > 0;
        if (worldMesh)
        {
            modelVertices = new Vector3[p_shape.Vertices.Length];
            fxModelVertices = new FixVec[modelVertices.Length];

            for (int i = 0; i < modelVertices.Length; i++)
            {
                WtbShape.Vertex v = p_shape.Vertices[i];
                modelVertices[i] = new Vector3((float)v.X, (float)v.Y, (float)v.Z);
                // The fixed-point vertex is derived from the already-rounded float, so both copies
                // describe the same point.
                fxModelVertices[i] = FixVec.FromFloat(modelVertices[i]);
            }
            faces = new ushort[p_shape.Faces.Length][];
            FaceIds = new ushort[p_shape.Faces.Length];
            for (int i = 0; i < faces.Length; i++)
            {
                // A face without an index list becomes an empty face, for which FaceNormal returns
                // its default (1, 0, 0).
                faces[i] = p_shape.Faces[i].Indices ?? new ushort[0];
                FaceIds[i] = p_shape.Faces[i].Id;
            }
        }
        else
        {
            modelVertices = new Vector3[0];
            fxModelVertices = new FixVec[0];
            faces = new ushort[0][];
            FaceIds = new ushort[0];
        }
        Vector3 scale = WorldScale(p_mesh);
        if (modelVertices.Length > 0)
        {
            // Any vertex can seed the bounds; the last one is used, and the loop below visits it
            // again harmlessly.
            Vector3 min = modelVertices[modelVertices.Length - 1];
            Vector3 max = min;
            foreach (Vector3 v in modelVertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            // The bounding-box center, not the vertex average: x values spanning -2 to 6 give a
            // center x of 2. With no vertices, modelCenter and Radius stay zero.
            modelCenter = (min + max) * 0.5f;

            Vector3 offset = Vector3.Scale(modelCenter, scale);
            float maxSquare = 0.0f;
            foreach (Vector3 v in modelVertices)
            {
                // Distances are measured after scaling: with scale (2, 1, 1), a vertex at x = 3
                // and a center x of 1 become 6 and 2, so the radius is at least 4.
                maxSquare = Mathf.Max(maxSquare, (Vector3.Scale(v, scale) - offset).sqrMagnitude);
            }
            Radius = Mathf.Sqrt(maxSquare);

            FixVec fxScale = FixVec.FromFloat(scale);
            FixVec fxMin = fxModelVertices[fxModelVertices.Length - 1];
            FixVec fxMax = fxMin;
            foreach (FixVec v in fxModelVertices)
            {
                fxMin = new FixVec(Math.Min(fxMin.X, v.X), Math.Min(fxMin.Y, v.Y), Math.Min(fxMin.Z, v.Z));
                fxMax = new FixVec(Math.Max(fxMax.X, v.X), Math.Max(fxMax.Y, v.Y), Math.Max(fxMax.Z, v.Z));
            }
            // The same bounds and radius are recomputed in fixed point from the fixed vertices, so
            // the fixed-point side does not depend on float rounding; halving with / 2L truncates
            // toward zero.
            fxModelCenter = new FixVec((fxMin.X + fxMax.X) / 2L, (fxMin.Y + fxMax.Y) / 2L, (fxMin.Z + fxMax.Z) / 2L);
            FixVec fxOffset = Scale(fxModelCenter, fxScale);
            long fxMaxSquare = 0L;
            foreach (FixVec v in fxModelVertices)
            {
                FixVec d = Scale(v, fxScale) - fxOffset;
                // The largest squared distance is kept and only its root is taken, a single Sqrt16
                // at the end.
                fxMaxSquare = Math.Max(fxMaxSquare, FixVec.Dot(d, d));
            }
            FxRadius = Fixed.Sqrt16(fxMaxSquare);
        }
        // Runs for empty shapes too, leaving an empty fixed-point normal array.
        ComputeFxNormals();
    }

    protected override WorldPose ReadWorldPose()
    {
        return MapGround.ToWorldPose(SimNodes.World(Mesh));
    }

    public override bool InScene
    {
        get
        {
            // A destroyed Unity transform compares equal to null, so a destroyed mesh also reads
            // as out of the scene.
            return Mesh != null && Mesh.gameObject.activeInHierarchy;
        }
    }

    private static FixVec Scale(FixVec p_v, FixVec p_scale)
    {
        // Component-wise product; each axis is scaled on its own.
        return new FixVec(Fixed.Mul16L(p_v.X, p_scale.X), Fixed.Mul16L(p_v.Y, p_scale.Y), Fixed.Mul16L(p_v.Z, p_scale.Z));
    }

    private static Vector3 WorldScale(Transform p_mesh)
    {
        if (p_mesh == null)
        {
            return Vector3.one;
        }
        Vector3 scale = p_mesh.lossyScale;
        Transform root = SimShapeObject.Root;
        if (root != null)
        {
            // The scale is taken relative to the scene root: a mesh with lossy scale (4, 4, 4)
            // under a root of (2, 2, 2) yields (2, 2, 2).
            scale = new Vector3(scale.x / root.lossyScale.x, scale.y / root.lossyScale.y, scale.z / root.lossyScale.z);
        }
        return scale;
    }

    public Vector3[] ModelVertices { get { return modelVertices; } }

    /// <summary>
    /// The world scale over the mesh, without the point units the collision matrix applies.
    /// </summary>
    public Vector3 ModelScale { get { return WorldScale(Mesh); } }
    public Vector3[] ModelNormals
    {
        get
        {
            // Float normals are built on first use; once built they keep the scale that held at
            // that moment.
            if (modelNormals == null)
            {
                ComputeNormals();
            }
            return modelNormals;
        }
    }
    public Vector3 ModelCenter { get { return modelCenter; } }

    private Matrix4x4 CurrentMatrix()
    {
        Transform root = SimShapeObject.Root;
        // Relative to the root when one exists, so moving the root as a whole does not move shapes
        // within the simulation's space.
        Matrix4x4 local = root != null
            ? root.worldToLocalMatrix * Mesh.localToWorldMatrix
            : Mesh.localToWorldMatrix;
        // The model is in point units, 100 to one Unity unit.
        return Matrix4x4.Scale(Vector3.one * 100.0f) * local * Matrix4x4.Scale(Vector3.one / 100.0f);
    }

    private void Place()
    {
        if (Mesh == null)
        {
            return;
        }
        // Static shapes take their pose once; later transform changes are ignored.
        if (placed && !Dynamic)
        {
            return;
        }
        Matrix4x4 m = CurrentMatrix();
        // An unchanged matrix keeps the cached world vertices and normals valid.
        if (placed && m == matrix)
        {
            return;
        }
        matrix = m;
        placed = true;
        // The center follows the bounding-box center through the full matrix, including
        // translation.
        center = matrix.MultiplyPoint3x4(modelCenter);
        verticesValid = false;
    }

    /// <summary>Advances the world position without computing the vertices.</summary>
    public Vector3 Center
    {
        get
        {
            // Reading Center refreshes only the pose and center; world vertices wait until
            // WorldVertices is read.
            Place();
            return center;
        }
    }
    public Vector3[] WorldVertices
    {
        get
        {
            Place();
            if (verticesValid)
            {
                return worldVertices;
            }
            // The buffer is reused across poses and reallocated only when its size no longer
            // matches.
            if (worldVertices == null || worldVertices.Length != modelVertices.Length)
            {
                worldVertices = new Vector3[modelVertices.Length];
            }
            for (int i = 0; i < modelVertices.Length; i++)
            {
                worldVertices[i] = matrix.MultiplyPoint3x4(modelVertices[i]);
            }
            if (modelNormals == null)
            {
                ComputeNormals();
            }
            if (worldNormals == null || worldNormals.Length != faces.Length)
            {
                worldNormals = new Vector3[faces.Length];
            }
            // The model normals already carry the scale, so only the rotation extracted from the
            // matrix is applied to them.
            Quaternion rotation = matrix.rotation;
            for (int i = 0; i < faces.Length; i++)
            {
                worldNormals[i] = rotation * modelNormals[i];
            }
            verticesValid = true;
            return worldVertices;
        }
    }
    /// <summary>
    /// Reading WorldVertices refreshes vertices and normals together, so the normals always match
    /// the current pose.
    /// </summary>
    public Vector3[] WorldNormals { get { _ = WorldVertices; return worldNormals; } }

    private void ComputeNormals()
    {
        // Normals are taken from scaled vertices so that a non-uniform scale tilts them as it
        // tilts the faces.
        Vector3 scale = WorldScale(Mesh);
        Vector3[] scaled = new Vector3[modelVertices.Length];
        for (int i = 0; i < scaled.Length; i++)
        {
            scaled[i] = Vector3.Scale(modelVertices[i], scale);
        }
        modelNormals = new Vector3[faces.Length];
        for (int i = 0; i < faces.Length; i++)
        {
            modelNormals[i] = FaceNormal(scaled, faces[i]);
        }
    }

    private void ComputeFxNormals()
    {
        FixVec scale = FixVec.FromFloat(WorldScale(Mesh));
        FixVec[] scaled = new FixVec[fxModelVertices.Length];
        for (int i = 0; i < scaled.Length; i++)
        {
            scaled[i] = Scale(fxModelVertices[i], scale);
        }
        fxModelNormals = new FixVec[faces.Length];
        for (int i = 0; i < faces.Length; i++)
        {
            fxModelNormals[i] = ComputeFaceNormal(scaled, faces[i]);
        }
    }

    /// <summary>
    /// The face normal: for a polygon, the normal of the longest approximate edge and the vertex
    /// that spans the largest triangle with it.
    /// </summary>
    public static Vector3 FaceNormal(Vector3[] p_vertices, ushort[] p_indices)
    {
        // Faces with fewer than three indices, or whose edges all have near-zero length, keep this
        // default.
        Vector3 normal = new Vector3(1.0f, 0.0f, 0.0f);
        if (p_indices.Length == 3)
        {
            TriangleNormal(p_vertices[p_indices[0]], p_vertices[p_indices[1]], p_vertices[p_indices[2]], out normal);
        }
        else if (p_indices.Length > 3)
        {
            float longestLength = 0.0f;
            int longestStart = -1;
            int longestEnd = -1;
            int longestPrev = p_indices[0];
            int edge = p_indices.Length;
            // Walks the ring backwards starting from the closing edge: for indices a, b, c, d the
            // edges visited are d-a, c-d, b-c, then a-b.
            while (edge-- > 0)
            {
                int next = p_indices[edge];
                float length = ApproxLen.ApproximateVectorLength(p_vertices[longestPrev] - p_vertices[next]);
                if (length > longestLength)
                {
                    longestLength = length;
                    longestStart = next;
                    longestEnd = longestPrev;
                }
                longestPrev = next;
            }
            // A face with no usable edge skips the search for a third vertex.
            if (Mathf.Abs(longestLength) >= 1e-7f)
            {
                int maxCorrelation = -1;
                int vertex = p_indices.Length;
                while (vertex-- > 0)
                {
                    int next = p_indices[vertex];
                    if (next != longestStart && next != longestEnd)
                    {
                        Vector3 candidate;
                        // The returned value is the truncated length of the unnormalized cross
                        // product, which grows with the triangle's area; a larger value means a
                        // better-conditioned normal.
                        int correlation = TriangleNormal(p_vertices[longestStart], p_vertices[longestEnd], p_vertices[next], out candidate);
                        if (correlation > maxCorrelation)
                        {
                            normal = candidate;
                            maxCorrelation = correlation;
                            // The search stops at the first candidate whose value exceeds 16;
                            // otherwise every remaining vertex is tried.
                            if (correlation > 16)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
        return normal;
    }

    private static int TriangleNormal(Vector3 p_0, Vector3 p_1, Vector3 p_2, out Vector3 p_normal)
    {
        // The result is (p2 - p1) x (p1 - p0), normalized: p0 = (0, 0, 0), p1 = (1, 0, 0) and p2 =
        // (1, 1, 0) give (0, 0, -1) and return 1.
        float x = -((p_2.z - p_1.z) * (p_1.y - p_0.y) - (p_1.z - p_0.z) * (p_2.y - p_1.y));
        float y = -((p_1.z - p_0.z) * (p_2.x - p_1.x) - (p_2.z - p_1.z) * (p_1.x - p_0.x));
        float z = -((p_1.x - p_0.x) * (p_2.y - p_1.y) - (p_1.y - p_0.y) * (p_2.x - p_1.x));
        // For a degenerate triangle the scale is 0, so the normal's components come out as NaN and
        // the return value is 0.
        float scale = Mathf.Sqrt(y * y + z * z + x * x);
        p_normal = new Vector3(x / scale, y / scale, z / scale);
        return (int)scale;
    }
}

/// <summary>
/// Publishes the placed mesh shapes to the simulation's <see cref="ShapeCollision"/> and
/// indexes them by mesh transform.
/// </summary>
/// <remarks>
/// <see cref="Add(CollisionShape, bool)"/> also installs the Unity physics segment test into
/// the simulation's host.
/// </remarks>
public static class ShapeRegistry
{
    /// <summary>The placed shapes by mesh transform, which is the mesh's identity.</summary>
    private static readonly System.Collections.Generic.Dictionary<Transform, CollisionShape> s_byMesh =
        new System.Collections.Generic.Dictionary<Transform, CollisionShape>();

    private static void Install()
    {
        // The live Values collection is installed, so shapes added later become visible to
        // ShapeCollision without another install.
        ShapeCollision.g_sceneShapes = s_byMesh.Values;
        Host.SegmentTest = s_physics;
    }

    public static void Reset()
    {
        Install();
        // The simulation's colliders are cleared before the index, so both start the next scene
        // empty.
        ShapeCollision.ClearColliders();
        s_byMesh.Clear();
    }

    public static CollisionShape Add(CollisionShape p_shape, bool p_collides)
    {
        Install();
        if (p_shape.Mesh != null)
        {
            // Shapes without a mesh are not indexed but still go to ShapeCollision; a second shape
            // for the same mesh replaces the first in the index.
            s_byMesh[p_shape.Mesh] = p_shape;
        }
        ShapeCollision.AddSceneShape(p_shape, p_collides);
        return p_shape;
    }

    /// <summary>The placed shape of this mesh, or null.</summary>
    public static CollisionShape Of(Transform p_mesh)
    {
        return p_mesh != null && s_byMesh.TryGetValue(p_mesh, out CollisionShape shape) ? shape : null;
    }

    /// <summary>
    /// The nearest tracked shape the segment reaches, found with a Unity raycast: the Unity
    /// implementation of the segment test the simulation defines.
    /// </summary>
    /// <remarks>
    /// With no scene root the point-unit space is the world scaled by 100.
    /// </remarks>
    private static bool PhysicsSegment(
        ref CollisionRay p_ray, out Shape p_hit, int p_exclude, bool p_scenery)
    {
        p_hit = null;
        Transform root = SimShapeObject.Root;
        Vector3 start = p_ray.Start.ToFloat();
        Vector3 end = p_ray.End.ToFloat();
        Vector3 origin = ToWorld(start, root);
        Vector3 delta = ToWorld(end, root) - origin;
        float length = delta.magnitude;
        // A zero-length segment falls back to a point test at its start.
        if (length <= 0.0f)
        {
            return ShapeCollision.TestPointCollision(p_ray.Start, out p_hit);
        }
        // Syncing pushes transform changes made since the last physics step into the physics
        // scene, so the raycast sees current poses.
        Physics.SyncTransforms();
        // Trigger colliders are ignored, and at most s_hits.Length hits are reported; these come
        // back unordered, so the loop below looks for the smallest distance itself.
        int count = Physics.RaycastNonAlloc(origin, delta / length, s_hits, length, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        float nearest = float.MaxValue;
        RaycastHit hit = default;
        for (int i = 0; i < count; i++)
        {
            CollisionShape shape = ShapeOfCollider(s_hits[i].collider);
            if (shape == null || !shape.Collides)
            {
                continue;
            }
            // In scenery queries, shapes with Kind bit 0x100 or CollisionType 6 never count as
            // hits.
            if (p_scenery && ((shape.Kind & 0x100) != 0 || shape.CollisionType == 6))
            {
                continue;
            }
            // In other queries, a shape with Kind bit 0x100 is skipped when it belongs to
            // p_exclude, or whenever p_exclude is negative.
            if (!p_scenery && (shape.Kind & 0x100) != 0
                    && (shape.Owner == p_exclude || p_exclude < 0))
            {
                continue;
            }
            if (s_hits[i].distance < nearest)
            {
                nearest = s_hits[i].distance;
                hit = s_hits[i];
                p_hit = shape;
            }
        }
        if (p_hit == null)
        {
            return false;
        }
        // The hit point and normal go back into the simulation's point units.
        FixVec point = FixVec.FromFloat(root != null
            ? root.InverseTransformPoint(hit.point) * 100.0f
            : hit.point * 100.0f);
        // The ray's end moves to the hit point, which was converted back into point units relative
        // to the root.
        p_ray.SetRayEnd(point.X, point.Y, point.Z);
        // The normal is only rotated into root space; it is not scaled by 100, because it is a
        // direction.
        ShapeCollision.g_hitNormal = ShapeCollision.g_segmentNormal =
            FixVec.FromFloat(root != null ? root.InverseTransformDirection(hit.normal) : hit.normal);
        return true;
    }

    /// <summary>The point-unit scene point as a world point.</summary>
    private static Vector3 ToWorld(Vector3 p_units, Transform p_root)
    {
        // Point units are divided by 100 before the root transform: (150, 0, 0) becomes (1.5, 0,
        // 0) in root space.
        return p_root != null ? p_root.TransformPoint(p_units / 100.0f) : p_units / 100.0f;
    }

    /// <summary>The tracked shape of a collider, climbing the hierarchy to the tracked root.</summary>
    public static CollisionShape ShapeOfCollider(Collider p_collider)
    {
        // The collider itself is checked first, then each parent, and the nearest tracked
        // transform wins.
        for (Transform transform = p_collider != null ? p_collider.transform : null; transform != null; transform = transform.parent)
        {
            if (s_byMesh.TryGetValue(transform, out CollisionShape shape))
            {
                return shape;
            }
            // Stop at the mesh root: nothing above it is tracked.
            if (transform.GetComponent<UseMesh>() != null)
            {
                return null;
            }
        }
        return null;
    }

    /// <summary>The segment test the simulation calls, answered by Unity physics.</summary>
    private sealed class PhysicsSegments : ISegmentTestHost
    {
        public bool UseOverride
        {
            get
            {
                // The Unity raycast replaces the simulation's own test only when the option is on
                // and lockstep is not deterministic.
                return GameplayOptions.UnityPhysicsHitDetection && !Lockstep.Deterministic;
            }
        }

        public bool TestSegment(
            ref CollisionRay p_ray,
            out Shape p_hit,
            int p_exclude,
            bool p_scenery)
        {
            return PhysicsSegment(ref p_ray, out p_hit, p_exclude, p_scenery);
        }
    }

    /// <summary>
    /// A single instance is installed into Host.SegmentTest on every Reset and Add.
    /// </summary>
    private static readonly PhysicsSegments s_physics = new PhysicsSegments();

    /// <summary>Scratch for the segment queries, which nothing nests.</summary>
    private static readonly RaycastHit[] s_hits = new RaycastHit[1024];
}
