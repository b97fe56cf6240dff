/*
 * Answers ground-height queries for a loaded scene by turning its ground meshes into shapes that
 * the TerrainHeight base can ray against. The constructor keeps two kinds of shape: kind 0 boxes,
 * whose per-node local vertices are re-posed from their node transforms on demand, and static kind
 * 5 terrain, whose triangles are baked once into root-relative units. Shapes flagged as pits are
 * also remembered in a set. OwnTerrainHeight picks one of three height routines from the current
 * game, and each routine also leaves the normal of the chosen surface in GroundNormal. Under the
 * main rules with no pits, it returns false and gives no height of its own.
 */
using System;
using System.Collections.Generic;
using Demech2;
using UnityEngine;

public sealed class MapGround : TerrainHeight
{
    private readonly Transform root;

    private const int RulesMain = 0;
    private const int RulesGhostBear = 1;
    private const int RulesMercenaries = 2;
    private const long MercsRayLift = 65536000;
    private const long RayLift = 655360;

    /// <summary>
    /// Shapes flagged as pits; under the main rules, a non-empty set is what makes this class
    /// supply its own height.
    /// </summary>
    private readonly HashSet<GroundShape> pits = new HashSet<GroundShape>();

    public MapGround(SceneModel p_world)
    {
        root = p_world.transform;

        foreach ((Transform mesh, int kind, bool staticMesh, bool isPit) in p_world.GroundShapes())
        {
            // Only kinds 0 and 5 become ground; every other kind is ignored.
            if (kind != 0 && kind != 5)
            {
                continue;
            }

            List<MeshFilter> filters = Filters(mesh);
            if (filters.Count == 0)
            {
                continue;
            }

            // Nodes[i] is the transform of filters[i], so the per-node arrays filled below line up
            // with Nodes by index.
            object[] nodes = new object[filters.Count];
            for (int i = 0; i < filters.Count; i++)
            {
                nodes[i] = filters[i].transform;
            }
            GroundShape shape = new GroundShape { Kind = kind, Nodes = nodes };
            if (isPit)
            {
                pits.Add(shape);
            }

            if (kind == 0)
            {
                ReadBoxMeshes(shape, filters);
                // UpdateBox is called on box shapes here and again before every query that reads
                // their box bounds.
                UpdateBox(shape);
            }
            else if (staticMesh)
            {
                ReadTerrainMeshes(shape, filters);
            }
            else
            {
                // Non-static kind 5 shapes are dropped without being added.
                continue;
            }

            AddShape(shape);
        }
    }

    protected override WorldPose GetNodePose(object p_node)
    {
        // Node poses come from the simulation's world transform of the node, not from Unity's
        // transform.
        return ToWorldPose(SimNodes.World((Transform)p_node));
    }

    protected override bool OwnTerrainHeight(FixVec p_at, out long p_height)
    {
        int rules = GroundRules;
        p_height = 0;
        if (rules == RulesGhostBear)
        {
            p_height = GetTerrainHeightGbl(p_at);
            return true;
        }
        if (rules == RulesMercenaries)
        {
            p_height = GetTerrainHeightMercs(p_at);
            return true;
        }
        // Under the main rules, with no pits the method reports no height of its own.
        if (pits.Count == 0)
        {
            return false;
        }

        p_height = GetTerrainHeightWithPits(p_at);
        return true;
    }

    private long GetTerrainHeightWithPits(FixVec p_at)
    {
        // The ray starts RayLift above the query point, so surfaces slightly above it can still be
        // hit.
        long rayTop = p_at.Y + RayLift;
        long height = 0;
        GroundNormal = Up;

        // First pass covers only non-box pit shapes, each rayed from long.MinValue so its hit is
        // seen on its own; a hit lower than the running height (starting at 0) digs the ground
        // down, otherwise the previous normal is restored so a rejected hit can't leave its normal
        // behind.
        foreach (GroundShape shape in shapes)
        {
            if (!pits.Contains(shape) || shape.Kind == 0)
            {
                continue;
            }

            FixVec normal = GroundNormal;
            long heightBefore = long.MinValue;
            RayQuadtree(shape, shape.Root, p_at.X, p_at.Z, rayTop, ref heightBefore);
            if (heightBefore != long.MinValue && heightBefore < height)
            {
                height = heightBefore;
            }
            else
            {
                GroundNormal = normal;
            }
        }

        // Second pass lets every shape, pits included, raise the height again; e.g. a box whose XZ
        // footprint holds the point and whose top is 500 lifts a height of 0 to 500 with an upward
        // normal, but is ignored if its top lies above rayTop.
        foreach (GroundShape shape in shapes)
        {
            if (shape.Kind == 0)
            {
                UpdateBox(shape);
                if (p_at.X >= shape.BoxMin.X && p_at.X <= shape.BoxMax.X
                    && p_at.Z >= shape.BoxMin.Z && p_at.Z <= shape.BoxMax.Z)
                {
                    long boxHeight = shape.BoxMax.Y;
                    if (boxHeight <= rayTop && boxHeight > height)
                    {
                        height = boxHeight;
                        GroundNormal = Up;
                    }
                }
                continue;
            }

            // Non-box shapes ray against the running height, which is passed by reference from
            // shape to shape.
            RayQuadtree(shape, shape.Root, p_at.X, p_at.Z, rayTop, ref height);
        }

        return height;
    }

