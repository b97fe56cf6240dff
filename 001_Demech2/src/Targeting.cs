/*
 * Chooses and checks the target of a mech and fills its target info. A target is one int: the
 * class in the 0xF00 bits, the index in the low byte, and the None bit marks a lost target.
 * CycleTarget steps across pieces, things and nav points through TargetGamePiece, TargetGameThing
 * and TargetNavPoint; each returns 1 after SetInfo fills position, heading, range, distance and
 * pitch from GetBearingAndRange, or a negative code. UpdateTarget rechecks the current target,
 * marks nav points reached and handles the inspect key. TargetAtReticle and TargetNearestEnemy set
 * a target, then confirm it with UpdateTarget and put the old one back when that fails.
 */
using UnityEngine;
using Math = System.Math;

namespace Demech2
{
    // The pilot's targeting computer: what the reticle can lock onto and what the target
    // panel shows.
    public static class Targeting
    {
        // Nothing farther away than this counts as a target
        private const int MaxRange = 175000;

        // Result of the last inspect
        public static int g_inspectResult;

        /// <summary>
        /// The last inspect result other than NoTarget, set only for the local mech and, unlike
        /// g_inspectResult, not reset on each update.
        /// </summary>
        public static int s_inspectShown;

        // ------------------------------------------------------------------------

        public static void CycleTarget(Mech p_mech, int p_step, int p_flags)
        {
            World world = SimMain.g_world;
            if (world == null || p_mech == null)
            {
                return;
            }

            bool found_target = false;
            if (p_mech.IsPilot)
            {
                // Cycling turns off reticle mode for pilots, which brings back the hidden,
                // shut-down and detection checks in the Target methods.
                p_mech.m_reticleTargeting = false;
            }
            int current = p_mech.m_targetInfo.m_target;
            int target_class = current & (int)TargetClass.Mask;
            int target_index = current & 0xFF;

            // With step 0 or a lost target the search restarts forward from piece 0; otherwise it
            // starts one step past the current index.
            if (p_step == 0 || (current & (int)TargetClass.None) != 0)
            {
                // We didn't have a target (or it was cycling away), start out
                // looking for the first game piece
                target_class = (int)TargetClass.Piece;
                target_index = 0;
                p_step = 1;
            }
            else
            {
                target_index += p_step;
            }

            // count the obejcts, so we don't cycle forever
            int objects_count = world.m_players.Count + world.m_navs.Count + world.m_gameThings.Count + 3;
            int objects_searched = 0;
            // -1 (before the start) moves to the end of the previous class, -2 (past the end) to
            // the start of the next, and any other negative code steps on. Forward order is Piece,
            // Thing, NavPoint, Piece. With step 1, target Piece|5 and six players, index 6 returns
            // -2 and the search moves to Thing 0.
            while (objects_searched++ < objects_count && !found_target)
            {
                int find_result;
                switch (target_class)
                {
                    case (int)TargetClass.NavPoint:
                        find_result = TargetNavPoint(p_mech, target_index, p_flags);
                        if (find_result == -1)
                        {
                            // try the things
                            target_index = world.m_gameThings.Count - 1;
                            target_class = (int)TargetClass.Thing;
                        }
                        else if (find_result == -2)
                        {
                            // try the mechs
                            target_index = 0;
                            target_class = (int)TargetClass.Piece;
                        }
                        else if (find_result == 1)
                        {
                            found_target = true;
                        }
                        else
                        {
                            target_index += p_step;
                        }
                        break;
                    case (int)TargetClass.Piece:
                        find_result = TargetGamePiece(p_mech, target_index, p_flags);
                        if (find_result == -1)
                        {
                            // try the nav points
                            target_index = world.m_navs.Count - 1;
                            target_class = (int)TargetClass.NavPoint;
                        }
                        else if (find_result == -2)
                        {
                            // try the things
                            target_index = 0;
                            target_class = (int)TargetClass.Thing;
                        }
                        else if (find_result == 1)
                        {
                            found_target = true;
                        }
                        else
                        {
                            target_index += p_step;
                        }
                        break;
                    case (int)TargetClass.Thing:
                        find_result = TargetGameThing(p_mech, target_index, p_flags);
                        if (find_result == -1)
                        {
                            // try the mechs
                            target_index = world.m_players.Count - 1;
                            target_class = (int)TargetClass.Piece;
                        }
                        else if (find_result == -2)
                        {
                            // try the nav points
                            target_index = 0;
                            target_class = (int)TargetClass.NavPoint;
                        }
                        else if (find_result == 1)
                        {
                            found_target = true;
                        }
                        else
                        {
                            target_index += p_step;
                        }
                        break;
                    default:
                        // anything else, start at the game pieces
                        target_index = 0;
                        target_class = (int)TargetClass.Piece;
                        break;
                }
            }
            if (found_target)
            {
                // Stores class and index together; position and range were already filled by the
                // Target method that succeeded.
                p_mech.m_targetInfo.m_target = target_class | target_index;
                if (target_class == (int)TargetClass.NavPoint)
                {
                    // route the autopilot to the new nav point
                    Host.Mechs.RouteNavTargeted(p_mech, target_index);
                }
            }
            else
            {
                // No target found
                p_mech.m_targetInfo.m_target |= (int)TargetClass.None;
            }
            // Runs with the final class, even when nothing was found; an engaged autopilot gets
            // its steering input set to 1.
            if (Host.Mechs.AutopilotDrops(p_mech, target_class))
            {
                if (p_mech.m_autopilot != 0)
                {
                    p_mech.m_steering["mech.autopilot"] = 1;
                }
            }
        }

