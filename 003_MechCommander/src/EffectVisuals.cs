/*
 * Gives the effect slots in g_effects their visuals and keeps them drawn. AddXplode claims the
 * next slot for a scene node and gathers slots per node. BuildPendingShapes then bakes each node
 * into an entity prefab, attaches an instance and band renderers to each gathered slot, and
 * records the first shape per effect type as a template that Claim reuses for slots filled later.
 * Each frame, TurnBillboards faces billboarded effects toward Eyepoint and ShowAnimatedFaces shows
 * or hides animated faces. TakeCamera and ReleaseCamera decide which single slot holds the camera
 * light, and Reset clears templates, pending nodes and camera state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Unity.Entities;
using Unity.Rendering;
using UnityEngine;
using Demech2;
using static Demech2.Effects;

public static class EffectVisuals
{
    public static bool CameraEnabled = true;

    /// <summary>
    /// Shows or hides each effect's shape. Shapes still backed by a scene transform get
    /// forceRenderingOff set on their renderers; the others are switched through ShapeEntities by
    /// entity.
    /// </summary>
    public static void SetRendered(bool p_rendered)
    {
        foreach (Effect l_effect in g_effects)
        {
            // Empty slots and slots without an object are skipped, and the cast treats each effect
            // object as a SimShapeObject.
            SimShapeObject l_shape = (SimShapeObject)l_effect?.m_object;
            if (l_shape == null)
                continue;
            if (l_shape.Transform != null)
            {
                // Passing true includes inactive children, so renderers under disabled objects
                // also get the flag.
                foreach (Renderer r in l_shape.Transform.GetComponentsInChildren<Renderer>(true))
                    r.forceRenderingOff = !p_rendered;
            }
            else
            {
                ShapeEntities.SetRendered(l_shape.Entity, p_rendered);
            }
        }
    }

    /// <summary>
    /// Maps an effect type to the node baked for it. The TryAdd in BuildPendingShapes keeps the
    /// first shape seen for a type, and Claim and VisualType look types up here.
    /// </summary>
    private static readonly Dictionary<int, PendingShape> s_templates = new Dictionary<int, PendingShape>();

    /// <summary>
    /// Whether some slot holds the camera light, and where that light was placed, in float
    /// coordinates.
    /// </summary>
    private static bool s_cameraActive;
    private static Vector3 s_cameraLight;

    /// <returns>True if the slot takes the camera; false leaves the current holder alone.</returns>
    public static bool TakeCamera(int p_slot, FixVec p_camera, Vector3 p_d)
    {
        // Only horizontal distances are compared: the current light's offset from Eyepoint against
        // p_d, with y ignored. The newcomer takes over only when strictly closer. A holder 3 and 4
        // units off in x and z (25) loses to p_d = (0, 9, 4) (16), while a tie keeps the holder.
        bool l_take = true;
        if (s_cameraActive)
        {
            Vector3 l_direction = s_cameraLight - Eyepoint;
            if (l_direction.x * l_direction.x + l_direction.z * l_direction.z
                <= p_d.x * p_d.x + p_d.z * p_d.z)
                l_take = false;
        }
        if (l_take)
        {
            s_cameraActive = true;
            s_cameraEffect = p_slot;
            s_cameraLight = p_camera.ToFloat();
        }
        return l_take;
    }

    public static void ReleaseCamera()
    {
        s_cameraActive = false;
        s_cameraEffect = -1;
    }

    /// <summary>
    /// Slot holding the camera light, or -1 when none; it is set and cleared together with
    /// s_cameraActive.
    /// </summary>
    private static int s_cameraEffect = -1;

    public static int DetailLevel = 1;

    /// <summary>
    /// Per-node gathering record. Center and Radius come from the first shape added for the node,
    /// and Prefab and Bands are filled by BuildPendingShapes. Animation keeps the first value other
    /// than -1 that it is given.
    /// </summary>
    private sealed class PendingShape
    {
        public Transform Node;
        public Vector3 Center;
        public float Radius;
        public Entity Prefab;
        public ShapeBands[] Bands;
        public readonly List<int> Slots = new List<int>();
        public int Animation = -1;
    }

    /// <summary>
    /// Types 0 to 2 and 14 to 16 pass true as the last ObjectBands argument in Attach.
    /// </summary>
    private static bool IsLaserTargetImpact(int p_type)
    {
        return (p_type >= 0 && p_type <= 2)
            || (p_type >= 14 && p_type <= 16);
    }

    /// <summary>
    /// The dictionary finds a node's record. The list keeps records in the order nodes first
    /// arrived, which is the order BuildPendingShapes bakes them.
    /// </summary>
    private static readonly Dictionary<Transform, PendingShape> s_pending = new Dictionary<Transform, PendingShape>();
    private static readonly List<PendingShape> s_pendingOrder = new List<PendingShape>();

    /// <summary>
    /// s_loggedRadii is not cleared here, so the radii line is written at most once per run.
    /// </summary>
    public static void Reset()
    {
        s_templates.Clear();
        s_cameraActive = false;
        s_cameraEffect = -1;
        s_pending.Clear();
        s_pendingOrder.Clear();
    }

    /// <summary>
    /// Each call consumes the next effect record even when the slot is left as it is, so calls must
    /// follow slot order. Only an out-of-range record returns without advancing.
    /// </summary>
    public static void AddXplode(
        Transform p_node, WtbShape p_shape, Vector3 p_scale, Vector3 p_offset, int p_animation, int p_effectType)
    {
        // An empty slot 0 means the effect records have not been created yet.
        if (g_effects[0] == null)
            FirstEffects();

        if (g_nextEffectRecord < 0 || g_nextEffectRecord >= c_slotCount)
            return;

        // Unknown types fall back to 3. The valid range is 0 to 31, or 0 to 35 under TiFx, so type
        // 33 without TiFx becomes 3.
        if (p_effectType < 0 || p_effectType >= (EditionEffects.TiFx ? 36 : 32))
            p_effectType = 3;

        Effect l_effect = g_effects[g_nextEffectRecord];
        // A slot that already has an object, or is already waiting in a pending record, is not
        // changed.
        if (l_effect.m_object == null && !Pending(g_nextEffectRecord))
        {
            if (p_node != null)
            {
                // A node may carry several shapes, so they are gathered per node.
                if (!s_pending.TryGetValue(p_node, out PendingShape l_shape))
                {
                    // Bounds come from the first shape given for this node; later shapes on the
                    // same node only add slots.
                    l_shape = new PendingShape { Node = p_node };
                    l_shape.Radius = SimShapeObject.ShapeBounds(p_shape, p_scale, p_offset, out l_shape.Center);
                    s_pending[p_node] = l_shape;
                    s_pendingOrder.Add(l_shape);
                }
                l_shape.Slots.Add(g_nextEffectRecord);
                if (l_shape.Animation == -1)
                    l_shape.Animation = p_animation;

                foreach (UseMesh l_use in p_node.GetComponentsInChildren<UseMesh>(true))
                    l_use.ClearAllTexels = true;

                l_effect.m_animation = p_animation;
                // Only positive animation indices get a mode set; 0 and -1 are stored on the
                // effect but not passed to AnimatedTextures.
                if (p_animation > 0)
                    AnimatedTextures.SetAnimMode(p_animation, 2);
            }
            // With a null node the type and inactive state are still recorded, but the slot gets
            // no object.
            l_effect.m_type = p_effectType;
            l_effect.m_active = false;
        }
        g_nextEffectRecord++;
    }

    private static bool Pending(int p_slot)
    {
        foreach (PendingShape l_shape in s_pendingOrder)
            if (l_shape.Slots.Contains(p_slot))
                return true;
        return false;
    }

    /// <summary>Turns the pending nodes into band packs.</summary>
    public static void BuildPendingShapes()
    {
        // Must run after a scene's AddXplode calls. It empties the pending lists, so a second call
        // bakes nothing until new nodes arrive.
        foreach (PendingShape l_shape in s_pendingOrder)
        {
            if (l_shape.Node == null)
                continue;
            ShapeBands[] l_bands = l_shape.Node.GetComponentsInChildren<ShapeBands>();
            foreach (ShapeBands l_pack in l_bands)
            {
                // Bands are built before CreatePrefab copies the node, and the source packs are
                // marked Suppressed; each slot instead gets its own ObjectBands in Attach.
                if (!l_pack.EnsureBuilt())
                    Debug.LogWarning("[Effects] " + l_shape.Node.name + ": bands baked before their mesh");
                l_pack.Suppressed = true;
            }

            l_shape.Prefab = ShapeEntities.CreatePrefab(l_shape.Node);
            l_shape.Bands = l_bands;

            foreach (int l_slot in l_shape.Slots)
            {
                Attach(l_slot, l_shape, g_effects[l_slot].m_type);
                // Only the first node baked for a type becomes its template; later nodes with the
                // same type still serve their own slots.
                s_templates.TryAdd(g_effects[l_slot].m_type, l_shape);
            }

            // Colliders on the source node are switched off once it has been baked.
            foreach (Collider l_collider in l_shape.Node.GetComponentsInChildren<Collider>())
                l_collider.enabled = false;
        }
        s_pending.Clear();
        s_pendingOrder.Clear();

        LogTitaniumRadii();
    }

    /// <summary>
    /// Gives one slot its own entity instance of the baked prefab and wraps it with the shared
    /// center and radius. It then picks the slot's billboard mode and registers one ObjectBands per
    /// band pack.
    /// </summary>
    private static void Attach(int p_slot, PendingShape p_shape, int p_type)
    {
        Entity l_instance = ShapeEntities.Instantiate(p_shape.Prefab);
        SimShapeObject l_object = new SimShapeObject(l_instance, p_shape.Center, p_shape.Radius);
        g_effects[p_slot].m_object = l_object;
        g_effects[p_slot].m_billboard = BillboardOf(l_instance);
        foreach (ShapeBands l_pack in p_shape.Bands)
        {
            // Pack-to-node transform: pack local to world, then world to node local. With the pack
            // at the node's origin and unrotated, this is the identity.
            Matrix4x4 l_fan = p_shape.Node.worldToLocalMatrix * l_pack.transform.localToWorldMatrix;
            BandRenderer.Add(new ObjectBands(
                l_object, l_fan, l_pack.Bands, l_pack.Template, l_pack.Prj, false, p_type, IsLaserTargetImpact(p_type)));
        }
    }

    /// <summary>
    /// Fills a slot from a stored template after baking. A type with no template, either directly
    /// or through VisualType, leaves the slot unchanged.
    /// </summary>
    public static void Claim(int p_slot, int p_type)
    {
        if (s_templates.TryGetValue(VisualType(p_type), out PendingShape p_shape)
            && p_shape.Prefab != Entity.Null)
        {
            Attach(p_slot, p_shape, p_type);
            g_effects[p_slot].m_animation = p_shape.Animation;
        }
    }

    /// <summary>
    /// A type's own template wins. Otherwise types 32 to 35 borrow another type's visual, so 34
    /// without its own template resolves to 3 and 32 to 26.
    /// </summary>
    public static int VisualType(int p_type)
    {
        if (s_templates.ContainsKey(p_type))
            return p_type;
        switch (p_type)
        {
            case 32: return 26;
            case 33: return 27;
            case 34: return 3;
            case 35: return 3;
            default: return p_type;
        }
    }

    private static bool s_loggedRadii;

    private static void LogTitaniumRadii()
    {
        // Logs only outside net rules, with native titanium weapons, and in a game other than
        // MechWarrior 2.
        if (s_loggedRadii || CombatSession.NetRules || !EditionWeapons.NativeTitanium
            || MechWarriorGames.Current == MechWarriorGame.MechWarrior2)
            return;
        if (s_templates.Count == 0)
            return;
        s_loggedRadii = true;
        List<int> l_types = new List<int>(s_templates.Keys);
        l_types.Sort();
        StringBuilder l_line = new StringBuilder("[TiBake] effect radii (" + GameFiles.Edition);
        l_line.Append("):");
        // Types are written sorted, each with its round-trip radius; type 26 with radius 1.5 gives
        // " { 0x1a, 1.5f },".
        foreach (int l_type in l_types)
            l_line.Append(string.Format(" {{ 0x{0:x}, {1}f }},", l_type,
                s_templates[l_type].Radius.ToString("R", CultureInfo.InvariantCulture)));
        Debug.Log(l_line.ToString());
    }

    /// <summary>
    /// The billboard rule, keyed off the effect's cel: 0 none; 1 yaw only - fires,
    /// explosions and flames; 2 full spherical - PPC bursts.
    /// </summary>
    private static int BillboardOf(Entity p_instance)
    {
        // Checks the linked entities that carry a FaceAnimation and names their first cel
        // resource. Names are upper-cased, so matching ignores case.
        EntityManager l_manager = ShapeEntities.Manager;
        var l_links = l_manager.GetBuffer<LinkedEntityGroup>(p_instance);
        int l_result = 0;
        for (int i = 0; i < l_links.Length; i++)
        {
            Entity l_child = l_links[i].Value;
            if (!l_manager.HasComponent<FaceAnimation>(l_child))
                continue;
            int l_index = AnimatedTextures.FirstResource(l_manager.GetComponentData<FaceAnimation>(l_child).Index);
            string l_name = l_index > 0
                ? MWImporter.MWArchive.Instance.Prj.GetResourceName("CEL", l_index)
                : null;
            if (l_name == null)
                continue;
            l_name = l_name.ToUpperInvariant();
            // A PPC cel returns spherical mode at once. The yaw-only matches only set the result
            // and keep scanning, so a PPC cel later in the group still wins.
            if (l_name.Contains("PPC"))
                return 2;
            if (l_name.Contains("FIR") || l_name.Contains("EXP") || l_name.Contains("FLAM")
                || l_name.Contains("HPG") || l_name.Contains("TRFG") || l_name.Contains("EXB")
                || l_name.Contains("EXC"))
                l_result = 1;
        }
        return l_result;
    }

    /// <summary>Turns the billboarded effects toward the eyepoint.</summary>
    public static void TurnBillboards()
    {
        if (g_effects[0] == null)
            return;
        bool l_topDown = Cockpit.IsSatelliteView;
        Vector3 l_point = Eyepoint;
        foreach (Effect l_effect in g_effects)
        {
            if (l_effect.m_billboard == 0 || !l_effect.m_active || l_effect.m_object == null || !l_effect.m_object.Shown)
                continue;
            // Satellite view looks straight down: billboards hold a flat facing instead.
            if (l_topDown)
            {
                // While the satellite view is on, every billboard gets this one fixed facing,
                // whatever its position.
                l_effect.m_object.SetRotation(Quaternion.Euler(-45f, 180f, 0f));
                continue;
            }
            // Direction from the effect to the eye. Mode 1 turns only about y, using x and z; mode
            // 2 looks along the whole direction with world up. A zero direction keeps the last
            // rotation.
            Vector3 l_d = l_point - l_effect.m_object.Position;
            if (l_effect.m_billboard == 1)
            {
                l_effect.m_object.SetRotation(Quaternion.Euler(0f, TaskObject.Atan2(l_d.x, l_d.z), 0f));
            }
            else if (l_d != Vector3.zero)
            {
                l_effect.m_object.SetRotation(Quaternion.LookRotation(l_d, Vector3.up));
            }
        }
    }

    /// <summary>
    /// Copies the firing node's world pose from SimNodes onto the object, setting rotation before
    /// position.
    /// </summary>
    public static void PlaceAtFiringObj(Transform p_firingObj, ISceneObject p_obj)
    {
        SimPose l_pose = SimNodes.World(p_firingObj);
        p_obj.SetRotation(l_pose.ToQuaternion());
        p_obj.SetPosition(l_pose.Translation.ToFloat());
    }

    /// <summary>
    /// The object is cast to SimShapeObject, and EffectHdr supplies the boost for the effect type.
    /// </summary>
    public static void Boost(ISceneObject p_obj, int p_type)
    {
        ShapeEntities.SetEmissionBoost(((SimShapeObject)p_obj).Entity, EffectHdr.BoostFor(p_type));
    }

    /// <summary>
    /// An impact effect and a light exclude each other. With p_impactFx set, arcs are drawn at p_at
    /// and no FxLight is looked up; otherwise the type's light, if any, is added.
    /// </summary>
    public static void Light(object p_impactFx, int p_type, ISceneObject p_obj, FixVec p_at, FixVec p_camera,
        bool p_followed, int p_duration, float p_kelvin, Shape p_hit)
    {
        ImpactFx l_fx = (ImpactFx)p_impactFx;
        if (l_fx != null)
        {
            // Replacing impacts hide the effect shape, leaving only the arcs.
            if (l_fx.ReplaceShape && p_obj != null)
                p_obj.Show(false);
            ImpactArcs.Add(l_fx, p_at.ToFloat(), (CollisionShape)p_hit);
        }
        FxLight l_light = l_fx != null ? null : FxLights.ForEffect(p_type);
        if (l_light != null)
        {
            // The light goes at the camera point when followed, else at the object's position,
            // else at the impact point. With no object, its radius is 0.
            Vector3 l_position = p_followed
                ? p_camera.ToFloat()
                : (p_obj != null ? p_obj.Position : p_at.ToFloat());
            ExplosionLights.Add(l_light, l_position, p_obj != null ? p_obj.Radius : 0f, p_duration, p_kelvin);
        }
    }

    /// <summary>
    /// Camera position in SimShapeObject.Root's local space (world space when there is no root),
    /// scaled by 100. A camera 2.5 units above the root gives y = 250, and the value is zero
    /// without a main camera.
    /// </summary>
    public static Vector3 Eyepoint
    {
        get
        {
            Camera l_camera = Camera.main;
            if (l_camera == null)
                return Vector3.zero;
            Transform l_root = SimShapeObject.Root;
            return (l_root != null ? l_root.InverseTransformPoint(l_camera.transform.position)
                : l_camera.transform.position) * 100f;
        }
    }

    /// <summary>
    /// Runs only once ShapeEntities is ready. For each active effect, every animated face whose
    /// texture AnimatedTextures reports as drawn is shown, and the rest are hidden with
    /// DisableRendering.
    /// </summary>
    public static void ShowAnimatedFaces()
    {
        if (!ShapeEntities.Ready)
            return;
        EntityManager l_manager = ShapeEntities.Manager;
        foreach (Effect l_effect in g_effects)
        {
            SimShapeObject l_shape = (SimShapeObject)l_effect.m_object;
            if (!l_effect.m_active || l_shape == null || l_shape.Entity == Entity.Null
                || !l_manager.Exists(l_shape.Entity))
                continue;
            var l_links = l_manager.GetBuffer<LinkedEntityGroup>(l_shape.Entity);
            for (int i = 0; i < l_links.Length; i++)
            {
                Entity l_child = l_links[i].Value;
                if (!l_manager.HasComponent<FaceAnimation>(l_child))
                    continue;
                bool l_show = AnimatedTextures.IsDrawn(
                    l_manager.GetComponentData<FaceAnimation>(l_child).Index);
                bool l_hidden = l_manager.HasComponent<DisableRendering>(l_child);
                // Components change only when the state differs, so faces that stay as they are
                // cause no structural change.
                if (l_show && l_hidden)
                    l_manager.RemoveComponent<DisableRendering>(l_child);
                else if (!l_show && !l_hidden)
                    l_manager.AddComponent<DisableRendering>(l_child);
                // AddComponent/RemoveComponent can reallocate the buffer.
                l_links = l_manager.GetBuffer<LinkedEntityGroup>(l_shape.Entity);
            }
        }
    }
}
