/*
 * Simulates loose debris in fixed point and tracks chunks knocked off mechs, using two parallel
 * static pools of 128 slots that are indexed independently. AddDebrisPiece claims a piece slot,
 * ThrowDebrisPiece gives it random velocity and spin, and UpdateDebris then applies gravity each
 * frame, bounces pieces on the terrain and frees them once they settle. BlowOffChunk pairs a new
 * piece with a chunk slot that carries health, a start time and a callback; the chunk finds its
 * piece again by object through FindDebrisPiece. A chunk ends by damage (ExplodeChunk), by age in
 * UpdateDebris, or through RemoveChunk or ZeroChunx, and most of these routes hide the object,
 * invoke a callback and clear its piece slot.
 */
using System;

namespace Demech2
{
    // Debris pieces are scene objects with a position, rotation, and
    // gravity simulation; chunks are mesh parts blown off mechs by
    // damage. Both pools are fixed static arrays.
    public static class Debris
    {
        /// <summary>
        /// Sizes both pools, so slot indices returned by AddDebrisPiece and stored in Shape.Owner
        /// fall in 0..127.
        /// </summary>
        private const int Count = 128;
        /// <summary>
        /// Compared against Clock.g_currentClock minus m_startTime, so it is measured in that
        /// clock's units.
        /// </summary>
        private const int ChunkLifetime = 3620;

        /// <summary>
        /// Per-piece simulation state; a null m_obj marks a free slot for IsDebrisFull,
        /// AddDebrisPiece and UpdateDebris.
        /// </summary>
        public struct DebrisPiece
        {
            public int m_unk0x00;
            public ISceneObject m_obj;
            /// <summary>
            /// Change per unit of Clock.g_deltaTime: X and Z move linearly, while Y is integrated
            /// together with m_acceleration.
            /// </summary>
            public FixVec m_velocity;
            /// <summary>
            /// Euler angle rates that UpdateDebrisPiece multiplies by the frame delta and composes
            /// into m_rotation.
            /// </summary>
            public FixVec m_spin;
            public long m_acceleration;
            public FixVec m_position;
            /// <summary>
            /// A 3x3 matrix read as rows by Rotate (indices 0..8); while it is null, Show poses
            /// nothing.
            /// </summary>
            public long[] m_rotation;
            /// <summary>
            /// Object-space bounding sphere, converted from the object's float Center and Radius.
            /// </summary>
            public FixVec m_center;
            public long m_radius;
        }

        /// <summary>
        /// m_active marks a used slot; m_callback is handed the object when the chunk is disposed
        /// or exploded.
        /// </summary>
        public struct DebrisChunk
        {
            public bool m_active;
            public ISceneObject m_obj;
            public int m_startTime;
            public long m_health;
            public Action<ISceneObject> m_callback;
        }

        private static readonly DebrisPiece[] g_debrisPieces = new DebrisPiece[Count];
        private static readonly DebrisChunk[] g_debrisChunks = new DebrisChunk[Count];

        /// <summary>
        /// Raised on every AddDebrisPiece call, lowered only when UpdateDebrisPiece expires a
        /// piece, and zeroed by ZeroChunx.
        /// </summary>
        public static int g_debrisCount;
        /// <summary>
        /// Downward acceleration at gravity scale 1.0; SetGravity keeps it proportional to the
        /// scale.
        /// </summary>
        public static int g_gravity = 1940;
        // 1.0 in 16.16
        public static long g_gravityScale = 65536;
        // the player's mech went down
        public static bool g_localMechLost;

        /// <summary>
        /// p_g is a 16.16 scale: 32768 (0.5) gives (32768*1940)&gt;&gt;16 = 970. Pieces already in
        /// flight keep the m_acceleration they were given when added.
        /// </summary>
        public static void SetGravity(int p_g)
        {
            g_gravityScale = p_g;
            g_gravity = (int)((p_g * 1940L) >> 16);
        }

        public static bool IsDebrisFull()
        {
            // True only when the scan reaches the end, meaning all 128 piece slots hold an object.
            int i = 0;
            while (i < Count && g_debrisPieces[i].m_obj != null) i++;
            return i == Count;
        }