        // Aim the target info at a point
        private static void SetInfo(Mech p_mech, Vector3Int p_at)
        {
            // Range takes the length out-parameter and distance the distance out-parameter, both
            // in map units.
            GetBearingAndRange(
                p_at - p_mech.ObjectPosition,
                out var heading, out var length, out var distance, out var pitch);
            var info = p_mech.m_targetInfo;
            info.m_position = p_at;
            info.m_heading = heading;
            info.m_range = length;
            info.m_distance = distance;
            info.m_pitch = pitch;
        }

        // 1 when the target is taken, negative codes say why not
        public static int TargetNavPoint(Mech p_mech, int p_nav, int p_flags)
        {
            // Codes: -1 before the start, -2 past the end, -9 the flags exclude nav points, -3
            // unused slot, -4 not flagged while MatchFlags is set, -6 wrong owner or team.
            World world = SimMain.g_world;
            if (p_nav < 0)
            {
                return -1;
            }
            if (p_nav >= world.m_navs.Count)
            {
                return -2;
            }
            if ((p_flags & (int)(CycleFlags.Piece | CycleFlags.Thing | CycleFlags.Objects)) != 0)
            {
                return -9;
            }
            NavPoint nav = world.m_navs[p_nav];
            if (nav.m_used == 0)
            {
                return -3;
            }
            if ((p_flags & (int)CycleFlags.MatchFlags) != 0 && (nav.m_flags & (int)NavFlags.TargetFlagged) == 0)
            {
                return -4;
            }
            // A personal nav point must belong to this mech's piece code; a non-personal one is
            // refused when Owned is asked for.
            if ((nav.m_flags & (int)NavFlags.Personal) != 0)
            {
                if (nav.m_owner != (p_mech.m_player.m_index | (int)TargetClass.Piece))
                {
                    return -6;
                }
            }
            else if ((p_flags & (int)CycleFlags.Owned) != 0)
            {
                return -6;
            }
            if (p_mech.m_player.m_team != nav.m_team)
            {
                return -6;
            }
            // A nav point tied to an object takes the object's current position on every check.
            if (nav.m_obj != null)
            {
                // Update the location from the object
                nav.m_position = NodeUnits(nav.m_obj);
            }
            SetInfo(p_mech, nav.m_position);
            // Runs on each success, including UpdateTarget's rechecks.
            Host.Mechs.RouteNavPlaced(p_mech);
            return 1;
        }

