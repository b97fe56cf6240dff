using System.Collections.Generic;

using Unity.Entities;
using Unity.Transforms;
using Unity.Mathematics;

using UnityEngine;

/// <summary>
/// Smooths rendered poses between fixed simulation steps.
///
/// Each tracked Transform or entity keeps the pose it had at the start and at
/// the end of the last step. <see cref="Apply"/> draws between the two, and
/// <see cref="Restore"/> puts the end pose back before the next step runs.
/// </summary>
public static class SimInterpolation
{
    /// <summary>
    /// Movement within one step beyond which an object is not drawn in
    /// between, but jumps to its new pose.
    /// </summary>
    private const float SnapMetres = 50.0f;

    /// <summary>
    /// True between <see cref="BeginStep"/> and <see cref="EndStep"/>, while
    /// <see cref="Touch(Transform,bool,bool,bool)"/> records new objects.
    /// </summary>
    public static bool Stepping { get; private set; }

    private static readonly Dictionary<Transform, Record> s_transforms =
        new Dictionary<Transform, Record>();

    private static readonly Dictionary<Entity, Record> s_entities =
        new Dictionary<Entity, Record>();

    /// <summary>Everything, so the loop need not learn whether it holds a Transform.</summary>
    private static readonly List<Record> s_records = new List<Record>();

    /// <summary>
    /// True if this object already has a record.
    /// </summary>
    public static bool IsTracked(Transform p_transform)
    {
        return p_transform != null && s_transforms.ContainsKey(p_transform);
    }

    /// <summary>
    /// Records an object moved during a step, from its pose at that moment.
    /// Nothing happens outside a step; an object already recorded only takes
    /// on the snap flag.
    /// </summary>
    public static void Touch(Transform p_transform, bool p_snap = false,
        bool p_snapIfNew = false, bool p_fast = false)
    {
        if (!Stepping || p_transform == null)
        {
            return;
        }

        if (s_transforms.TryGetValue(p_transform, out Record record))
        {
            // Already recorded this step: its start pose was taken when first touched, so later
            // touches only raise the snap flag and never overwrite it.
            record.Snap |= p_snap;
            return;
        }

        // A new object has no earlier pose to draw from, so p_snapIfNew makes it appear at its end
        // pose rather than slide in from where it was first touched.
        p_snap |= p_snapIfNew;

        // Both ends start at the pose read now, before the step moves the object, so EndStep sees
        // the whole of this step's motion.
        Vector3 position;
        Quaternion rotation;
        p_transform.GetLocalPositionAndRotation(out position, out rotation);

        record = new Record
        {
            Transform = p_transform,
            Parent = p_transform.parent,
            PrevPosition = position,
            CurPosition = position,
            PrevRotation = rotation,
            CurRotation = rotation,
            Snap = p_snap,
            Fast = p_fast
        };

        s_transforms.Add(p_transform, record);
        s_records.Add(record);
    }

    /// <summary>
    /// The same, for an entity that has a <see cref="LocalTransform"/>.
    /// </summary>
    public static void Touch(Entity p_entity, bool p_snap = false,
        bool p_snapIfNew = false)
    {
        if (!Stepping)
        {
            return;
        }

        if (s_entities.TryGetValue(p_entity, out Record record))
        {
            record.Snap |= p_snap;
            return;
        }

        p_snap |= p_snapIfNew;

        EntityManager manager = ShapeEntities.Manager;
        // An entity that is gone or has no LocalTransform is not recorded at all; nothing is added
        // to either collection.
        if (!manager.Exists(p_entity) || !manager.HasComponent<LocalTransform>(p_entity))
        {
            return;
        }

        LocalTransform local = manager.GetComponentData<LocalTransform>(p_entity);

        record = new Record
        {
            Entity = p_entity,
            PrevLocal = local,
            CurLocal = local,
            Snap = p_snap
        };

        s_entities.Add(p_entity, record);
        s_records.Add(record);
    }

    /// <summary>
    /// Stops following a Transform. Its record is marked dead and leaves the
    /// list on the next pass over it.
    /// </summary>
    public static void Untrack(Transform p_transform)
    {
        if (p_transform != null && s_transforms.Remove(p_transform, out Record record))
        {
            // The record stays in s_records until the next Restore, EndStep or Apply, which
            // removes it; marking it keeps those loops from writing to it in the meantime.
            record.Dead = true;
        }
    }

