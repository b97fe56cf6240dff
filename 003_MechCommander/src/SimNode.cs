using System;
using System.Collections.Generic;

using UnityEngine;

using Demech2;

/// <summary>
/// A transform's pose held as fixed point values, so that it can be advanced
/// without reading Unity's, and written back to the bound transform whenever
/// it changes.
///
/// <para>
/// Positions are in hundredths of a metre, scales are 16.16 and the rotation
/// is a matrix with 30 fractional bits, composed down the hierarchy by
/// <see cref="Fixed.Mul16L"/>.
/// </para>
/// </summary>
public sealed class SimNode
{
    /// <summary>
    /// Position relative to the parent, in hundredths of a metre.
    /// </summary>
    public FixVec Position;

    /// <summary>
    /// Rotation relative to the parent, a row-major 3x3 matrix with 30
    /// fractional bits.
    /// </summary>
    public readonly long[] Rotation = { 1073741824L, 0, 0, 0, 1073741824L, 0, 0, 0, 1073741824L };

    /// <summary>
    /// Scale, 16.16 per component.
    /// </summary>
    public FixVec Scale = new FixVec(65536L, 65536L, 65536L);

    /// <summary>
    /// Rotation relative to the parent, as written to the transform.
    /// </summary>
    public Quaternion Quat = Quaternion.identity;

    /// <summary>The bound transform.</summary>
    public readonly Transform Transform;

    /// <summary>
    /// Whether the pose is relative to <see cref="SimShapeObject.Root"/>
    /// rather than to the transform's parent.
    /// </summary>
    private bool rootFramed;

    /// <summary>The world pose as of <see cref="worldVersion"/>.</summary>
    private SimPose world;
    /// <summary>
    /// -1 is never a version SimNodes reaches by counting up from 0, so the first World read always
    /// computes.
    /// </summary>
    private int worldVersion = -1;

    /// <summary>The parent node; null for a root.</summary>
    public SimNode Parent { get; private set; }

    internal SimNode(Transform p_transform, SimNode p_parent, bool p_rootFramed)
    {
        Transform = p_transform;
        Parent = p_parent;
        rootFramed = p_rootFramed;
    }

    /// <summary>
    /// This node's full world pose, cached until <see cref="SimNodes.Version"/>
    /// changes.
    /// </summary>
    public SimPose World
    {
        get
        {
            if (worldVersion != SimNodes.Version)
            {
                SimPose local = SimPose.Local(Position, Rotation, Scale);
                // Recurses up to the root; every ancestor caches against the same Version, so one
                // change anywhere recomputes the whole chain on the next read.
                world = Parent is null ? local : Parent.World.Compose(local);
                worldVersion = SimNodes.Version;
            }
            return world;
        }
    }

    /// <summary>Sets the position relative to the parent.</summary>
    public void SetLocalPosition(FixVec p_position)
    {
        Position = p_position;
        Moved();
    }

    /// <summary>Moves relative to the parent.</summary>
    public void MoveLocal(FixVec p_delta)
    {
        Position = Position + p_delta;
        Moved();
    }

    /// <summary>Replaces the local rotation.</summary>
    public void SetLocalRotation(long[] p_rotation, Quaternion p_quat)
    {
        Array.Copy(p_rotation, Rotation, 9);
        Quat = p_quat;
        Moved();
    }

    /// <summary>
    /// Adds a further rotation in local axes.
    /// </summary>
    public void RotateLocal(long[] p_rotation, Quaternion p_quat)
    {
        // The rotation is applied on the right, in local axes; the quaternion is multiplied in the
        // same order so that both stay in step.
        Array.Copy(Demech2.SimRotation.Multiply(Rotation, p_rotation), Rotation, 9);
        Quat = Quat * p_quat;
        Moved();
    }