        // finds the piece or live chunk whose object owns the transform
        public static ISceneObject FindPieceObject(UnityEngine.Transform p_transform)
        {
            // Slot i is tested as a piece before it is tested as a chunk, so the lowest index wins
            // and a piece beats a chunk at the same index.
            if (p_transform == null) return null;
            for (int i = 0; i < Count; i++)
            {
                if (g_debrisPieces[i].m_obj != null
                    && g_debrisPieces[i].m_obj.Transform == p_transform)
                    return g_debrisPieces[i].m_obj;
                if (g_debrisChunks[i].m_active && g_debrisChunks[i].m_obj != null
                    && g_debrisChunks[i].m_obj.Transform == p_transform)
                    return g_debrisChunks[i].m_obj;
            }
            return null;
        }

        // p_at is the place used when the object has no node pose;
        // without it the place is read from the object's Transform.
        public static int AddDebrisPiece(ISceneObject p_obj, int p_unk0x00,
            FixVec? p_at = null)
        {
            // Returns the slot index, or -1 for a null object or a full pool.
            if (p_obj == null)
                return -1;
            // The first scan looks for p_obj already in the pool; isNewPiece is true exactly when
            // it was found.
            int openSlot = 0;
            while (openSlot < Count && g_debrisPieces[openSlot].m_obj != p_obj)
                openSlot++;
            bool isNewPiece = openSlot < Count;

            // If the object was not found, the first empty slot is used instead.
            if (openSlot == Count)
            {
                openSlot = 0;
                while (openSlot < Count && g_debrisPieces[openSlot].m_obj != null)
                    openSlot++;
            }
            if (openSlot == Count)
                return -1;

            // The pose is saved before ResetDebrisPiece clears the slot, so a re-added object
            // keeps its place while its velocity and spin restart at zero.
            FixVec position = isNewPiece ? g_debrisPieces[openSlot].m_position : default;
            long[] rotation = isNewPiece ? g_debrisPieces[openSlot].m_rotation : null;
            ResetDebrisPiece(openSlot);
            g_debrisCount++;

            // detach from any scene-graph parent before simulating
            p_obj.Detach();

            ref DebrisPiece piece = ref g_debrisPieces[openSlot];
            piece.m_unk0x00 = p_unk0x00;
            piece.m_obj = p_obj;
            // Negative, so the Y velocity falls each frame.
            piece.m_acceleration = -g_gravity;

            piece.m_center = FixVec.FromFloat(p_obj.Center);
            piece.m_radius = Demech2.Fixed.FromFloatL(p_obj.Radius);

            // an object already in the pool keeps its pose; otherwise the
            // node pose is used, then p_at or the Transform
            if (isNewPiece && rotation != null)
            {
                piece.m_position = position;
                piece.m_rotation = rotation;
            }
            else if (p_obj.GetNodePose(out FixVec nodePos, out long[] nodeRot))
            {
                piece.m_position = nodePos;
                piece.m_rotation = nodeRot;
            }
            else
            {
                if (p_at == null && p_obj.Transform != null)
                    UnityEngine.Debug.LogWarning("[Debris] " + p_obj.Transform.name
                        + ": no node; its place read from its Transform");
                piece.m_position = p_at ?? FixVec.FromFloat(p_obj.Position);
                piece.m_rotation = SimRotation.Identity;
            }
            // Pushes the new pose to the scene object at once, before any update runs.
            Show(ref piece);

            return openSlot;
        }

        public static void ThrowDebrisPiece(int p_index)
        {
            // The guard makes a -1 from AddDebrisPiece harmless.
            if (p_index < 0)
                return;
            ref DebrisPiece piece = ref g_debrisPieces[p_index];
            if (piece.m_obj == null)
                return;

            // a zero gravity scale counts as 1.0
            long scale = g_gravityScale != 0 ? g_gravityScale : 0x10000L;
            // The upward component adds 1024 to the normal value before scaling, which biases
            // throws upward.
            piece.m_velocity.X = ThrowSpeed(SimRandom.RandomNormal(), scale);
            piece.m_velocity.Z = ThrowSpeed(SimRandom.RandomNormal(), scale);
            piece.m_velocity.Y = ThrowSpeed(SimRandom.RandomNormal() + 1024, scale);
            piece.m_spin.X = SimRandom.RandomNormal() * 32;
            piece.m_spin.Y = SimRandom.RandomNormal() * 32;
            piece.m_spin.Z = SimRandom.RandomNormal() * 32;
        }

        // the normal value times 352, divided by the gravity scale (16.16)
        private static long ThrowSpeed(long p_normal, long p_scale)
        {
            // Multiplying before dividing keeps precision. For example, a normal of 1024 at scale
            // 65536 gives 1024*352 = 360448, and at scale 32768 the result doubles to 720896, so
            // weaker gravity throws faster.
            return p_normal * 352 * 0x10000L / p_scale;
        }