    /// <summary>
    /// The same, for an entity.
    /// </summary>
    public static void Untrack(Entity p_entity)
    {
        if (s_entities.Remove(p_entity, out Record record))
        {
            record.Dead = true;
        }
    }

    /// <summary>
    /// Puts each record's end-of-step pose back on its object, dropping
    /// records that are dead or whose object is gone.
    /// </summary>
    public static void Restore()
    {
        EntityManager manager = default;
        bool haveManager = false;

        // Walks backwards because Remove swaps the last record into slot i; the swapped-in record
        // has already been visited.
        for (int i = s_records.Count - 1; i >= 0; i--)
        {
            Record record = s_records[i];
            // Valid fetches the entity manager on the first entity record only, so a list of
            // Transforms alone never asks for it.
            if (record.Dead || !Valid(record, ref manager, ref haveManager))
            {
                Remove(i);
                continue;
            }

            // Restore must run before a step reads poses, or the step would start from the drawn,
            // in-between pose and the simulation would drift from machine to machine.
            if (record.Transform != null)
            {
                record.Transform.SetLocalPositionAndRotation(
                    record.CurPosition, record.CurRotation);
            }
            else
            {
                manager.SetComponentData(record.Entity, record.CurLocal);
            }
        }
    }

    /// <summary>
    /// Takes a tracked Transform's current pose as both ends of its record,
    /// so it is not drawn moving.
    /// </summary>
    public static void Resync(Transform p_transform)
    {
        if (p_transform == null || !s_transforms.TryGetValue(p_transform, out Record record))
        {
            return;
        }

        // Reads straight into the record's Cur fields, then copies them to Prev, so Apply draws
        // both ends at the same pose.
        p_transform.GetLocalPositionAndRotation(out record.CurPosition, out record.CurRotation);
        record.PrevPosition = record.CurPosition;
        record.PrevRotation = record.CurRotation;
        // Storing the present parent keeps the next EndStep from seeing a parent change and
        // snapping.
        record.Parent = p_transform.parent;
    }

    /// <summary>
    /// Empties the records, leaving every object where it is.
    /// </summary>
    public static void Clear()
    {
        s_transforms.Clear();
        s_entities.Clear();
        s_records.Clear();
        // Leaves Stepping false so that a Touch after Clear does nothing until the next BeginStep.
        Stepping = false;
    }

    /// <summary>
    /// Makes each record's end pose its start pose, and opens a step.
    /// </summary>
    public static void BeginStep()
    {
        // Records added during the coming step set both ends themselves; only records from earlier
        // steps need their end pose moved to the start.
        foreach (Record record in s_records)
        {
            record.PrevPosition = record.CurPosition;
            record.PrevRotation = record.CurRotation;
            record.PrevLocal = record.CurLocal;
        }

        Stepping = true;
    }

    /// <summary>
    /// Closes the step and reads where each object ended.
    ///
    /// A snap moves both ends together, so the render has nothing to lean
    /// and jumps whole: when the record was flagged, when a Transform's parent
    /// changed, or, unless it is fast, when it moved farther than
    /// <see cref="SnapMetres"/>.
    /// </summary>
    public static void EndStep()
    {
        // Cleared first so that a Touch made while reading the poses below adds no record.
        Stepping = false;

        EntityManager manager = default;
        bool haveManager = false;

        for (int i = s_records.Count - 1; i >= 0; i--)
        {
            Record record = s_records[i];
            if (record.Dead || !Valid(record, ref manager, ref haveManager))
            {
                Remove(i);
                continue;
            }

            if (record.Transform != null)
            {
                Transform transform = record.Transform;
                transform.GetLocalPositionAndRotation(out record.CurPosition, out record.CurRotation);

                // Compares squared lengths to avoid a square root: 50 m gives 2500, so a move of
                // 51 m (2601) snaps and 49 m (2401) is drawn in between.
                if (record.Snap ||
                    transform.parent != record.Parent ||
                    !record.Fast && (record.CurPosition - record.PrevPosition).sqrMagnitude > (SnapMetres * SnapMetres))
                {
                    record.PrevPosition = record.CurPosition;
                    record.PrevRotation = record.CurRotation;
                }

                // Taken after the test so that the next step compares against where it ended now.
                record.Parent = transform.parent;
            }
            else
            {
                record.CurLocal = manager.GetComponentData<LocalTransform>(record.Entity);

                // Entity records snap only on the flag; they have no parent or distance test.
                if (record.Snap)
                {
                    record.PrevLocal = record.CurLocal;
                }
            }

            // The flag holds for one step only.
            record.Snap = false;
        }
    }