        public static int TargetGamePiece(Mech p_mech, int p_index, int p_flags)
        {
            World world = SimMain.g_world;
            if (p_index < 0)
            {
                return -1;
            }
            if (p_index >= world.m_players.Count)
            {
                return -2;
            }
            if ((p_flags & (int)(CycleFlags.NavPoint | CycleFlags.Thing | CycleFlags.Static)) != 0)
            {
                return -9;
            }
            bool is_human = p_mech.IsPilot;
            Player player = world.m_players[p_index];
            // The hidden, detection and range checks below apply only to pilots outside reticle
            // mode, and the mask check only to pilots; AI mechs skip them.
            if (!p_mech.m_reticleTargeting && Host.World.HiddenShutDown(player) && is_human)
            {
                return -3;
            }
            if ((player.m_flags & ((int)PlayerFlags.TeamRemoved | (int)PlayerFlags.Surrendered)) != 0)
            {
                return -3;
            }
            if (player.m_index == p_mech.m_player.m_index)
            {
                return -3;
            }
            if ((p_flags & (int)CycleFlags.MatchFlags) != 0 && (player.m_flags & (int)PlayerFlags.TargetFlagged) == 0)
            {
                return -4;
            }
            // Friendly needs side 0 and Enemy needs side 1 from SideOf.
            if ((p_flags & (int)CycleFlags.Friendly) != 0 && SimMain.SideOf(p_mech.m_player.m_index, p_index) != 0)
            {
                return -9;
            }
            if ((p_flags & (int)CycleFlags.Enemy) != 0 && SimMain.SideOf(p_mech.m_player.m_index, p_index) != 1)
            {
                return -9;
            }
            // What you can see / can see you
            if (!p_mech.m_reticleTargeting && (player.m_flags & ((int)PlayerFlags.Detected | (int)PlayerFlags.NoRangeLimit)) == 0 && is_human)
            {
                return -5;
            }
            if ((player.m_flags & (int)PlayerFlags.TargetMasked) != 0 && is_human)
            {
                return -5;
            }
            Mech tgt_mech = player.m_mech;
            // -8 covers a piece with no mech or no root shape.
            if (tgt_mech == null || tgt_mech.m_host.RootShape == null)
            {
                return -8;
            }
            Vector3Int tgt_pos = tgt_mech.ObjectPosition;
            GetBearingAndRange(
                tgt_pos - p_mech.ObjectPosition,
                out var heading, out var length, out var distance, out var pitch);
            // The limit is tested against the length out-parameter, the figure that SetInfo stores
            // as range; NoRangeLimit lifts it.
            if (((player.m_flags & (int)PlayerFlags.NoRangeLimit) == 0) && length > MaxRange && is_human)
            {
                return -7;
            }
            SetInfo(p_mech, tgt_pos);
            return 1;
        }

        public static int TargetGameThing(Mech p_mech, int p_index, int p_flags)
        {
            World world = SimMain.g_world;
            if (p_index < 0)
            {
                return -1;
            }
            if (p_index >= world.m_gameThings.Count)
            {
                return -2;
            }
            // Routable, like NavPoint or Piece, keeps things out of the search.
            if ((p_flags & (int)(CycleFlags.NavPoint | CycleFlags.Piece | CycleFlags.Routable)) != 0)
            {
                return -9;
            }
            bool is_human = p_mech.IsPilot;
            GameThing thing = world.m_gameThings[p_index];
            if ((thing.m_flags & (int)ThingFlags.TeamRemoved) != 0)
            {
                return -3;
            }
            if ((p_flags & (int)CycleFlags.Friendly) != 0 && SimMain.ThingSideOf(p_mech.m_player.m_index, p_index) != 0)
            {
                return -9;
            }
            if ((p_flags & (int)CycleFlags.Enemy) != 0 && SimMain.ThingSideOf(p_mech.m_player.m_index, p_index) != 1)
            {
                return -9;
            }
            if (!p_mech.m_reticleTargeting && (thing.m_flags & ((int)ThingFlags.Detected | (int)ThingFlags.NoRangeLimit)) == 0 && is_human)
            {
                return -5;
            }
            if ((thing.m_flags & (int)ThingFlags.TargetMasked) != 0 && is_human)
            {
                return -5;
            }
            if (Host.World.ThingShape(p_index) == null)
            {
                return -8;
            }
            // A thing must be standing; its position comes back from ThingStanding.
            if (!Host.World.ThingStanding(p_index, out var thing_pos))
            {
                return -8;
            }
            GetBearingAndRange(
                thing_pos - p_mech.ObjectPosition,
                out var heading, out var length, out var distance, out var pitch);
            if (((thing.m_flags & (int)ThingFlags.NoRangeLimit) == 0) && length > MaxRange && is_human)
            {
                return -7;
            }
            SetInfo(p_mech, thing_pos);
            return 1;
        }