        /// <summary>
        /// With no free chunk slot or when p_destroyKind is set, the object is disposed at once and
        /// the callback runs immediately.
        /// </summary>
        public static void BlowOffChunk(ISceneObject p_obj,
            Action<ISceneObject> p_callback, bool p_destroyKind)
        {
            if (p_obj == null)
                return;

            int freeSlot = 0;
            while (freeSlot < Count && g_debrisChunks[freeSlot].m_active)
                freeSlot++;

            if (freeSlot == Count || p_destroyKind)
            {
                p_obj.Detach();
                DisposeDebris(p_obj, p_callback);
                return;
            }

            int piece = AddDebrisPiece(p_obj, 2);
            if (piece >= 0)
            {
                ref DebrisChunk chunk = ref g_debrisChunks[freeSlot];
                chunk.m_active = true;
                chunk.m_obj = p_obj;
                chunk.m_callback = p_callback;
                chunk.m_startTime = Clock.g_currentClock;
                // Because DamageChunk explodes a chunk only below zero, damage totalling exactly
                // 16.0 leaves it alive at zero.
                chunk.m_health = 0x100000L; // 16.0

                // chunks take hits too, so their shape points back at
                // the chunk slot
                Shape shape = p_obj.Shape;
                if (shape != null)
                {
                    // Owner holds the chunk slot index, which DamageChunk expects as p_index.
                    shape.Kind = 80;
                    shape.Owner = freeSlot;
                }

                ThrowDebrisPiece(piece);
            }
            else
            {
                // When no piece slot is free, the chunk slot stays untouched and the object is
                // disposed.
                DisposeDebris(p_obj, p_callback);
            }
        }

        /// <summary>
        /// The object is hidden first, then the callback runs while its piece slot is still
        /// occupied, and the slot is cleared last. The chunk slot is left for callers to clear.
        /// </summary>
        public static void DisposeDebris(ISceneObject p_obj, Action<ISceneObject> p_callback)
        {
            if (p_obj == null)
                return;
            HideDebrisObj(p_obj);

            p_callback?.Invoke(p_obj);

            int pieceIndex = FindDebrisPiece(p_obj);
            if (pieceIndex != -1)
                ResetDebrisPiece(pieceIndex);
        }

        // world center of a debris obj: the piece-transformed sphere
        // center, or the mesh-bounds center for a bare chunk
        private static FixVec CenterOf(ISceneObject p_obj, out long p_radius)
        {
            // A piece's sphere centre is moved into world space by its pose; without a piece, the
            // value returned by GetBounds is used as the radius.
            int piece = FindDebrisPiece(p_obj);
            if (piece >= 0)
            {
                ref DebrisPiece pieceData = ref g_debrisPieces[piece];
                p_radius = pieceData.m_radius;
                return pieceData.m_position + Rotate(pieceData.m_rotation, pieceData.m_center);
            }
            float h = p_obj.GetBounds(out UnityEngine.Vector3 center);
            p_radius = Demech2.Fixed.FromFloatL(h);
            return FixVec.FromFloat(center);
        }

        public static void ExplodeChunk(int p_index)
        {
            // p_index must lie in 0..127; DamageChunk checks this before calling.
            ref DebrisChunk chunk = ref g_debrisChunks[p_index];
            ISceneObject obj = chunk.m_obj;
            if (obj == null)
                return;

            FixVec center = CenterOf(obj, out _);
            Effects.SpawnExplosion(-2, 7, center, center); // kind 7

            HideDebrisObj(obj);
            chunk.m_callback?.Invoke(obj);
            int piece = FindDebrisPiece(obj);
            if (piece != -1)
                ResetDebrisPiece(piece);
            // Writing through the ref frees the chunk slot itself.
            chunk = default;
        }

        public static void DamageChunk(int p_index, long p_damage)
        {
            // Out-of-range or inactive slots are ignored, so a stale Shape.Owner does no harm.
            if (p_index < 0 || p_index >= Count || !g_debrisChunks[p_index].m_active)
                return;

            g_debrisChunks[p_index].m_health -= p_damage;
            if (g_debrisChunks[p_index].m_health < 0L)
                ExplodeChunk(p_index);
        }

