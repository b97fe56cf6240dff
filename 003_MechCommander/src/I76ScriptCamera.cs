using System;
using UnityEngine;

/// <summary>
/// The mission script's camera: ops 52 to 61 take the view from the cockpit for a scripted
/// shot and give it back. A shot is held by its op being run again every frame; the ops that
/// take time report done when their time is up, the others at once.
/// <code>
/// 52 camAtPath (path, point)           at a path point, facing the next one
/// 53 camLookAt (entity)                keeps facing the entity
/// 54 camChase  (entity, back, up)      behind the entity, metres back and up
/// 55 camPan    (path, seconds)         along the path's points over the time
/// 56 camOrbit  (entity, radius, secs)  once round the entity over the time
/// 57 camFov    (degrees)
/// 58 camHold   (seconds)               waits
/// 59 camMount  (entity, x, y, z)       fixed in the entity's own frame, metres
/// 60 camUnlook                         stops facing an entity
/// 61 camRelease                        back to the cockpit
/// </code>
/// </summary>
public sealed class I76ScriptCamera
{
    private const int AtPath = 52, LookAt = 53, Chase = 54, Pan = 55, Orbit = 56;
    private const int Fov = 57, Hold = 58, Mount = 59, Unlook = 60, Release = 61;

    private readonly Camera view;
    private readonly I76WorldBuilder world;
    private readonly I76AiWorld ai;
    private readonly Action returnToCockpit;
    private readonly Action onTake;

    private float savedFov;
    private int shotOp = -1;
    private int[] shotArgs = new int[0];
    private float shotStart;
    private int lookAt = -1;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;

    /// <summary>The script holds the view.</summary>
    public bool Scripted { get; private set; }

    public I76ScriptCamera(Camera p_view, I76WorldBuilder p_world, I76AiWorld p_ai, Action p_returnToCockpit, Action p_onTake)
    {
        view = p_view;
        world = p_world;
        ai = p_ai;
        returnToCockpit = p_returnToCockpit;
        onTake = p_onTake;
    }

    public void Act(int p_op, Func<int, int> p_arg, ref bool p_done)
    {
        if (view == null)
        {
            p_done = true;
            return;
        }
        if (p_op == Release)
        {
            Give();
            p_done = true;
            return;
        }
        int l_count = p_op == Mount ? 4 : p_op == Chase || p_op == Orbit ? 3 : p_op == AtPath || p_op == Pan ? 2 : p_op == Unlook ? 0 : 1;
        int[] l_args = new int[l_count];
        for (int i = 0; i < l_count; i++)
            l_args[i] = p_arg(i);
        if (!Scripted)
            Take();
        // A different op or different arguments start a new shot and its clock.
        if (p_op != shotOp || !Same(l_args, shotArgs))
        {
            shotOp = p_op;
            shotArgs = l_args;
            shotStart = I76SimClock.MissionClock;
        }
        float l_elapsed = I76SimClock.MissionClock - shotStart;
        p_done = true;
        switch (p_op)
        {
            case AtPath:
                Vector3[] l_path = ai.PathPoints(l_args[0]);
                if (l_path == null || l_path.Length == 0)
                    break;
                int l_point = Mathf.Clamp(l_args[1], 0, l_path.Length - 1);
                position = Ground(l_path[l_point]);
                if (l_point + 1 < l_path.Length)
                    Face(Ground(l_path[l_point + 1]));
                break;
            case LookAt:
                lookAt = l_args[0];
                break;
            case Chase:
                if (At(l_args[0], out Vector3 l_chased, out Quaternion l_facing))
                {
                    position = l_chased + l_facing * new Vector3(0f, l_args[2], -l_args[1]);
                    Face(l_chased);
                }
                break;
            case Pan:
                Vector3[] l_pan = ai.PathPoints(l_args[0]);
                if (l_pan == null || l_pan.Length == 0)
                    break;
                float l_along = l_args[1] > 0 ? Mathf.Clamp01(l_elapsed / l_args[1]) : 1f;
                float l_index = l_along * (l_pan.Length - 1);
                int l_from = Mathf.Min((int)l_index, l_pan.Length - 1);
                int l_to = Mathf.Min(l_from + 1, l_pan.Length - 1);
                position = Vector3.Lerp(Ground(l_pan[l_from]), Ground(l_pan[l_to]), l_index - l_from);
                if (l_to != l_from)
                    Face(Ground(l_pan[l_to]));
                p_done = l_along >= 1f;
                break;
            case Orbit:
                if (At(l_args[0], out Vector3 l_center, out _))
                {
                    float l_turn = l_args[2] > 0 ? l_elapsed / l_args[2] : 1f;
                    float l_angle = Mathf.Clamp01(l_turn) * 2f * Mathf.PI;
                    position = l_center + new Vector3(Mathf.Sin(l_angle), 0.3f, -Mathf.Cos(l_angle)) * l_args[1];
                    Face(l_center);
                    p_done = l_turn >= 1f;
                }
                break;
            case Fov:
                view.fieldOfView = Mathf.Clamp(l_args[0], 1, 179);
                break;
            case Hold:
                p_done = l_elapsed >= l_args[0];
                break;
            case Mount:
                if (At(l_args[0], out Vector3 l_mount, out Quaternion l_frame))
                {
                    position = l_mount + l_frame * new Vector3(l_args[1], l_args[2], l_args[3]);
                    rotation = l_frame;
                }
                break;
            case Unlook:
                lookAt = -1;
                break;
        }
        if (lookAt >= 0 && At(lookAt, out Vector3 l_looked, out _))
            Face(l_looked);
        view.transform.SetPositionAndRotation(I76Origin.ToScene(position), rotation);
    }

