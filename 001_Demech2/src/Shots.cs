/*
 * Keeps a pool of Shot objects and flies them through the simulation. FindFree reuses an inactive
 * slot of the same type or has Host.Fx grow the pool. UpdateAllShots advances every active slot
 * each frame, and DetonateShot hands a slot back by resetting it. A slot counts as active while
 * m_flags is nonzero. UpdateShot moves a shot, tests one segment per tick, routes any hit to a
 * mech, game thing, debris or the ground, then either detonates or commits the new position and
 * lets guidance set steering for the next tick. The slot array, the tracked-shot view and
 * SimMain.g_lastHitShooter are shared statics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Demech2
{
    // Static shot manager.
    public static class Shots
    {
        /// <summary>
        /// Slots below this count form the base pool. FirstShots shrinks the array back to this
        /// size, dropping any slots that AppendSlot added.
        /// </summary>
        public const int c_initialSlots = 255;
        /// <summary>
        /// Used in two ways: as a shot flag that makes UpdateShot take the shot's own target as the
        /// hit, and as a damage flag that HitMech ORs into the part id.
        /// </summary>
        public const int c_proximityFuse = 0x8000;
        /// <summary>
        /// Also tested as a bit of shape kinds and OR'd into m_impact. A hit on a shape whose kind
        /// carries this bit is sent to DamageGameThing.
        /// </summary>
        public const int c_shotTargetPlayer = 0x200; //512
        public const int c_shotTargetGameThing = 0x400; //1024

        /// <summary>
        /// Indices are shot handles kept by other code (g_lastLocalMissile, g_trackedShot, captured
        /// slots). Growing the pool therefore copies into a longer array and never reorders slots.
        /// </summary>
        public static Shot[] g_shots = new Shot[c_initialSlots]; //dynamic
        public static int s_loadedSlots = c_initialSlots;
        public static int g_nextShotRecord;
        /// <summary>
        /// Slot of the local player's last missile, or -1 for none. TrackLastShot reads it.
        /// </summary>
        public static int g_lastLocalMissile = -1;
        public static int SlotCount { get { return g_shots.Length; } }
        /// <summary>
        /// Slot whose view is being followed, or -1. DetonateShot, GetTrackedShotView and
        /// TrackLastShot set it back to -1.
        /// </summary>
        public static int g_trackedShot = -1;
        public static bool g_hasTrackedView;
        // The running view state of the tracked slot; is distinct from g_trackedShot, which names the slot.
        public static Vector3 g_trackedPosition;
        public static float g_trackedHeading;

        public static bool IsMissile(int p_type)
        {
            //Missile and homing classes plus any custom missile weapon.
            return p_type == (int)ShotType.Missile
                || p_type == (int)ShotType.Homing
                || Host.Weapons.IsMissile(p_type);
        }

        static bool s_capturing;
        static readonly List<int> s_captured = new List<int>();

        public const long c_runawaySteering = 0x4000000000000;

        public static void FirstShots()
        {
            // The array is only reallocated when AppendSlot has grown it. Otherwise the base array
            // is kept and its entries are replaced below.
            if (g_shots.Length != c_initialSlots)
            {
                g_shots = new Shot[c_initialSlots];
            }
            s_loadedSlots = c_initialSlots;
            Host.Fx.ResetShotLooks();
            for (int i = 0; i < c_initialSlots; i++)
            {
                g_shots[i] = new Shot();
                // Each fresh Shot is reset, so a slot that has never been used starts with m_flags
                // 0 and counts as inactive.
                ResetShotSlot(i);
            }
            g_nextShotRecord = 0;
            g_lastLocalMissile = -1;
            // The tracked view is cleared as well, so no camera keeps following a slot from the
            // previous pool.
            g_trackedShot = -1;
            g_hasTrackedView = false;
        }

        public static void ResetShotSlot(int p_index)
        {
            // Returns a slot to the inactive state. Zero flags end its updates, m_impact -1 is the
            // empty mark, and lifetime and age go back to 0. m_type is left as it is, which lets
            // FindFreeSlot match the slot again for the same shot type.
            Shot shot = g_shots[p_index];
            shot.m_velocity = FixVec.Zero;
            shot.m_steering = FixVec.Zero;
            shot.m_runaway = false;
            shot.m_age = shot.m_lifetime = 0;
            shot.m_swayPhase = 0;
            shot.m_impact = -1;
            shot.m_target = 0;
            shot.m_targetKind = 0;
            shot.m_flags = 0;
            shot.m_unk0x3c = 0;
            shot.m_damage = shot.m_heat = 0;
            shot.m_tracked = false;
            Host.Weapons.ResetShot(shot);
        }

        //Grow the shot array past its initial claim into a fresh one; existing slots keep
        //their indices and their objects.
        public static int AppendSlot()
        {
            // Copying the whole array costs one pass per added slot. The returned index equals the
            // old length, so a pool of 255 slots returns 255.
            int count = g_shots.Length;
            Shot[] grown = new Shot[count + 1];
            Array.Copy(g_shots, grown, count);
            grown[count] = new Shot();
            g_shots = grown;
            ResetShotSlot(count);
            return count;
        }

        //Loaded slots are always hashed, others are hashed only when in flight.
        public static bool Hashed(int p_index)
        {
            // For example, with 255 loaded slots, slot 10 is always hashed, but appended slot 300
            // is hashed only while it has flags set.
            return p_index < s_loadedSlots || g_shots[p_index].m_flags != 0;
        }

        //Reuse matching inactive shot, else claim a new slot.
        public static int FindFree(int p_type, int p_visualType = -1)
        {
            // While a capture is open, every claimed slot is remembered so CatchUpCaptured can fly
            // it forward. A -1 result is never recorded.
            int slot = FindFreeSlot(p_type, p_visualType);
            if (s_capturing && slot >= 0)
            {
                s_captured.Add(slot);
            }
            return slot;
        }

        static int FindFreeSlot(int p_type, int p_visualType)
        {
            //Missing pool during transitions returns -1; slot 0 is valid.
            if (g_shots[0] == null)
            {
                return -1;
            }
            for (int i = 0; i < SlotCount; i++)
            {
                Shot shot = g_shots[i];
                // Only an inactive slot of the same type that still has its scene object is
                // reused. An idle slot of another type is skipped, and if nothing matches,
                // Host.Fx.GrowShot supplies the slot.
                if (shot.m_type == p_type && shot.m_flags == 0 && shot.m_object != null)
                {
                    return i;
                }
            }
            return Host.Fx.GrowShot(p_type, p_visualType);
        }

        //Capture shots created after this point for catch-up.
        //CatchUpCaptured flies them through the missed frames.
        public static void BeginCapture()
        {
            // Entries from any earlier capture are dropped, so each capture only holds shots
            // claimed after this call.
            s_captured.Clear();
            s_capturing = true;
        }

        public static void CatchUpCaptured(int p_ticks)
        {
            // Capture is closed first, so shots spawned during the catch-up flight are not added
            // to the list being iterated.
            s_capturing = false;
            foreach (int slot in s_captured)
            {
                Shot shot = g_shots[slot];
                int remaining = p_ticks;
                //Use current shot flags because UpdateShot can clear them.
                while (remaining > 0 && shot.m_flags != 0 && shot.m_object != null)
                {
                    // Long gaps are flown in steps of at most 18 ticks. For example, 40 ticks
                    // become steps of 18, 18 and 4. The loop stops early once a step detonates the
                    // shot and its flags clear.
                    int step = Math.Min(remaining, 18);
                    remaining -= step;
                    shot.m_age += step;
                    shot.m_lifetime -= step;
                    // Shots with a nonzero m_unk0x3c still age here but are not moved. This
                    // matches UpdateAllShots.
                    if (shot.m_unk0x3c == 0)
                    {
                        // Rewind only around the deterministic segment; restore even on early exit.
                        bool rewound = Host.Net.RewindMechs(remaining, shot.m_shooter);
                        try
                        {
                            UpdateShot(slot, step);
                        }
                        finally
                        {
                            if (rewound) Host.Net.RestoreMechs();
                        }
                    }
                }
            }
            s_captured.Clear();
        }

        //Update active shots and mark struck enemies.
        public static void UpdateAllShots()
        {
            // Tracers are updated even when the pool is missing. The null check on slot 0 below
            // covers the window in which no pool exists.
            Host.Fx.UpdateTracers();
            if (g_shots[0] == null)
            {
                return;
            }
            for (int i = 0; i < SlotCount; i++)
            {
                Shot shot = g_shots[i];
                if (shot.m_flags != 0 && shot.m_object != null)
                {
                    // Age and lifetime change before the move, so UpdateShot sees lifetime already
                    // reduced for this frame and can detonate when it reaches zero or below.
                    shot.m_age += Clock.g_deltaTime;
                    shot.m_lifetime -= Clock.g_deltaTime;
                    if (shot.m_unk0x3c == 0)
                    {
                        UpdateShot(i, Clock.g_deltaTime);
                    }
                }
            }
        }

        static void UpdateShot(int p_index, int p_dt)
        {
            Shot shot = g_shots[p_index];
            int dt = p_dt;
            // A runaway shot is set by guidance when the distance to its target is zero. It stays
            // hidden and still, and ends without an explosion once its lifetime runs out.
            if (shot.m_runaway)
            {
                //Held aloft by steering.
                shot.m_object.Show(false);
                if (shot.m_lifetime <= 0)
                {
                    DetonateShot(p_index, false, shot.m_position, shot.m_position);
                }
                return;
            }
            int damageFlags = 0;
            FixVec pos = shot.m_position;
            FixVec vel = shot.m_velocity;
            // steering is the acceleration for this step. end adds vel*dt plus half of that
            // acceleration times dt, which is the usual constant-acceleration displacement. For
            // example, with vel.X 10, m_steering.X 2 and dt 3, steering.X is 6, end.X is pos.X +
            // (3 + 10) * 3 = pos.X + 39, and the new vel.X is 16.
            FixVec steering = new FixVec(shot.m_steering.X * dt,
                shot.m_steering.Y * dt,
                shot.m_steering.Z * dt);
            FixVec end = new FixVec(pos.X + (steering.X / 2 + vel.X) * dt,
                pos.Y + (steering.Y / 2 + vel.Y) * dt,
                pos.Z + (steering.Z / 2 + vel.Z) * dt);
            vel += steering;
            CollisionRay ray = CollisionRay.BuildRayFromSegment(pos, end);
            // The ray is built in floating point for long segments and in fixed point otherwise.
            if ((end - pos).ApproxLength > 196608000L)
            {
                ray.BuildRayFloat();
            }
            else
            {
                ray.BuildRayFixed();
            }
            bool hit;
            Shape hitShape = null;
            FixVec hp;
            hp = default(FixVec);
            FixVec cam;
            cam = default(FixVec);
            //One segment test; proximity-fused shots take their specific target instead.
            if ((shot.m_flags & c_proximityFuse) != 0)
            {
                // A fused shot always counts as hit at its current position. If its target mech or
                // thing cannot be found, hitShape stays null, so no damage is dealt, but the shot
                // still detonates below.
                hit = true;
                if (shot.m_targetKind == c_shotTargetPlayer)
                {
                    Mech target = SimMain.MechOf(shot.m_target);
                    hitShape = target != null ? target.m_host.RootShape : null;
                }
                else if (shot.m_targetKind == c_shotTargetGameThing)
                {
                    hitShape = SimMain.g_world != null ? Host.World.ThingShape(shot.m_target) : null;
                }
                hp = cam = pos;
            }
            else
            {
                Shape foundHit;
                hit = ShapeCollision.TestSegmentCollision(ref ray, out foundHit, shot.m_shooter);
                hitShape = foundHit;
                if (hit)
                {
                    hp = ray.End;
                    //Camera point backed off 100 units along the ray.
                    FixVec dir = ray.Direction;
                    // For a detonation away from a shape, the camera point equals the hit point,
                    // because hp and cam are both set to the same position.
                    cam = hp - new FixVec(dir.X * 100, dir.Y * 100, dir.Z * 100);
                }
            }
            //Ball strikes are checked before mech and ground hits.
            FixVec ballA, ballB;
            if (Host.World.SoccerActive && (shot.m_flags & c_proximityFuse) == 0)
            {
                // The ball is tested along the same segment, cut off at the shape hit when there
                // is one. A ball strike wins over that shape and over the ground, and ends the
                // update.
                FixVec ballOrigin = hit ? hp : end;
                if (Host.World.ShotHitsBall(shot, pos, ballOrigin, out ballA, out ballB))
                {
                    shot.m_impact |= c_shotTargetPlayer;
                    DetonateShot(p_index, true, ballA, ballB);
                    return;
                }
            }
            if (hit && hitShape != null)
            {
                int shapeKind = hitShape.Kind;
                // Set before any branch that can kill a game thing, so KillGameThing credits this
                // shooter.
                SimMain.g_lastHitShooter = shot.m_shooter; //credited by KillGameThing
                if ((shapeKind & (int)ShapeKind.Mech) != 0)
                {
                    HitMech(shot, hitShape, vel, ref damageFlags);
                }
                else if ((shapeKind & c_shotTargetPlayer) != 0)
                {
                    shot.m_impact |= c_shotTargetPlayer;
                    if (SimMain.g_world != null)
                    {
                        DamageGameThing(SimMain.g_world, shot.m_shooter, hitShape, shot.m_damage, hp);
                    }
                }
                else if ((shapeKind & 0xF0) == 0x50) //ShAnimObj 0x50..0x5F (debris chunk)
                {
                    Debris.DamageChunk(hitShape.Owner, shot.m_damage);
                }
                else if ((shapeKind & c_shotTargetGameThing) != 0)
                {
                    shot.m_impact |= c_shotTargetPlayer;
                }
                else
                {
                    //Neither bit: detonate on contact.
                    shot.m_impact |= c_shotTargetGameThing;
                }
            }
            else if (end.Y < 0)
            {
                long groundY = SimMain.g_terrain != null
                    ? SimMain.g_terrain.GetTerrainHeight(end) : 0;
                if (end.Y < Host.Weapons.ShotGroundStop(groundY))
                {
                    hit = true;
                    shot.m_impact |= c_shotTargetGameThing;
                    ray.ClipRayToGround(groundY);
                    hp = cam = ray.End;
                }
            }
            if (hit)
            {
                DetonateShot(p_index, true, hp, cam, hitShape);
                return;
            }
            // A shot whose lifetime runs out without hitting anything is removed at its end point
            // without an explosion effect.
            if (shot.m_lifetime <= 0)
            {
                DetonateShot(p_index, false, end, end);
                return;
            }
            // Guidance runs after the collision test but before the state is committed. The
            // m_steering it sets takes effect on the next tick.
            if (shot.m_targetKind != 0 && shot.m_age > 0)
            {
                GuideMissileToTarget(shot, end, dt);
            }
            shot.m_position = end;
            shot.m_object.SetPosition(end.ToFloat());
            shot.m_velocity = vel;
            // The tracked view follows the slot every tick it moves. The heading is turned from
            // fixed-point degrees (16.16) to float degrees.
            if (shot.m_tracked)
            {
                g_trackedShot = p_index;
                g_trackedPosition = end.ToFloat();
                g_trackedHeading = Fixed.Heading(vel.X, vel.Z) / 65536f;
                g_hasTrackedView = true;
            }
        }

        static void HitMech(Shot p_shot, Shape p_hit, FixVec p_velocity, ref int p_damageFlags)
        {
            int targetIdx = p_hit.Owner;
            Mech targetMech = SimMain.MechOf(targetIdx);
            //effect_flags bit 8: shot struck a mech.
            p_shot.m_impact |= 0x100;
            if (p_shot.m_type == (int)ShotType.Thunderbolt)
            {
                // The impact bits set here end up as the effectFlags that DetonateShot passes to
                // Effects.SpawnEffect.
                p_shot.m_impact |= 0x1000; //effect_flags bit 12
            }
            Host.Weapons.ShotHitMech(p_shot, targetMech, targetIdx);
            if (targetMech != null)
            {
                //Shot heading within 90 degrees of the mech's heading sets damage flag 0x8000.
                int hitAngle = (targetMech.HeadingFixed
                                - Fixed.Heading(p_shot.m_velocity.X, p_shot.m_velocity.Z)) % 0x1680000;
                if (hitAngle > 0xB40000)
                {
                    hitAngle -= 0x1680000;
                }
                else if (hitAngle < -0xB40000)
                {
                    hitAngle += 0x1680000;
                }
                if (hitAngle < 0x5A0000 && hitAngle > -0x5A0000)
                {
                    p_damageFlags = p_damageFlags | c_proximityFuse;
                }
            }
            Host.World.CountHit(targetIdx);
            if (SimMain.IsPilot(targetIdx))
            {
                //Pilot hit flags 0x4000/0x2000.
                p_shot.m_impact |= 0x4000;
                // Bit 0x2000 is added only for part ids 1 through 4.
                if (p_hit.PartId == 1 || p_hit.PartId == 3
                    || p_hit.PartId == 2 || p_hit.PartId == 4)
                {
                    p_shot.m_impact |= 0x2000;
                }
            }
            if (targetIdx == SimMain.g_localPlayerId)
            {
                CameraShake.PlayPlayerHitFeedback(p_velocity.ToFloat(), Host.Fx.RenderTicks);
            }
            Mech.RecordAttack(p_shot.m_shooter, targetIdx);
            if (targetMech != null)
            {
                // Heat is only applied where Host.Net allows damage here. ApplyDamage is called
                // regardless of that check, with the part id OR'd with the facing flag.
                if (Host.Net.DamagesHere)
                {
                    targetMech.m_deltaHeat += p_shot.m_heat;
                    Host.Net.Heated(targetMech, p_shot.m_heat);
                    Host.Weapons.ShotHeatedMech(p_shot, targetMech);
                }
                targetMech.ApplyDamage(p_shot.m_shooter, p_shot.m_damage,
                    p_hit.PartId | p_damageFlags);
            }
        }

        //Steers a guided missile toward its target each ticked frame.
        //Guidance switches on the target kind (player or game thing).
        static void GuideMissileToTarget(Shot p_shot, FixVec p_at, int p_dt)
        {
            // A negative target means the shot has no target and is not steered.
            if (p_shot.m_target < 0)
            {
                return;
            }
            FixVec aim;
            switch (p_shot.m_targetKind)
            {
                case c_shotTargetPlayer: //player mech
                    Mech target = SimMain.MechOf(p_shot.m_target);
                    if (target == null || (target.PlayerFlags & 2) != 0
                        || (target.PlayerFlags & 4) != 0)
                    {
                        // When the target is lost, steering is zeroed and targetKind is cleared.
                        // UpdateShot's guard then stops calling guidance, and the shot flies
                        // straight until its lifetime ends.
                        p_shot.m_steering = FixVec.Zero;
                        p_shot.m_targetKind = 0;
                        return;
                    }
                    aim = FixVec.FromUnits(target.ObjectPosition);
                    break;
                case c_shotTargetGameThing: //game-thing chunk
                    Vector3Int cell;
                    if (SimMain.g_world == null
                        || !Host.World.ThingStanding(p_shot.m_target, out cell))
                    {
                        p_shot.m_steering = FixVec.Zero;
                        p_shot.m_targetKind = 0;
                        return;
                    }
                    aim = FixVec.FromUnits(cell);
                    break;
                default:
                    return;
            }
            FixVec dv = aim - p_at;
            long distance = Host.Weapons.MissileDistance(p_shot, dv);
            // Within this distance the fuse flag is set. The next UpdateShot then takes the fused
            // branch and detonates on the target.
            if (distance <= 6553600L)
            {
                p_shot.m_flags |= c_proximityFuse; //explode next frame
            }
            // A zero distance must not reach the division below, so the shot is marked runaway
            // instead.
            if (distance == 0)
            {
                p_shot.m_runaway = true;
                return;
            }
            // Dividing by the distance gives a unit direction to the aim point before Host.Weapons
            // adjusts it.
            dv = dv.Div(distance);
            dv = Host.Weapons.MissileAim(p_shot, dv, distance);
            FixVec trackHeading = p_shot.m_velocity.NormalizeGuarded();
            int steerNeeded = Host.Weapons.SteerMissile(p_shot, dv, trackHeading, p_dt);
            // A result of 2 from SteerMissile skips both steering and rotation. A result of 0
            // replaces steering with the gap between the wanted direction and the current heading.
            // Other results keep the current steering but still rotate the model.
            if (steerNeeded == 2)
            {
                return;
            }
            if (steerNeeded == 0)
            {
                p_shot.m_steering = dv - trackHeading;
            }
            int heading = Fixed.Heading(trackHeading.X, trackHeading.Z);
            // Pitch is negated so that a heading pointing upward tilts the model up. Both angles
            // are turned from 16.16 degrees to floats for Quaternion.Euler.
            int pitch = -Fixed.Asin(trackHeading.Y);
            p_shot.m_object.SetRotation(Quaternion.Euler(pitch / 65536f,
                                                          heading / 65536f, 0f));
        }

        static void DetonateShot(int p_index, bool p_explode, FixVec p_at, FixVec p_camera, Shape p_hit = null)
        {
            Shot shot = g_shots[p_index];
            if (shot.m_tracked)
            {
                g_trackedShot = -1;
                g_hasTrackedView = false;
            }
            shot.m_object.Show(false);
            // The impact bits, shooter, impact effect and sound choice are read before
            // ResetShotSlot clears the slot, because the explosion still needs them.
            int effectFlags = shot.m_impact;
            int shooter = shot.m_shooter;
            object impactFx = Host.Fx.ImpactFxFor(shot.m_weapon);
            // && binds tighter than ||. The sound is used for a guided weapon with an index of 0
            // or more, or when Host.Weapons says the shot explodes as a missile.
            bool explosionSound = shot.m_weapon >= 0 && WeaponDef.Of(shot.m_weapon).m_guided != 0
                || Host.Weapons.ExplodesAsMissile(shot);
            ResetShotSlot(p_index); //before the explosion spawns
            if (!p_explode)
            {
                return;
            }
            // The effect choice goes to Effects through statics. finally clears them so a throwing
            // spawn does not carry them into the next effect.
            Effects.g_impactFx = impactFx;
            Effects.g_explosionSound = explosionSound;
            try
            {
                Effects.SpawnEffect(shooter, effectFlags, p_at.ToFloat(), p_camera.ToFloat(), p_hit);
            }
            finally
            {
                Effects.g_impactFx = null;
                Effects.g_explosionSound = false;
            }
        }

        //The tracked missile's state or the last launched missile.

        public static bool GetTrackedShotView()
        {
            // Returns true only while the named slot still carries m_tracked. Otherwise the view
            // state is dropped so the camera stops following it.
            if (g_trackedShot != -1 && g_shots[g_trackedShot] != null
                                    && g_shots[g_trackedShot].m_tracked)
            {
                return true;
            }
            g_trackedShot = -1;
            g_hasTrackedView = false;
            return false;
        }

        public static bool TrackLastShot()
        {
            //Guard the global shot array like the other shot code paths do.
            Shot shot = g_lastLocalMissile >= 0 && g_shots[0] != null
                ? g_shots[g_lastLocalMissile] : null;
            // Only an active missile fired by the local player can be tracked.
            if (shot == null || shot.m_flags == 0 || shot.m_shooter != SimMain.g_localPlayerId)
            {
                g_trackedShot = -1;
                return false;
            }
            g_trackedShot = g_lastLocalMissile;
            // m_tracked is cleared on every slot, so at most one shot drives the tracked view.
            for (int i = 0; i < SlotCount; i++)
            {
                if (g_shots[i] != null) g_shots[i].m_tracked = false;
            }
            shot.m_tracked = true;
            // The view is seeded right away, so the camera has a position before the shot's next
            // UpdateShot.
            g_trackedPosition = shot.m_position.ToFloat();
            g_trackedHeading = Fixed.Heading(shot.m_velocity.X, shot.m_velocity.Z) / 65536f;
            g_hasTrackedView = true;
            return true;
        }

        //---- Standing map game things ----
        public static void DamageGameThing(World p_world, int p_owner, Shape p_shape,
            int p_damage, FixVec p_at)
        {
            // Nothing is damaged unless Host.Net allows damage here. The event is only sent when
            // BeginDamage returns true, but EndDamage always runs, even if the damage code throws.
            if (p_shape == null || !Host.Net.DamagesHere) return;
            //Direct shape hits arrive outside the Mech branch; evented like splash.
            if (Host.Net.BeginDamage())
            {
                Host.Net.ThingDamaged(p_owner, p_shape.Owner, p_shape.Kind, p_damage, p_at);
            }
            try
            {
                DamageGameThing(p_world, p_owner, p_shape.Owner, p_shape.Kind,
                    p_damage, p_at);
            }
            finally
            {
                Host.Net.EndDamage();
            }
        }
        public static void DamageGameThing(World p_world, int p_owner, int p_index,
            int p_kind, int p_damage, FixVec p_at)
        {
            int index = p_index;
            // Out-of-range indices and tunnel doors are ignored, so stray owner values from shapes
            // cannot index past the list.
            if (index < 0 || index >= p_world.m_gameThings.Count
                || Host.World.IsTunnelDoor(index))
            {
                return;
            }
            GameThing thing = p_world.m_gameThings[index];
            if ((thing.m_flags & 4) != 0 || thing.m_hitPoints == 0) //destroyed, or no hit points left
            {
                return;
            }
            // Damage is fixed point and divided down to whole hit points by truncation. For
            // example, 196608 removes 3 points, while anything under 65536 removes none.
            thing.m_hitPoints -= p_damage / 65536;
            if (thing.m_hitPoints <= 0)
            {
                Vector3 center = p_at.ToFloat();
                // Hit points are clamped to 0, and later calls stop at the check on zero hit
                // points.
                thing.m_hitPoints = 0;
                //Generators (kind 0xB0) get their own explosion.
                if ((p_kind & 0xF0) == 0xB0)
                {
                    Effects.SpawnExplosion(p_owner, (int)EffectResource.GenExplosion, center, center);
                }
                else
                {
                    Effects.SpawnExplosion(p_owner, 3, center, center);
                    Effects.SpawnExplosion(p_owner, 523, center, center);
                }
                // Set before the kill because KillGameThing reads the shooter from this static.
                SimMain.g_lastHitShooter = p_owner; //credited by KillGameThing
                KillGameThing(p_world, index);
            }
        }

        public static void KillGameThing(World p_world, int p_index)
        {
            GameThing thing = p_world.m_gameThings[p_index];
            //Aim clears only when the destroyed thing still owns that shape.
            Shape aimed = SimMain.g_aimedShape;
            // The global aim is cleared only when the aimed shape has the 0x200 kind bit and
            // belongs to this index.
            if (aimed != null && (aimed.Kind & c_shotTargetPlayer) != 0
                              && aimed.Owner == p_index)
            {
                SimMain.g_aimedShape = null;
            }
            //Clear aim even if the thing is already flagged destroyed.
            SimMain.ForgetAimed(c_shotTargetPlayer, p_index);
            if ((thing.m_flags & 4) != 0) //already destroyed
            {
                return;
            }
            //Credit killing damage exactly once to shooter side.
            int shooter = SimMain.g_lastHitShooter;
            // A shooter of -1 means no credit.
            if (shooter >= 0)
            {
                Host.World.CountThingKill(shooter, Teams.GetThingSide(p_world, p_index));
            }
            Host.World.DestroyThingObject(p_index);
        }

        //Splash damage to the ball and to every standing game thing within the radius.
        public static void DamageThingsInRadius(World p_world, int p_owner, FixVec p_at, long p_radius, int p_rate)
        {
            // With soccer active, the ball takes the same splash first.
            if (Host.World.SoccerActive)
            {
                Host.World.SplashBall(p_at, p_radius, p_rate);
            }
            int index = p_world.m_gameThings.Count;
            // Destroyed things and things without a shape are skipped. The list is walked from the
            // end.
            while (index-- > 0) //from the end
            {
                if ((p_world.m_gameThings[index].m_flags & 4) != 0) //destroyed chunks
                {
                    continue;
                }
                Shape shape = Host.World.ThingShape(index);
                if (shape == null)
                {
                    continue;
                }
                FixVec center = shape.FxCenter;
                // The test adds the thing's own radius to the splash radius and uses an
                // approximate length. Damage is the rate times the frame's delta, placed at the
                // thing's center. For example, a rate of 65536 over 2 ticks removes 2 hit points.
                long effectRadius = shape.FxRadius + p_radius;
                if ((center - p_at).ApproxLength < effectRadius)
                {
                    DamageGameThing(p_world, p_owner, shape, p_rate * Clock.g_deltaTime, center);
                }
            }
        }
    }
}