    /// <summary>
    /// Poses every record between its start and end pose, by p_alpha.
    /// </summary>
    public static void Apply(float p_alpha)
    {
        EntityManager manager = default;
        bool haveManager = false;

        for (int i = s_records.Count - 1; i >= 0; i--)
        {
            Record record = s_records[i];
            if (record.Dead || !Valid(record, ref manager, ref haveManager))
            {
                Remove(i);
                continue;
            }

            if (record.Transform != null)
            {
                // LerpUnclamped does not clamp p_alpha, so a value outside 0..1 draws beyond
                // either end pose; Slerp clamps.
                record.Transform.SetLocalPositionAndRotation(
                    Vector3.LerpUnclamped(record.PrevPosition, record.CurPosition, p_alpha),
                    Quaternion.Slerp(record.PrevRotation, record.CurRotation, p_alpha));
            }
            else
            {
                // Starts from the end pose so that scale, which is not blended, stays at its end
                // value.
                LocalTransform pose = record.CurLocal;
                pose.Position = Vector3.LerpUnclamped(record.PrevLocal.Position, record.CurLocal.Position, p_alpha);
                pose.Rotation = Quaternion.Slerp(record.PrevLocal.Rotation, record.CurLocal.Rotation, p_alpha);
                manager.SetComponentData(record.Entity, pose);
            }
        }
    }

    /// <summary>
    /// Whether a record should still be followed: its Transform still exists,
    /// or its entity still exists with a <see cref="LocalTransform"/>.
    /// The entity manager is looked up once, on the first record that needs it,
    /// and passed along rather than found afresh each time.
    /// </summary>
    private static bool Valid(Record p_record, ref EntityManager p_manager, ref bool p_haveManager)
    {
        // A record with no entity is a Transform record; Unity's overloaded != treats a destroyed
        // Transform as null.
        if (p_record.Entity == Entity.Null)
        {
            return p_record.Transform != null;
        }

        if (!p_haveManager)
        {
            p_manager = ShapeEntities.Manager;
            p_haveManager = true;
        }

        return p_manager.Exists(p_record.Entity) && p_manager.HasComponent<LocalTransform>(p_record.Entity);
    }

    /// <summary>
    /// Takes a record out of the lists with no allocation, swapping the last
    /// into its place.
    /// </summary>
    private static void Remove(int p_index)
    {
        Record record = s_records[p_index];

        // Remove does the same dictionary check for both kinds of record.
        if (record.Entity == Entity.Null)
        {
            // Only its own entry, and only if it is still this record, which
            // it is not once the object has been tracked again since. A record
            // arrives here dead having already been taken out of its
            // dictionary, so that is never the case with one of those.
            if (s_transforms.TryGetValue(record.Transform, out Record current) &&
                ReferenceEquals(current, record))
            {
                s_transforms.Remove(record.Transform);
            }
        }
        else if (s_entities.TryGetValue(record.Entity, out Record currentEntity) &&
            ReferenceEquals(currentEntity, record))
        {
            s_entities.Remove(record.Entity);
        }

        // Order in s_records is not kept; the callers walk backwards, so this is harmless for
        // them.
        s_records[p_index] = s_records[s_records.Count - 1];
        s_records.RemoveAt(s_records.Count - 1);
    }

    /// <summary>
    /// A class rather than a struct so that the dictionary entry and the list entry are the same
    /// object, and a change made through one is seen through the other.
    /// </summary>
    private sealed class Record
    {
        public Transform Transform;
        public Entity Entity;

        /// <summary>
        /// The Transform's parent at the end of the last step, so a change of
        /// parent can be noticed.
        /// </summary>
        public Transform Parent;
        public Vector3 PrevPosition;
        public Vector3 CurPosition;
        public Quaternion PrevRotation;
        public Quaternion CurRotation;
        public LocalTransform PrevLocal;
        public LocalTransform CurLocal;
        public bool Snap;
        public bool Dead;

        /// <summary>
        /// Never snapped for the distance moved within a step.
        /// </summary>
        public bool Fast;
    }
}