    /// <summary>
    /// Places this node at a world pose, the local pose being whatever that
    /// takes relative to the parent.
    /// </summary>
    public void SetWorldPose(FixVec p_position, long[] p_rotation, Quaternion p_quat)
    {
        if (Parent is null)
        {
            Position = p_position;
            Array.Copy(p_rotation, Rotation, 9);
            Quat = p_quat;
            Moved();
            return;
        }

        SimPose parent = Parent.World;
        Position = parent.InverseTransformPoint(p_position);
        // A rotation matrix's inverse is its transpose.
        Array.Copy(Demech2.SimRotation.Multiply(
            Demech2.SimRotation.Transpose(parent.RotationQ30()), p_rotation), Rotation, 9);
        // Quat is rebuilt from the fixed point matrix, not taken from p_quat, so that the drawn
        // rotation matches what is simulated relative to the parent.
        Quat = Demech2.SimRotation.ToQuaternion(Rotation);
        Moved();
    }

    /// <summary>Places this node at a world position, keeping its own local rotation.</summary>
    public void SetWorldPosition(FixVec p_position)
    {
        Position = Parent is null ? p_position : Parent.World.InverseTransformPoint(p_position);
        Moved();
    }

    /// <summary>A copy of this node's pose and parent.</summary>
    public Saved Save()
    {
        return new Saved(this);
    }

    /// <summary>Puts back a pose and parent taken by <see cref="Save"/>.</summary>
    public void Restore(in Saved p_saved)
    {
        Parent = p_saved.Parent;
        rootFramed = p_saved.RootFramed;
        Position = p_saved.Position;
        Scale = p_saved.Scale;
        Array.Copy(p_saved.Rotation, Rotation, 9);
        Quat = p_saved.Quat;
        Moved();
    }

    /// <summary>
    /// Makes this node a root, keeping its world pose as its own.
    /// </summary>
    public void Detach()
    {
        SimPose pose = World;
        Parent = null;
        rootFramed = Transform != null && Transform.parent != SimShapeObject.Root;
        Position = pose.Translation;
        Array.Copy(pose.RotationQ30(), Rotation, 9);
        Scale = pose.ColumnLengths();
        Quat = Demech2.SimRotation.ToQuaternion(Rotation);
        // Writes nothing to the Transform, unlike Moved, so what is drawn stays as it was until
        // the next Show.
        SimNodes.Version++;
    }

    private void Moved()
    {
        SimNodes.Version++;
        Show();
    }

    /// <summary>
    /// Writes the pose to the bound transform, recording it for interpolation.
    /// </summary>
    public void Show()
    {
        if (Transform == null)
        {
            return;
        }

        // Touched before writing, so the record's start pose is the pose from before this change.
        SimInterpolation.Touch(Transform);

        // Hundredths of a metre to metres: a Position of 250 becomes 2.5.
        Vector3 position = Position.ToFloat() / 100.0f;
        Transform root = SimShapeObject.Root;

        if (rootFramed && root != null)
        {
            // When the pose is relative to the root, the world pose is written, so the Transform's
            // own parent has no effect on it.
            Transform.SetPositionAndRotation(root.TransformPoint(position), root.rotation * Quat);
            return;
        }

        Transform.SetLocalPositionAndRotation(position, Quat);
    }

    /// <summary>
    /// Reads the pose from the bound transform.
    /// </summary>
    internal void Capture()
    {
        Transform root = SimShapeObject.Root;
        Vector3 position;
        Vector3 scale;
        Quaternion rotation;

        if (rootFramed)
        {
            // With no root, the world pose itself is taken as relative to the root.
            position = root != null ? root.InverseTransformPoint(Transform.position) : Transform.position;
            rotation = root != null ? Quaternion.Inverse(root.rotation) * Transform.rotation : Transform.rotation;
            scale = Transform.lossyScale;

            if (root != null)
            {
                // A zero component in the root's scale divides by zero here.
                scale = new Vector3(scale.x / root.lossyScale.x,
                                    scale.y / root.lossyScale.y,
                                    scale.z / root.lossyScale.z);
            }
        }
        else
        {
            position = Transform.localPosition;
            rotation = Transform.localRotation;
            scale = Transform.localScale;
        }

        // Metres to hundredths: 2.5 m becomes 250.
        Position = FixVec.FromFloat(position * 100.0f);
        Scale = FixVec.FromFloat(scale);
        Quat = rotation;
        Array.Copy(Demech2.SimRotation.FromQuaternion(rotation), Rotation, 9);
        SimNodes.Version++;
    }