    private long GetTerrainHeightMercs(FixVec p_at)
    {
        long rayTop = p_at.Y + MercsRayLift;
        long height = 0;
        // Mercenaries rules sample at floored coordinates and use the larger lift MercsRayLift.
        long x = FloorUnit(p_at.X);
        long z = FloorUnit(p_at.Z);
        GroundNormal = Up;

        foreach (GroundShape shape in shapes)
        {
            // Box shapes are rayed like terrain here, after their faces are rebuilt for the
            // current pose.
            if (shape.Kind == 0)
            {
                UpdateBoxFaces(shape);
            }
            RayQuadtree(shape, shape.Root, x, z, rayTop, ref height);
        }
        return height;
    }

    private void UpdateBoxFaces(GroundShape p_shape)
    {
        UpdateBox(p_shape);
        // Rebuilding is skipped when a quadtree and triangles exist and the pose hasn't changed
        // since they were built.
        if (p_shape.Root != null && p_shape.Triangles != null
            && p_shape.Pose.Equals(p_shape.FacesPose))
        {
            return;
        }

        p_shape.FacesPose = p_shape.Pose;
        List<FixVec> points = new List<FixVec>();
        List<int> triangles = new List<int>();
        for (int n = 0; n < p_shape.Nodes.Length; n++)
        {
            WorldPose pose = GetNodePose(p_shape.Nodes[n]);
            int first = points.Count;
            // Local[n] and LocalTriangles[n] belong to Nodes[n], so each node's vertices are
            // placed by its own pose and its indices are offset by first.
            foreach (FixVec point in p_shape.Local[n])
            {
                points.Add(pose.TransformPoint(point));
            }

            int[] local = p_shape.LocalTriangles[n];
            bool mirrored = p_shape.LocalMirrored[n];
            // Mirrored nodes swap the last two indices, e.g. (0,1,2) becomes (0,2,1), so a
            // negative-determinant transform doesn't flip the triangle's facing.
            for (int i = 0; i + 2 < local.Length; i += 3)
            {
                triangles.Add(first + local[i]);
                triangles.Add(first + local[mirrored ? i + 2 : i + 1]);
                triangles.Add(first + local[mirrored ? i + 1 : i + 2]);
            }
        }

        BuildQuadtreeFrom(p_shape, points, triangles);
    }

    private long GetTerrainHeightGbl(FixVec p_at)
    {
        // above holds the highest surface within MercsRayLift of the query height; below holds the
        // highest surface under it, but only while no above hit exists, so shape order matters.
        // The result prefers above, then below, then 0, and GroundNormal stays zero when nothing
        // is hit.
        long at = p_at.Y;
        long below = long.MinValue;
        long above = long.MinValue;
        GroundNormal = FixVec.Zero;

        long test = 0;
        foreach (GroundShape shape in shapes)
        {
            if (shape.Kind == 0)
            {
                UpdateBox(shape);
                if (p_at.X < shape.BoxMin.X || p_at.X > shape.BoxMax.X
                    || p_at.Z < shape.BoxMin.Z || p_at.Z > shape.BoxMax.Z)
                {
                    continue;
                }
                test = shape.BoxMax.Y;
                // For a box the normal is always Up.
                hitNormal = Up;
            }
            else if (!GetQuadtreeTop(shape, shape.Root, p_at.X, p_at.Z, out test))
            {
                continue;
            }
            if (above == long.MinValue && test < at && below < test)
            {
                below = test;
                GroundNormal = hitNormal;
            }
            // For example, with the query at 1000 and surfaces at 200 then 800, both fall within
            // the window, so above goes to 200 and then to 800, and 800 is returned.
            if (test + MercsRayLift > at && test - MercsRayLift < at
                && above < test)
            {
                above = test;
                GroundNormal = hitNormal;
            }
        }

        if (above != long.MinValue)
        {
            return above;
        }
        if (below != long.MinValue)
        {
            return below;
        }
        return 0;
    }