        // Double check to see that the target is still valid
        public static bool UpdateTarget(Mech p_mech)
        {
            World world = SimMain.g_world;
            if (world == null)
            {
                return false;
            }
            // Assume not valid to see if we can find another target
            bool updated = true;
            bool local = p_mech.IsLocal;
            // Rechecked with no cycle flags, so only the target's own state counts; a passing
            // check also refreshes the target info.
            int target_index = p_mech.m_targetInfo.m_target & 0xFF;
            int target_class = p_mech.m_targetInfo.m_target & 0xF00;

            switch (target_class)
            {
                case (int)TargetClass.Piece:
                    if (TargetGamePiece(p_mech, target_index, (int)CycleFlags.None) >= 0)
                    {
                        // Target is still good
                        updated = false;
                    }
                    break;
                case (int)TargetClass.Thing:
                    if (TargetGameThing(p_mech, target_index, (int)CycleFlags.None) >= 0)
                    {
                        // ditto
                        updated = false;
                    }
                    break;
                case (int)TargetClass.NavPoint:
                    if (TargetNavPoint(p_mech, target_index, (int)CycleFlags.None) >= 0)
                    {
                        // ditto
                        updated = false;
                        NavPoint nav = world.m_navs[target_index];
                        // A local mech reaches a nav point once its distance falls inside the nav
                        // radius, unless autopilot is in mode 1.
                        if (local && nav.m_radius > p_mech.m_targetInfo.m_distance && p_mech.m_autopilot != 1)
                        {
                            // Only the first reach sets the flag, records the team bit and plays
                            // the sound.
                            if ((nav.m_flags & (int)NavFlags.Reached) == 0)
                            {
                                nav.m_flags |= (int)NavFlags.Reached;
                                nav.m_teamsReached |= 1 << p_mech.m_player.m_team;
                                CockpitSound.PlaySoundEffect(Host.Anim.MapSoundId(231), 100, 64, 5, 80);
                            }
                            // Every update inside the radius moves on to the next nav point of any
                            // owner.
                            CycleNavTarget(p_mech, 1, false);
                        }
                    }
                    break;
            }
            if (updated)
            {
                // A class other than the three above also ends here as lost.
                p_mech.m_targetInfo.m_target |= (int)TargetClass.None;
                return false;
            }

            // Reset on each valid update, so g_inspectResult holds a result only on the update
            // when the key was pressed.
            if (local)
            {
                g_inspectResult = (int)InspectResult.NoTarget;
            }

            // The inspect
            if (p_mech.m_steering.Pressed("lock.inspect"))
            {
                // The press is consumed so that one press inspects once.
                p_mech.m_steering["lock.inspect"] = 0;
                int bit = 1 << p_mech.m_player.m_team;
                if (target_class == (int)TargetClass.Piece)
                {
                    Mech target = SimMain.MechOf(target_index);
                    if (target == null)
                    {
                        return true;
                    }
                    // Each team can inspect a piece once; its bit in m_inspectedBy records that.
                    if ((target.m_inspectedBy & bit) == 0)
                    {
                        // In range when the distance is less than the piece radius plus 20000.
                        if (target.m_radius + 20000 > p_mech.m_targetInfo.m_distance)
                        {
                            if (local)
                            {
                                g_inspectResult = (int)InspectResult.OK;
                            }
                            target.m_player.m_flags |= (int)PlayerFlags.TargetInspectable;
                            target.m_inspectedBy |= bit;
                        }
                        else if (local)
                        {
                            g_inspectResult = (int)InspectResult.TooFar;
                        }
                    }
                    else if (local)
                    {
                        g_inspectResult = (int)InspectResult.AlreadyDone;
                    }
                }
                else if (target_class == (int)TargetClass.Thing)
                {
                    GameThing target = world.m_gameThings[target_index];
                    // Things keep the inspecting teams in m_teamsReached.
                    if ((target.m_teamsReached & bit) == 0)
                    {
                        // 1310720000 is 20000 << 16, so this is the same margin as for pieces,
                        // with the thing radius kept in 16.16 fixed point.
                        if (target.m_radius + 1310720000L > ((long)p_mech.m_targetInfo.m_distance << 16))
                        {
                            if (local)
                            {
                                g_inspectResult = (int)InspectResult.OK;
                            }
                            target.m_flags |= (int)ThingFlags.TargetInspectable;
                            target.m_teamsReached |= bit;
                        }
                        else if (local)
                        {
                            g_inspectResult = (int)InspectResult.TooFar;
                        }
                    }
                    else if (local)
                    {
                        g_inspectResult = (int)InspectResult.AlreadyDone;
                    }
                }
                if (local && g_inspectResult != (int)InspectResult.NoTarget)
                {
                    s_inspectShown = g_inspectResult;
                }
            }
            return true;
        }