    private static bool Same(int[] p_a, int[] p_b)
    {
        if (p_a.Length != p_b.Length)
            return false;
        for (int i = 0; i < p_a.Length; i++)
            if (p_a[i] != p_b[i])
                return false;
        return true;
    }

    /// <summary>A path point a little above the ground under it.</summary>
    private Vector3 Ground(Vector3 p_point)
    {
        return new Vector3(p_point.x, Mathf.Max(p_point.y, world.HeightAt(p_point.x, p_point.z) + 2f), p_point.z);
    }

    private void Face(Vector3 p_point)
    {
        Vector3 l_toward = p_point - position;
        if (l_toward.sqrMagnitude > 1e-6f)
            rotation = Quaternion.LookRotation(l_toward);
    }

    /// <summary>An entity's place and facing in sim space: a car's sim, or a placed object.</summary>
    private bool At(int p_entity, out Vector3 p_position, out Quaternion p_rotation)
    {
        I76Combat l_car = ai.EntityCar(p_entity);
        if (l_car != null && l_car.Body != null)
        {
            p_position = l_car.Body.Sim.Position;
            p_rotation = l_car.Body.Sim.Rotation;
            return true;
        }
        I76WorldBuilder.Placed l_placed = ai.EntityPlaced(p_entity);
        if (l_placed != null && l_placed.Object != null)
        {
            p_position = I76Origin.ToSim(l_placed.Object.transform.position);
            p_rotation = l_placed.Object.transform.rotation;
            return true;
        }
        p_position = Vector3.zero;
        p_rotation = Quaternion.identity;
        return false;
    }

    /// <summary>The view leaves the cockpit for the script, from where it is now.</summary>
    private void Take()
    {
        Scripted = true;
        savedFov = view.fieldOfView;
        position = I76Origin.ToSim(view.transform.position);
        rotation = view.transform.rotation;
        lookAt = -1;
        view.transform.SetParent(null, true);
        onTake?.Invoke();
    }

    /// <summary>The view goes back to the cockpit with the projection it had.</summary>
    private void Give()
    {
        if (!Scripted)
            return;
        Scripted = false;
        shotOp = -1;
        view.fieldOfView = savedFov;
        returnToCockpit?.Invoke();
    }

    /// <summary>At the level's end: the view keeps the projection it had before the script.</summary>
    public void Destroy()
    {
        if (Scripted && view != null)
            view.fieldOfView = savedFov;
        Scripted = false;
    }
}
