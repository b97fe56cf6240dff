using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The level's collisions between cars, and between cars and the placed objects. Every car is a
/// sphere; every placed object a box over its meshes in its own frame. A contact found is handed
/// to the car's sim, which answers it in its next step. Sim positions are in sim space and the
/// objects in scene space, so points cross over through <see cref="I76Origin"/>.
/// </summary>
public sealed class I76CollisionWorld
{
    /// <summary>A normal this steep means the car rests on top of the object: that is ground.</summary>
    private const float TopNormal = 0.7f;

    /// <summary>The bridges' object class: driven over, not run into.</summary>
    private const int BridgeKind = 12;

    private sealed class Box
    {
        public Transform Node;
        public int Kind;
        public Bounds Local;
    }

    private readonly I76WorldBuilder world;
    private readonly List<Box> boxes = new List<Box>();
    private readonly HashSet<Transform> bridges = new HashSet<Transform>();

    public I76CollisionWorld(I76WorldBuilder p_world)
    {
        world = p_world;
    }

    /// <summary>A placed object as a collider; one without meshes has none. A bridge instead
    /// becomes a surface the cars drive on.</summary>
    public void AddObject(Transform p_object, int p_kind)
    {
        if (p_object == null)
            return;
        if (p_kind == BridgeKind)
        {
            bridges.Add(p_object);
            AddDriveSurface(p_object);
            return;
        }
        Bounds? l_local = LocalBounds(p_object);
        if (l_local.HasValue)
            boxes.Add(new Box { Node = p_object, Kind = p_kind, Local = l_local.Value });
    }

    /// <summary>The box over every mesh under the node, in the node's own frame.</summary>
    private static Bounds? LocalBounds(Transform p_node)
    {
        Bounds l_bounds = default;
        bool l_any = false;
        Matrix4x4 l_toNode = p_node.worldToLocalMatrix;
        foreach (MeshFilter l_filter in p_node.GetComponentsInChildren<MeshFilter>())
        {
            if (l_filter.sharedMesh == null || !l_filter.gameObject.activeInHierarchy)
                continue;
            Matrix4x4 l_to = l_toNode * l_filter.transform.localToWorldMatrix;
            foreach (Vector3 l_vertex in l_filter.sharedMesh.vertices)
            {
                Vector3 l_point = l_to.MultiplyPoint3x4(l_vertex);
                if (!l_any)
                    l_bounds = new Bounds(l_point, Vector3.zero);
                else
                    l_bounds.Encapsulate(l_point);
                l_any = true;
            }
        }
        return l_any ? l_bounds : (Bounds?)null;
    }

    /// <summary>The object's upward faces, in sim space, as the builder's drive surface.</summary>
    private void AddDriveSurface(Transform p_node)
    {
        var l_polys = new List<I76WorldBuilder.DrivePoly>();
        Vector3 l_min = Vector3.one * float.MaxValue, l_max = Vector3.one * float.MinValue;
        foreach (MeshFilter l_filter in p_node.GetComponentsInChildren<MeshFilter>())
        {
            Mesh l_mesh = l_filter.sharedMesh;
            if (l_mesh == null)
                continue;
            Matrix4x4 l_to = l_filter.transform.localToWorldMatrix;
            Vector3[] l_vertices = l_mesh.vertices;
            int[] l_triangles = l_mesh.triangles;
            for (int i = 0; i + 2 < l_triangles.Length; i += 3)
            {
                Vector3 l_a = I76Origin.ToSim(l_to.MultiplyPoint3x4(l_vertices[l_triangles[i]]));
                Vector3 l_b = I76Origin.ToSim(l_to.MultiplyPoint3x4(l_vertices[l_triangles[i + 1]]));
                Vector3 l_c = I76Origin.ToSim(l_to.MultiplyPoint3x4(l_vertices[l_triangles[i + 2]]));
                Vector3 l_normal = Vector3.Cross(l_b - l_a, l_c - l_a);
                if (l_normal.sqrMagnitude < 1e-10f)
                    continue;
                l_normal.Normalize();
                // Either winding: a face is driven on when it faces up or down steeply enough.
                if (l_normal.y < 0f)
                    l_normal = -l_normal;
                if (l_normal.y <= TopNormal)
                    continue;
                l_polys.Add(new I76WorldBuilder.DrivePoly { Normal = l_normal, D = -Vector3.Dot(l_normal, l_a), Corners = new[] { l_a, l_b, l_c } });
                l_min = Vector3.Min(l_min, Vector3.Min(l_a, Vector3.Min(l_b, l_c)));
                l_max = Vector3.Max(l_max, Vector3.Max(l_a, Vector3.Max(l_b, l_c)));
            }
        }
        if (l_polys.Count == 0)
            return;
        Vector3 l_center = (l_min + l_max) * 0.5f;
        world.SetDriveSurface(p_node, l_center, new Vector2(l_max.x - l_center.x, l_max.z - l_center.z).magnitude, l_polys);
    }