        public static void DamageChunksInRadius(FixVec p_center, long p_radius, long p_damage)
        {
            // Walks from 127 down to 0 over copies of the slots. Damage is scaled by delta time,
            // so 65536 with a delta of 2 removes 131072 from health.
            for (int i = Count; i-- > 0;)
            {
                DebrisChunk chunk = g_debrisChunks[i];
                if (!chunk.m_active || chunk.m_obj == null)
                    continue;
                FixVec center = CenterOf(chunk.m_obj, out long chunkRadius);
                // A sphere-overlap test: the distance between centres is compared to the sum of
                // the two radii.
                if (!InRadius.IsWithinRadius(center - p_center, chunkRadius + p_radius))
                    continue;
                DamageChunk(i, (p_damage * Clock.g_deltaTime));
            }
        }

        /// <summary>
        /// Only the first matching chunk slot is cleared, and its stored callback is not run;
        /// p_callback is run instead.
        /// </summary>
        public static void RemoveChunk(ISceneObject p_obj, Action<ISceneObject> p_callback)
        {
            if (p_obj == null)
                return;
            for (int i = 0; i < Count; i++)
            {
                if (g_debrisChunks[i].m_obj == p_obj)
                {
                    g_debrisChunks[i] = default;
                    break;
                }
            }
            DisposeDebris(p_obj, p_callback);
        }

        public static void HideDebrisObj(ISceneObject p_obj)
        {
            if (p_obj == null)
                return;
            // Collision is disabled as well, so a hidden chunk can no longer be hit.
            p_obj.Show(false);

            Shape shape = p_obj.Shape;
            if (shape != null)
                ShapeCollision.DisableShapeCollision(shape);
        }

        public static void ZeroChunx()
        {
            // Each stored callback is invoked once, then every chunk slot is cleared, followed by
            // every piece slot; objects are not hidden here.
            for (int i = 0; i < Count; i++)
            {
                ISceneObject obj = g_debrisChunks[i].m_obj;
                if (obj != null)
                    g_debrisChunks[i].m_callback?.Invoke(obj);
                g_debrisChunks[i] = default;
            }
            for (int i = 0; i < Count; i++)
            {
                ResetDebrisPiece(i);
            }
            g_debrisCount = 0;
        }

        public static void ResetDebrisPiece(int p_index)
        {
            g_debrisPieces[p_index] = default;
        }

        public static int FindDebrisPiece(ISceneObject p_obj)
        {
            for (int i = 0; i < Count; i++)
            {
                // A null argument matches the first free slot, because free slots hold a null
                // m_obj.
                if (g_debrisPieces[i].m_obj == p_obj)
                    return i;
            }
            return -1;
        }

        public static void PushDebrisPiece(int p_index, FixVec p_push)
        {
            ref DebrisPiece piece = ref g_debrisPieces[p_index];
            if (piece.m_obj == null)
                return;

            // A zero-length push leaves the piece untouched.
            long pushStrength = p_push.ApproxLength;
            if (pushStrength == 0L)
                return;

            ThrowDebrisPiece(p_index);

            long currentSpeed = piece.m_velocity.ApproxLength;
            // The random throw is shrunk by the ratio of twice the push to its speed, so a light
            // push is not outweighed by a full-speed throw before the push itself is added.
            if (pushStrength < currentSpeed)
            {
                long halfPush = Demech2.Fixed.Div16L((pushStrength * 2L), currentSpeed);
                piece.m_velocity = piece.m_velocity.Mul(halfPush);
            }
            piece.m_velocity += p_push;
        }

        public static void UpdateDebris()
        {
            for (int i = 0; i < Count; i++)
            {
                if (g_debrisPieces[i].m_obj != null)
                    UpdateDebrisPiece(i);
            }

            for (int iChunk = 0; iChunk < Count; iChunk++)
            {
                if (g_debrisChunks[iChunk].m_active)
                {
                    // A chunk expires once its age exceeds ChunkLifetime, unless the local mech is
                    // lost on a non-rules host, in which case it stays.
                    if (Clock.g_currentClock - g_debrisChunks[iChunk].m_startTime
                        > ChunkLifetime)
                    {
                        // once the local mech is lost, only a rules host
                        // expires chunks
                        if (!Debris.g_localMechLost || Host.Net.NetRules)
                        {
                            DisposeDebris(g_debrisChunks[iChunk].m_obj,
                                g_debrisChunks[iChunk].m_callback);
                            g_debrisChunks[iChunk] = default;
                        }
                    }
                }
            }
        }