        // Target whatever is under the reticle
        public static void TargetAtReticle(Mech mech)
        {
            if (mech == null)
            {
                return;
            }
            int new_target = -1;
            // Remembers whether autopilot was in mode 1 so it can be restored if the new target
            // fails.
            bool autopilot = mech.m_autopilot == 1;
            int old_target = mech.m_targetInfo.m_target;
            Shape aimed = mech.m_aimedShape;
            if (aimed != null)
            {
                // Dynamic shapes are pieces and data shapes are things, indexed by the shape's
                // Owner; the checks use no cycle flags.
                if ((aimed.Kind & (int)ShapeKind.Dynamic) != 0)
                {
                    if (TargetGamePiece(mech, aimed.Owner, 0) >= 0)
                    {
                        new_target = aimed.Owner | (int)TargetClass.Piece;
                    }
                }
                else if ((aimed.Kind & (int)ShapeKind.Data) != 0 && TargetGameThing(mech, aimed.Owner, 0) >= 0)
                {
                    new_target = aimed.Owner | (int)TargetClass.Thing;
                }
                // Nothing changes when the aimed object is already the target.
                if (new_target != -1 && mech.m_targetInfo.m_target != new_target)
                {
                    mech.m_targetInfo.m_target = new_target;
                    if (mech.m_autopilot != 0 && Host.Mechs.AutopilotDrops(mech, -1))
                    {
                        mech.m_steering["mech.autopilot"] = 1;
                    }
                    // UpdateTarget fills the target info; on failure the old target comes back and
                    // autopilot is returned to mode 1.
                    if (!UpdateTarget(mech))
                    {
                        // it didn't pass the target check after all, put the old one back
                        mech.m_targetInfo.m_target = old_target;
                        if (autopilot)
                        {
                            mech.m_steering["mech.autopilot"] = 0;
                            mech.m_autopilot = 1;
                        }
                    }
                }
            }
            // Reticle mode is set even when nothing was aimed at, which loosens later checks for
            // pilots.
            mech.m_reticleTargeting = true;
        }

        // An object's position in map units, rounded from 16.16 fixed point
        private static Vector3Int NodeUnits(Transform p_node)
        {
            // Adding 0x8000 before the shift rounds to the nearest unit: 0x18000 gives 2 and
            // -0x18000 gives -1.
            FixVec pos = Host.Anim.GetObjPosition(p_node);
            return new Vector3Int(
                (int)((pos.X + 0x8000L) >> 16),
                (int)((pos.Y + 0x8000L) >> 16),
                (int)((pos.Z + 0x8000L) >> 16));
        }

        // Bearing and pitch for the ring at the bottom of the screen,
        // range and straight-line distance for the target panel
        public static void GetBearingAndRange(
            Vector3Int p_d, 
            out int p_heading, 
            out int p_length, 
            out int p_distance, 
            out int p_pitch)
        {
            // Heading comes from the x and z components only.
            p_heading = Fixed.Heading(p_d.x, p_d.z);
            long length;
                // Divides by the sine or cosine of the heading for the larger horizontal
                // component, so the divisor is not the near-zero one. If Cos(p_heading) is 65536
                // and p_d.z is 100, length is 100 << 16, the horizontal length in 16.16.
                if (Math.Abs((long)p_d.x) > Math.Abs((long)p_d.z))
                {
                    int x_pitch = Fixed.Sin(p_heading);
                    length = (x_pitch != 0) ? (((long)p_d.x) << 32) / x_pitch : 0;
                }
                else
                {
                    int z_pitch = Fixed.Cos(p_heading);
                    length = (z_pitch != 0) ? (((long)p_d.z) << 32) / z_pitch : 0;
                }
                // Pitch comes from the height against the horizontal length, and dividing that
                // length by the cosine of the pitch gives the straight-line figure.
                p_pitch = Fixed.Heading(((long)p_d.y) << 16, length);
                int length_div = Fixed.Cos(p_pitch);
                long distance = (length_div != 0) ? Fixed.Div16L(length, length_div) : 0;
                // p_length gets the straight-line figure and p_distance the horizontal one; a zero
                // divisor gives 0.
                p_length = (int)(distance / 65536);          // map units
                p_distance = (int)(length / 65536);          // map units

        }