    /// <summary>The car's sphere in its own frame: the collision box's centre, reaching its corners.</summary>
    public static void CarSphere(Transform p_car, Bounds p_box, out Vector3 p_center, out float p_radius)
    {
        Vector3 l_scale = p_car != null ? p_car.lossyScale : Vector3.one;
        p_center = p_box.center;
        p_radius = p_box.extents.magnitude * Mathf.Max(Mathf.Abs(l_scale.x), Mathf.Max(Mathf.Abs(l_scale.y), Mathf.Abs(l_scale.z)));
    }

    /// <summary>An object's collider is taken again: a moved gate from its own meshes, a destroyed
    /// object from its wreck, or dropped when there is no wreck.</summary>
    public void Rebuild(Transform p_root, Transform p_wreck)
    {
        int l_kind = 0;
        if (bridges.Remove(p_root))
        {
            l_kind = BridgeKind;
            world.RemoveDriveSurface(p_root);
        }
        for (int i = boxes.Count - 1; i >= 0; i--)
        {
            if (boxes[i].Node == null || boxes[i].Node == p_root || boxes[i].Node.IsChildOf(p_root))
            {
                l_kind = boxes[i].Kind;
                boxes.RemoveAt(i);
            }
        }
        if (p_wreck != null)
            AddObject(p_wreck, l_kind);
    }

    private static Vector3 Center(I76VehicleSim p_sim) => p_sim.Position + p_sim.Rotation * p_sim.ColliderCenter;

    /// <summary>Every pair of cars, then every car against the objects, where they will overlap at
    /// the end of the step and are closing.</summary>
    public void Detect(List<I76VehicleSim> p_sims, float p_dt)
    {
        for (int i = 0; i < p_sims.Count; i++)
        {
            I76VehicleSim l_a = p_sims[i];
            if (l_a.Unregistered)
                continue;
            for (int j = i + 1; j < p_sims.Count; j++)
            {
                I76VehicleSim l_b = p_sims[j];
                if (!l_b.Unregistered)
                    CarVsCar(l_a, l_b, p_dt);
            }
            CarVsObjects(l_a, p_dt);
        }
    }

    private static void CarVsCar(I76VehicleSim p_a, I76VehicleSim p_b, float p_dt)
    {
        Vector3 l_a = Center(p_a) + p_a.Velocity * p_dt;
        Vector3 l_b = Center(p_b) + p_b.Velocity * p_dt;
        Vector3 l_apart = l_a - l_b;
        float l_reach = p_a.ColliderRadius + p_b.ColliderRadius;
        if (l_apart.sqrMagnitude >= l_reach * l_reach)
            return;
        // Where the two centres sit on one spot the cars part along a's own right.
        Vector3 l_normal = l_apart.sqrMagnitude > 1e-8f ? l_apart.normalized : p_a.Right;
        if (Vector3.Dot(p_a.Velocity - p_b.Velocity, l_normal) >= 0f)
            return;
        I76Contact l_onA = CarContact(p_a, p_b, l_normal, l_a - l_normal * p_a.ColliderRadius);
        I76Contact l_onB = CarContact(p_b, p_a, -l_normal, l_b + l_normal * p_b.ColliderRadius);
        p_a.OnCollide(in l_onA);
        p_b.OnCollide(in l_onB);
    }

    private static I76Contact CarContact(I76VehicleSim p_car, I76VehicleSim p_other, Vector3 p_normal, Vector3 p_at)
    {
        return new I76Contact
        {
            Active = true,
            Point = Quaternion.Inverse(p_car.Rotation) * (p_at - p_car.Position),
            Against = -p_car.Velocity,
            Normal = p_normal,
            Velocity = p_other.Velocity,
            Car = p_other,
            Class = p_other.Heli ? 9 : 1,
            Mass = p_other.Setup.Mass,
        };
    }

    private void CarVsObjects(I76VehicleSim p_car, float p_dt)
    {
        Vector3 l_center = Center(p_car) + p_car.Velocity * p_dt;
        float l_radius = p_car.ColliderRadius;
        foreach (Box l_box in boxes)
        {
            if (l_box.Node == null || !l_box.Node.gameObject.activeInHierarchy)
                continue;
            if (!Touch(l_box, l_center, l_radius, out Vector3 l_normal, out Vector3 l_at))
                continue;
            // Standing on top of an object is the ground's business, as is moving away from it.
            if (l_normal.y > TopNormal || Vector3.Dot(p_car.Velocity, l_normal) >= 0f)
                continue;
            I76Contact l_contact = new I76Contact
            {
                Active = true,
                Point = Quaternion.Inverse(p_car.Rotation) * (l_at - p_car.Position),
                Against = -p_car.Velocity,
                Normal = l_normal,
                Object = l_box.Node,
                Class = l_box.Kind,
            };
            p_car.OnCollide(in l_contact);
            return;
        }
    }