        private static void UpdateDebrisPiece(int p_index)
        {
            // Integrates the bottom of the bounding sphere (centre Y minus half the radius)
            // against the terrain height there, using 0 when there is no terrain.
            ref DebrisPiece piece = ref g_debrisPieces[p_index];

            long frameDelta = Clock.g_deltaTime;
            FixVec worldCenter = piece.m_position
                + Rotate(piece.m_rotation, piece.m_center);
            long bottom = worldCenter.Y - (piece.m_radius / 2);
            long groundY = SimMain.g_terrain != null ? SimMain.g_terrain.GetTerrainHeight(
                new FixVec(worldCenter.X, bottom, worldCenter.Z)) : 0L;

            bool expired = false;
            bool hidePiece = false;
            long nextY = bottom;
            long verticalVelocity = piece.m_velocity.Y;
            bool movingUp = verticalVelocity > 0L;
            long verticalStep = frameDelta * piece.m_acceleration;
            // Constant-acceleration step: nextY = bottom + (v + a*dt/2)*dt.
            nextY += ((verticalStep / 2) + verticalVelocity) * frameDelta;
            verticalVelocity += verticalStep;
            // Landing is tested only while falling and at or below the ground.
            if (verticalVelocity <= 0L && nextY <= groundY)
            {
                // A piece that was moving up at the start of the frame and has landed is hidden
                // and expired.
                if (movingUp)
                {
                    hidePiece = true;
                    expired = true;
                }
                // A slow landing ends the piece. From -30000 at delta 1, v becomes -31940, which
                // is above -36207, so the piece expires. From -50000, v becomes -51940 and bounces
                // to 12985, or to 6492 on a coin flip.
                if (verticalVelocity > -36207L)
                    expired = true;

                nextY = groundY;
                verticalVelocity = -(verticalVelocity / 4);
                if (SimRandom.RandomIntBelow(2) != 0)
                {
                    verticalVelocity /= 2;
                    piece.m_velocity.X = -(piece.m_velocity.X / 2);
                    piece.m_velocity.Z = -(piece.m_velocity.Z / 2);
                }
                piece.m_spin = new FixVec(
                    -(piece.m_spin.X / 2),
                    -(piece.m_spin.Y / 2),
                    -(piece.m_spin.Z / 2));
            }
            piece.m_velocity.Y = verticalVelocity;

            // Y moves by the change in the bottom's height, so the ground snap carries over into
            // the position.
            piece.m_position += new FixVec(
                piece.m_velocity.X * frameDelta,
                nextY - bottom,
                piece.m_velocity.Z * frameDelta);

            // The per-frame Euler increment, spin times delta, is composed onto the current
            // rotation.
            piece.m_rotation = SimRotation.Multiply(piece.m_rotation,
                SimRotation.Euler(piece.m_spin.X * frameDelta,
                    piece.m_spin.Y * frameDelta,
                    piece.m_spin.Z * frameDelta));
            if (hidePiece)
                HideDebrisObj(piece.m_obj);
            Show(ref piece);
            if (expired)
            {
                // The slot is cleared after the last Show, so an expired piece stays drawn at its
                // final pose.
                g_debrisCount--;
                ResetDebrisPiece(p_index);
            }
        }

        // rotates by the 3x3 pose rows, each shifted down 14 bits
        // before the 16.16 multiply
        private static FixVec Rotate(long[] p_rows, FixVec p_v)
        {
            // Each entry shifted 14 bits and each product shifted 16 bits amounts to 30 fraction
            // bits, so an entry of 1<<30 maps v to itself; a null matrix returns v unchanged.
            long R(int i) => p_rows[i] >> 14;
            if (p_rows == null)
                return p_v;
            return new FixVec(
                (R(0) * p_v.X + R(1) * p_v.Y + R(2) * p_v.Z) >> 16,
                (R(3) * p_v.X + R(4) * p_v.Y + R(5) * p_v.Z) >> 16,
                (R(6) * p_v.X + R(7) * p_v.Y + R(8) * p_v.Z) >> 16);
        }

        private static void Show(ref DebrisPiece p_piece)
        {
            ISceneObject obj = p_piece.m_obj;
            // A piece is posed only once it has a rotation.
            if (obj == null || p_piece.m_rotation == null)
                return;
            UnityEngine.Quaternion rotation = SimRotation.ToQuaternion(p_piece.m_rotation);

            // node parts are posed through their node; anything else
            // through its own rotation and position
            if (obj.SetNodePose(p_piece.m_position, p_piece.m_rotation, rotation))
                return;
            // Used when SetNodePose declines.
            obj.SetRotation(rotation);
            obj.SetPosition(p_piece.m_position.ToFloat());
        }
    }
}