    /// <summary>A node's pose and parent at one moment.</summary>
    public readonly struct Saved
    {
        public readonly SimNode Parent;
        public readonly bool RootFramed;
        public readonly FixVec Position;
        public readonly FixVec Scale;
        public readonly long[] Rotation;
        public readonly Quaternion Quat;

        public Saved(SimNode p_node)
        {
            Parent = p_node.Parent;
            RootFramed = p_node.rootFramed;
            Position = p_node.Position;
            Scale = p_node.Scale;
            // Cloned because Rotation is an array that the node changes in place; the rest are
            // values.
            Rotation = (long[])p_node.Rotation.Clone();
            Quat = p_node.Quat;
        }
    }
}

/// <summary>
/// A transform in fixed point: a 16.16 matrix, holding rotation and scale, and
/// a translation. Applying a point transforms it first and then translates,
/// taking a point from its node to its parent's.
/// </summary>
public struct SimPose
{
    public long M00, M01, M02, M10, M11, M12, M20, M21, M22;
    public FixVec Translation;

    /// <summary>A node's local pose, before anything its ancestors carry is applied.</summary>
    public static SimPose Local(FixVec p_position, long[] p_rotation, FixVec p_scale)
    {
        // Rotation components rounded from 30 to 16 fractional bits.
        long Column(int i) => (p_rotation[i] + 8192L) >> 14;

        return new SimPose
        {
            M00 = Fixed.Mul16L(Column(0), p_scale.X), M01 = Fixed.Mul16L(Column(1), p_scale.Y), M02 = Fixed.Mul16L(Column(2), p_scale.Z),
            M10 = Fixed.Mul16L(Column(3), p_scale.X), M11 = Fixed.Mul16L(Column(4), p_scale.Y), M12 = Fixed.Mul16L(Column(5), p_scale.Z),
            M20 = Fixed.Mul16L(Column(6), p_scale.X), M21 = Fixed.Mul16L(Column(7), p_scale.Y), M22 = Fixed.Mul16L(Column(8), p_scale.Z),
            Translation = p_position
        };
    }

    /// <summary>The product of two 16.16 values.</summary>
    private static long M(long a, long b) => Fixed.Mul16L(a, b);

    /// <summary>
    /// This pose followed by a child's local one.
    /// </summary>
    public SimPose Compose(SimPose p_local)
    {
        return new SimPose
        {
            M00 = M(M00, p_local.M00) + M(M01, p_local.M10) + M(M02, p_local.M20),
            M01 = M(M00, p_local.M01) + M(M01, p_local.M11) + M(M02, p_local.M21),
            M02 = M(M00, p_local.M02) + M(M01, p_local.M12) + M(M02, p_local.M22),
            M10 = M(M10, p_local.M00) + M(M11, p_local.M10) + M(M12, p_local.M20),
            M11 = M(M10, p_local.M01) + M(M11, p_local.M11) + M(M12, p_local.M21),
            M12 = M(M10, p_local.M02) + M(M11, p_local.M12) + M(M12, p_local.M22),
            M20 = M(M20, p_local.M00) + M(M21, p_local.M10) + M(M22, p_local.M20),
            M21 = M(M20, p_local.M01) + M(M21, p_local.M11) + M(M22, p_local.M21),
            M22 = M(M20, p_local.M02) + M(M21, p_local.M12) + M(M22, p_local.M22),
            Translation = TransformPoint(p_local.Translation)
        };
    }

    public FixVec TransformPoint(FixVec p_v)
    {
        return TransformVector(p_v) + Translation;
    }