    /// <summary>A sphere (sim space) against a box: the box's nearest point, and the normal out of
    /// the box toward the sphere.</summary>
    private static bool Touch(Box p_box, Vector3 p_center, float p_radius, out Vector3 p_normal, out Vector3 p_at)
    {
        p_normal = Vector3.zero;
        p_at = Vector3.zero;
        Matrix4x4 l_toWorld = p_box.Node.localToWorldMatrix;
        Matrix4x4 l_toLocal = l_toWorld.inverse;
        Vector3 l_local = l_toLocal.MultiplyPoint3x4(I76Origin.ToScene(p_center));
        Bounds l_bounds = p_box.Local;
        Vector3 l_near = Vector3.Max(l_bounds.min, Vector3.Min(l_bounds.max, l_local));
        Vector3 l_nearSim = I76Origin.ToSim(l_toWorld.MultiplyPoint3x4(l_near));
        Vector3 l_out = p_center - l_nearSim;
        if (l_near != l_local)
        {
            if (l_out.sqrMagnitude >= p_radius * p_radius)
                return false;
            p_normal = l_out.normalized;
            p_at = l_nearSim;
            return true;
        }
        // The centre is inside the box: out through the nearest face.
        Vector3 l_low = l_local - l_bounds.min, l_high = l_bounds.max - l_local;
        Vector3 l_face = Vector3.zero;
        float l_least = float.MaxValue;
        for (int l_axis = 0; l_axis < 3; l_axis++)
        {
            if (l_low[l_axis] < l_least) { l_least = l_low[l_axis]; l_face = Vector3.zero; l_face[l_axis] = -1f; }
            if (l_high[l_axis] < l_least) { l_least = l_high[l_axis]; l_face = Vector3.zero; l_face[l_axis] = 1f; }
        }
        p_normal = l_toWorld.MultiplyVector(l_face).normalized;
        p_at = p_center;
        return true;
    }

    /// <summary>A round of the given radius moving from one point to another (sim space): the first
    /// object in its way, and how far it gets clear of everything.</summary>
    public Transform RoundVsObjects(Vector3 p_from, Vector3 p_to, float p_dt, float p_radius, out float p_clear)
    {
        float l_length = Vector3.Distance(p_from, p_to);
        p_clear = l_length;
        Transform l_hit = null;
        foreach (Box l_box in boxes)
        {
            if (l_box.Node == null || !l_box.Node.gameObject.activeInHierarchy)
                continue;
            Matrix4x4 l_toLocal = l_box.Node.worldToLocalMatrix;
            Vector3 l_a = l_toLocal.MultiplyPoint3x4(I76Origin.ToScene(p_from));
            Vector3 l_b = l_toLocal.MultiplyPoint3x4(I76Origin.ToScene(p_to));
            Vector3 l_scale = l_box.Node.lossyScale;
            float l_grow = p_radius / Mathf.Max(1e-4f, Mathf.Min(Mathf.Abs(l_scale.x), Mathf.Min(Mathf.Abs(l_scale.y), Mathf.Abs(l_scale.z))));
            Bounds l_bounds = new Bounds(l_box.Local.center, l_box.Local.size + Vector3.one * (l_grow * 2f));
            if (!Enter(l_bounds, l_a, l_b, out float l_t))
                continue;
            if (l_t * l_length < p_clear)
            {
                p_clear = l_t * l_length;
                l_hit = l_box.Node;
            }
        }
        return l_hit;
    }

    /// <summary>Where the segment first enters the box, as a fraction of its length (slab test).</summary>
    private static bool Enter(Bounds p_box, Vector3 p_a, Vector3 p_b, out float p_t)
    {
        float l_in = 0f, l_out = 1f;
        Vector3 l_d = p_b - p_a;
        for (int l_axis = 0; l_axis < 3; l_axis++)
        {
            float l_min = p_box.min[l_axis], l_max = p_box.max[l_axis];
            if (Mathf.Abs(l_d[l_axis]) < 1e-8f)
            {
                if (p_a[l_axis] < l_min || p_a[l_axis] > l_max)
                {
                    p_t = 0f;
                    return false;
                }
                continue;
            }
            float l_t0 = (l_min - p_a[l_axis]) / l_d[l_axis], l_t1 = (l_max - p_a[l_axis]) / l_d[l_axis];
            if (l_t0 > l_t1) (l_t0, l_t1) = (l_t1, l_t0);
            l_in = Mathf.Max(l_in, l_t0);
            l_out = Mathf.Min(l_out, l_t1);
        }
        p_t = l_in;
        return l_in <= l_out;
    }
}