    private int GroundRules
    {
        get
        {
            // The rule set follows the game of the loaded assets; any other game uses the main
            // rules.
            if (AssetSource.World.Game == MechWarriorGame.GhostBear)
            {
                return RulesGhostBear;
            }
            if (AssetSource.World.Game == MechWarriorGame.Mercenaries)
            {
                return RulesMercenaries;
            }
            return RulesMain;
        }
    }

    public static WorldPose ToWorldPose(SimPose p_pose)
    {
        // Only the 3x3 part and the translation are carried over.
        return new WorldPose
        {
            M00 = p_pose.M00, M01 = p_pose.M01, M02 = p_pose.M02,
            M10 = p_pose.M10, M11 = p_pose.M11, M12 = p_pose.M12,
            M20 = p_pose.M20, M21 = p_pose.M21, M22 = p_pose.M22,
            Translation = p_pose.Translation,
        };
    }

    private static List<MeshFilter> Filters(Transform p_mesh)
    {
        List<MeshFilter> result = new List<MeshFilter>();
        MeshFilter own;
        if (p_mesh.TryGetComponent(out own) && own.sharedMesh != null)
        {
            result.Add(own);
        }
        // Enumerating a Transform visits only direct children, so deeper descendants are not
        // collected; children with a UseMesh component or no shared mesh are skipped.
        foreach (Transform child in p_mesh)
        {
            MeshFilter filter;
            if (child.GetComponent<UseMesh>() == null
                && child.TryGetComponent(out filter) && filter.sharedMesh != null)
            {
                result.Add(filter);
            }
        }
        return result;
    }

    private Matrix4x4 ToUnits(Transform p_transform)
    {
        // Maps mesh-local space into root-local space scaled by 100, so moving the scene root
        // itself doesn't change the result.
        return Matrix4x4.Scale(Vector3.one * 100f) * root.worldToLocalMatrix
            * p_transform.localToWorldMatrix;
    }

    private void ReadBoxMeshes(GroundShape p_shape, List<MeshFilter> p_filters)
    {
        p_shape.Local = new FixVec[p_filters.Count][];
        p_shape.LocalTriangles = new int[p_filters.Count][];
        p_shape.LocalMirrored = new bool[p_filters.Count];
        for (int m = 0; m < p_filters.Count; m++)
        {
            p_shape.LocalTriangles[m] = p_filters[m].sharedMesh.triangles;
            // The mirror flag is taken from the full transform at load time, while the vertices
            // stay local and are scaled by 100 to match ToUnits.
            p_shape.LocalMirrored[m]
                = ToUnits(p_filters[m].transform).determinant < 0;
            Vector3[] vertices = p_filters[m].sharedMesh.vertices;
            p_shape.Local[m] = new FixVec[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                p_shape.Local[m][i] = FixVec.FromFloat(vertices[i] * 100f);
            }
        }
    }

    private void ReadTerrainMeshes(GroundShape p_shape, List<MeshFilter> p_filters)
    {
        List<FixVec> points = new List<FixVec>();
        List<int> triangles = new List<int>();
        foreach (MeshFilter world in p_filters)
        {
            Matrix4x4 matrix = ToUnits(world.transform);
            Mesh mesh = world.sharedMesh;
            // first offsets this mesh's indices into the combined point list, e.g. a second mesh
            // after 24 vertices maps its index 0 to 24.
            int first = points.Count;
            foreach (Vector3 vertex in mesh.vertices)
            {
                points.Add(FixVec.FromFloat(matrix.MultiplyPoint3x4(vertex)));
            }

            // Same winding swap as UpdateBoxFaces, done once here because terrain is baked in root
            // units and never re-posed.
            bool mirrored = matrix.determinant < 0;
            int[] source = mesh.triangles;
            for (int i = 0; i + 2 < source.Length; i += 3)
            {
                triangles.Add(first + source[i]);
                triangles.Add(first + source[mirrored ? i + 2 : i + 1]);
                triangles.Add(first + source[mirrored ? i + 1 : i + 2]);
            }
        }
        BuildQuadtreeFrom(p_shape, points, triangles);
    }
}