        public static void CycleNavTarget(Mech p_mech, int p_step, bool p_ownOnly)
        {
            // The NavPoint flag makes pieces and things refuse; Owned keeps only personal nav
            // points that belong to this mech.
            CycleTarget(p_mech, p_step, (int)CycleFlags.NavPoint | (p_ownOnly ? (int)CycleFlags.Owned : 0));
        }

        public static void CycleGameThingTarget(Mech p_mech, int p_step)
        {
            // The Thing flag makes nav points and pieces refuse.
            CycleTarget(p_mech, p_step, (int)CycleFlags.Thing);
        }

        public static void CycleGamePieceTarget(Mech p_mech, int p_step)
        {
            // The Piece flag makes nav points and things refuse.
            CycleTarget(p_mech, p_step, (int)CycleFlags.Piece);
        }

        public static void CycleFriendlyTarget(Mech p_mech, int p_step)
        {
            // Objects keeps nav points out, and Friendly keeps only side 0.
            CycleTarget(p_mech, p_step, (int)(CycleFlags.Objects | CycleFlags.Friendly));
        }

        /// <summary>
        /// Enemy keeps only pieces and things on side 1.
        /// </summary>
        public static void CycleEnemyTarget(Mech p_mech, int p_step)
        {
            CycleTarget(p_mech, p_step, (int)(CycleFlags.Objects | CycleFlags.Enemy));
        }

        public static void TargetNearestEnemy(Mech mech)
        {
            if (mech == null)
            {
                return;
            }
            // below holds the current candidate, above the closest so far (-1 for none).
            int found_target_and_how_cannot_reach_below = 0;
            int found_target_and_how_cannot_reach_above = -1;
            int closest_range = int.MaxValue;
            bool autopilot = (mech.m_autopilot == 1);
            int old_target = mech.m_targetInfo.m_target;
            // Step 0 starts from piece 0, so every enemy is visited from the start.
            CycleEnemyTarget(mech, 0);
            // Ends when the cycle comes back to the closest target without a new one replacing it.
            // For enemies A at 500, B at 300 and C at 800, A then B are recorded and C is skipped;
            // A leaves below unequal, and B then matches above and ends the loop.
            while (found_target_and_how_cannot_reach_above != found_target_and_how_cannot_reach_below)
            {
                found_target_and_how_cannot_reach_below = mech.m_targetInfo.m_target;
                if ((found_target_and_how_cannot_reach_below & (int)TargetClass.None) != 0)
                {
                    // Okay, we're done.
                    break;
                }
                int range = mech.m_targetInfo.m_range;
                if (range < closest_range)
                {
                    found_target_and_how_cannot_reach_above = found_target_and_how_cannot_reach_below;
                    closest_range = range;
                    // below is cleared so the loop does not end on the new best itself.
                    found_target_and_how_cannot_reach_below = 0;
                }
                CycleEnemyTarget(mech, 1);
            }
            // Nothing found, or the closest beyond MaxRange, restores the old target and, if
            // autopilot was in mode 1, sets its steering input to 0.
            if (found_target_and_how_cannot_reach_above == -1 || closest_range > MaxRange)
            {
                mech.m_targetInfo.m_target = old_target;
                if (autopilot)
                {
                    mech.m_steering["mech.autopilot"] = 0;
                }
            }
            else
            {
                // UpdateTarget fills the target info for the chosen enemy; on failure the old
                // target comes back.
                mech.m_targetInfo.m_target = found_target_and_how_cannot_reach_above;
                if (!UpdateTarget(mech))
                {
                    mech.m_targetInfo.m_target = old_target;
                    if (autopilot)
                    {
                        mech.m_steering["mech.autopilot"] = 0;
                    }
                }
            }
        }
    }
}