    public FixVec TransformVector(FixVec p_v)
    {
        return new FixVec(M(M00, p_v.X) + M(M01, p_v.Y) + M(M02, p_v.Z),
                          M(M10, p_v.X) + M(M11, p_v.Y) + M(M12, p_v.Z),
                          M(M20, p_v.X) + M(M21, p_v.Y) + M(M22, p_v.Z));
    }

    /// <summary>
    /// Each axis's scale, recovered as the length of its column.
    /// </summary>
    public FixVec ColumnLengths()
    {
        return new FixVec(Fixed.Length16(M00, M10, M20),
                          Fixed.Length16(M01, M11, M21),
                          Fixed.Length16(M02, M12, M22));
    }

    /// <summary>
    /// A vector carried by this pose's rotation alone, its scale divided out
    /// first.
    /// </summary>
    public FixVec Rotate(FixVec p_v)
    {
        FixVec s = ColumnLengths();
        // A zero-length axis gives 0 rather than a division by zero.
        long x = s.X > 0 ? Fixed.Div16L(p_v.X, s.X) : 0;
        long y = s.Y > 0 ? Fixed.Div16L(p_v.Y, s.Y) : 0;
        long z = s.Z > 0 ? Fixed.Div16L(p_v.Z, s.Z) : 0;
        return TransformVector(new FixVec(x, y, z));
    }

    /// <summary>
    /// The rotation part with 30 fractional bits: each column divided by its
    /// length.
    /// </summary>
    public long[] RotationQ30()
    {
        FixVec s = ColumnLengths();
        // Dividing by the length gives 16 fractional bits, and shifting left by 14 gives back 30;
        // the 14 bits lost to the 16.16 rounding stay zero.
        long Column(long m, long length) => length > 0 ? Fixed.Div16L(m, length) << 14 : 0;
        return new[]
        {
            Column(M00, s.X), Column(M01, s.Y), Column(M02, s.Z),
            Column(M10, s.X), Column(M11, s.Y), Column(M12, s.Z),
            Column(M20, s.X), Column(M21, s.Y), Column(M22, s.Z)
        };
    }

    /// <summary>
    /// This pose's heading, in the fixed point engine's own angle unit.
    /// </summary>
    public int Yaw
    {
        get { return Fixed.Atan2(M02, M22); }
    }

    /// <summary>
    /// A point's position in this pose's local frame: the inverse applied to
    /// it.
    /// </summary>
    public FixVec InverseTransformPoint(FixVec p_v)
    {
        FixVec d = p_v - Translation;

        // The inverse matrix as the cofactors over the determinant. A singular
        // matrix leaves the offset as it is.
        long c00 = M(M11, M22) - M(M12, M21), c01 = M(M02, M21) - M(M01, M22), c02 = M(M01, M12) - M(M02, M11);
        long c10 = M(M12, M20) - M(M10, M22), c11 = M(M00, M22) - M(M02, M20), c12 = M(M02, M10) - M(M00, M12);
        long c20 = M(M10, M21) - M(M11, M20), c21 = M(M01, M20) - M(M00, M21), c22 = M(M00, M11) - M(M01, M10);

        long det = M(M00, c00) + M(M01, c10) + M(M02, c20);
        // Singular when an axis has zero scale.
        if (det == 0)
        {
            return d;
        }

        return new FixVec(
            Fixed.Div16L(M(c00, d.X) + M(c01, d.Y) + M(c02, d.Z), det),
            Fixed.Div16L(M(c10, d.X) + M(c11, d.Y) + M(c12, d.Z), det),
            Fixed.Div16L(M(c20, d.X) + M(c21, d.Y) + M(c22, d.Z), det));
    }

    /// <summary>Exact equality of the matrix and the translation.</summary>
    public bool Equals(SimPose p_other)
    {
        return M00 == p_other.M00 && M01 == p_other.M01 && M02 == p_other.M02 &&
               M10 == p_other.M10 && M11 == p_other.M11 && M12 == p_other.M12 &&
               M20 == p_other.M20 && M21 == p_other.M21 && M22 == p_other.M22 &&
               Translation == p_other.Translation;
    }

