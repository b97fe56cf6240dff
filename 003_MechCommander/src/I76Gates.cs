/*
 * Moves gate sub-objects of placed world objects back and forth. Trigger finds the first
 * gate-class node under a placed object, builds its Gate state from the part's .sdf data on first
 * use, caches it by node and flags it moving. Step, called per frame, eases each moving node
 * toward its end point, swaps the ends on arrival and rebuilds the root's collisions. Build must
 * run before Trigger, which reads the world and the resources.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// Animated gates (SGEO class 7).
//
// Each SGEO record holds an offset (at 104) and a time (at 116). A trigger moves
// the gate's node toward its start plus the rotated offset; on arrival the end
// points swap, so the next trigger walks it back.
public sealed class I76Gates
{
    public const int GateClass = 7;
    private const int SgeoPart = 120, OffsetAt = 104, TimeAt = 116, TypeAt = 92;

    // Each step moves a fraction of what is left, per axis.
    private const float MaxStep = 0.95f, MinGap = 0.005f;
    private const float Arrived = 0.2f;

    private I76WorldBuilder world;
    private I76Resources resources;
    private I76VehicleWorld vehicles;
    /// <summary>
    /// Entries are never removed, so a gate keeps its swapped ends for its next trigger.
    /// </summary>
    private readonly Dictionary<Transform, Gate> gates = new Dictionary<Transform, Gate>();

    public void Build(I76WorldBuilder p_world, I76Resources p_resources, I76VehicleWorld p_vehicles)
    {
        world = p_world;
        resources = p_resources;
        vehicles = p_vehicles;
    }

    // Sets the gate under a placed object moving; false when it has none.
    public bool Trigger(I76WorldBuilder.Placed p_placed)
    {
        if (p_placed == null || p_placed.Object == null)
        {
            return false;
        }
        Transform node = Find(p_placed.Object.transform);
        if (node == null)
        {
            return false;
        }
        Gate gate;
        if (!gates.TryGetValue(node, out gate))
        {
            // When no matching record exists nothing is cached, so each later trigger of that
            // object reads the file again.
            gate = Make(p_placed, node);
            if (gate == null)
            {
                return false;
            }
            gates[node] = gate;
        }
        // Triggering a gate that is already on its way only keeps it moving; it does not reverse
        // it.
        gate.Moving = true;
        return true;
    }

    /// <summary>
    /// Depth-first, parent before children; the first gate-class node found wins, so a second gate
    /// under the same object is never reached.
    /// </summary>
    private Transform Find(Transform p_node)
    {
        I76Part part;
        if (world.NodeParts.TryGetValue(p_node, out part) && part.Type == GateClass)
        {
            return p_node;
        }
        for (int i = 0; i < p_node.childCount; i++)
        {
            Transform found = Find(p_node.GetChild(i));
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private Gate Make(I76WorldBuilder.Placed p_placed, Transform p_node)
    {
        byte[] data = resources.Read(p_placed.Part.Name + ".sdf");
        if (data == null)
        {
            return null;
        }
        foreach (var chunk in I76Catalog.Chunks(data))
        {
            string kind = chunk.Item1;
            int offset = chunk.Item2;
            if (kind != "SGEO")
            {
                continue;
            }

            // Only the first SGEO chunk is searched, since the loop breaks after it. The chunk
            // starts with a record count followed by 120-byte records, and the bound stops at the
            // last record that fits in the data even when the count says more.
            int count = BitConverter.ToInt32(data, offset);
            for (int point = 0; point < count && offset + 4 + (point + 1) * SgeoPart <= data.Length; point++)
            {
                int at = offset + 4 + point * SgeoPart;
                if (BitConverter.ToInt32(data, at + TypeAt) != GateClass)
                {
                    continue;
                }
                // The record's asset name ties it to the node of the same name, compared
                // case-insensitively.
                string asset = I76Resources.AssetName(data, at, 8, "");
                if (!string.Equals(asset, p_node.name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                Vector3 offset3 = I76Geo.Vec(data, at + OffsetAt);
                float time = BitConverter.ToSingle(data, at + TimeAt);
                return new Gate
                {
                    Node = p_node, Root = p_placed.Object.transform,
                    Start = p_node.localPosition,
                    Current = p_node.localPosition,
                    End = p_node.localPosition + p_node.localRotation * offset3,
                    // A zero time leaves the gate still.
                    Rate = time != 0f ? 1f / time : 0f,
                };
            }
            break;
        }
        return null;
    }

    // A step of MaxStep or more is skipped, so a large dt cannot overshoot.
    public void Step(float p_dt)
    {
        foreach (Gate gate in gates.Values)
        {
            if (!gate.Moving || gate.Node == null)
            {
                continue;
            }
            // Each axis moves step times its remaining gap, so the approach slows as it nears the
            // end: with time 2 and dt 0.02, step is 0.01 and each frame covers 1% of what is left.
            // Axes already within MinGap hold still.
            float step = p_dt * gate.Rate;
            Vector3 reached = gate.Current;
            for (int axis = 0; axis < 3; axis++)
            {
                float gap = gate.End[axis] - reached[axis];
                if (step >= 0f && step < MaxStep && Mathf.Abs(gap) >= MinGap)
                {
                    reached[axis] = gap * step + reached[axis];
                }
            }
            gate.Current = reached;

            Vector3 left = gate.End - reached;
            if (Mathf.Abs(left.x) < Arrived && Mathf.Abs(left.y) < Arrived && Mathf.Abs(left.z) < Arrived)
            {
                // Current must take End before Start is overwritten from it; together the three
                // assignments swap Start and End, so the next trigger heads back.
                gate.Current = gate.End;
                gate.End = gate.Start;
                gate.Start = gate.Current;
                gate.Moving = false;
            }
            gate.Node.localPosition = gate.Current;
            if (vehicles != null && vehicles.Collisions != null)
            {
                // Runs after the node is moved so the rebuild sees the new position, once for
                // every moving gate on every step.
                vehicles.Collisions.Rebuild(gate.Root, gate.Root);
            }
        }
    }

    private sealed class Gate
    {
        public Transform Node, Root;
        public Vector3 Start, End, Current;
        public float Rate;
        public bool Moving;
    }
}