    /// <summary>The rotation part, for writing a world pose to a transform.</summary>
    public Quaternion ToQuaternion()
    {
        return SimRotation.ToQuaternion(RotationQ30());
    }
}

/// <summary>
/// The node tree: one <see cref="SimNode"/> per transform.
/// </summary>
public static class SimNodes
{
    private static readonly Dictionary<Transform, SimNode> s_nodes = new Dictionary<Transform, SimNode>();
    private static bool s_built;
    private static int s_misses;

    /// <summary>
    /// Bumped whenever any node's pose changes, invalidating every cached
    /// world pose.
    /// </summary>
    public static int Version;

    /// <summary>Forgets the whole tree, between scenes.</summary>
    public static void Reset()
    {
        s_nodes.Clear();
        s_built = false;
        s_misses = 0;
        // Version is raised, not reset to 0, so nodes created after the reset never find a stale
        // cache that matches.
        Version++;
    }

    /// <summary>
    /// Creates a node for every transform under a root, and under each of
    /// p_extra with the extra roots themselves. Transforms added later are
    /// picked up where they are first asked for, by <see cref="Of"/>.
    /// </summary>
    public static void Build(Transform p_root, IEnumerable<Transform> p_extra = null)
    {
        if (p_root != null)
        {
            foreach (Transform transform in p_root.GetComponentsInChildren<Transform>(true))
            {
                // The root itself gets no node; a transform under it whose parent is the root has
                // no parent node.
                if (transform != p_root)
                {
                    Of(transform);
                }
            }
        }

        if (p_extra != null)
        {
            foreach (Transform transform in p_extra)
            {
                if (transform == null)
                {
                    continue;
                }

                foreach (Transform child in transform.GetComponentsInChildren<Transform>(true))
                {
                    Of(child);
                }
            }
        }

        s_built = true;
    }

    /// <summary>How many nodes there are.</summary>
    public static int Count
    {
        get { return s_nodes.Count; }
    }

    /// <summary>All the nodes in the tree.</summary>
    public static IEnumerable<SimNode> All
    {
        get { return s_nodes.Values; }
    }

    /// <summary>Looks up a node without creating one.</summary>
    public static bool TryGet(Transform p_transform, out SimNode p_node)
    {
        return s_nodes.TryGetValue(p_transform, out p_node);
    }

    /// <summary>
    /// The node for a transform, creating one, from the transform's current
    /// pose, if there is none yet.
    /// </summary>
    public static SimNode Of(Transform p_transform)
    {
        if (p_transform == null)
        {
            return null;
        }

        if (s_nodes.TryGetValue(p_transform, out SimNode node))
        {
            return node;
        }

        // Nodes created after Build capture the pose the Transform has at that moment, which may
        // not be the same on every machine.
        if (s_built)
        {
            // A node created after loading; the first ten are reported.
            if (s_misses++ < 10)
            {
                UnityEngine.Debug.LogWarning("[SimNodes] " + p_transform.name + ": no node after loading (read from its Transform)");
            }
        }

        // A transform whose parent is the scene root, or lies at or above it,
        // has no parent node; unless its parent is the root itself, its pose
        // is then held relative to the root.
        Transform root = SimShapeObject.Root;
        Transform parent = p_transform.parent;
        // Of is called on the parent first, so the chain of nodes is created from the top down.
        SimNode above = parent != null && parent != root && !(root != null && root.IsChildOf(parent))
            ? Of(parent)
            : null;

        // Root-framed only when there is no parent node and the parent is not the root.
        bool attached = parent != root && above is null;

        node = new SimNode(p_transform, above, attached);
        node.Capture();
        s_nodes[p_transform] = node;
        return node;
    }

    /// <summary>A transform's position in world space, in hundredths of a metre.</summary>
    public static FixVec Units(Transform p_transform)
    {
        return Of(p_transform).World.Translation;
    }

    /// <summary>A transform's world pose.</summary>
    public static SimPose World(Transform p_transform)
    {
        return Of(p_transform).World;
    }
}
