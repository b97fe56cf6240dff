using System;
using System.Collections.Generic;
using Demech2;
using MWImporter;
using UnityEngine;
using SoundConfig = Demech2.Audio;

// A weapons-based sports match. The host simulates the ball, the status
// events and the announcer cues; clients mirror the host's messages and
// extrapolate the ball between them.
public sealed class SoccerMatch : MonoBehaviour
{
    // the ball's model: the round shape, with the pole shape under it
    private const string BallShape = "S_1TRGTA";

    // match ticks in one second
    private const int StatusTicks = 181;

    // the default stand-in for the ball's radius, until the field or the
    // measured model supplies one
    private const float DefaultRadius = 300f;

    // the cap on the ball's speed
    private const float MaxSpeed = 20000f;

    // the event packets' kinds
    private const int EventStatus = 0;
    private const int EventCue = 6;
    private const int EventOver = 4;

    // the match's state machine
    private const int PhaseIntro = 0;
    private const int PhasePlaying = 1;
    private const int PhaseSequence = 2;
    private const int PhaseOver = 3;

    private const int NoTeam = 255;

    // the announcer's cues (indices into CueClips)
    private const int CueBeginsIn = 0;
    private const int CueBegin = 6;
    private const int CueResetting = 7;
    private const int CueTeamAScores = 8;

    private static SoccerMatch s_instance;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
        if (ball != null) Destroy(ball.gameObject);
    }

    // the terrain's height under a point (0 where there is no terrain)
    private static float Ground(Vector3 p_at)
    {
        return SimMain.g_terrain == null ? 0f : SimMain.g_terrain.GetTerrainHeight(p_at);
    }

    // where kickoff puts the ball: above the field's spawn point, resting
    // on its ground
    private Vector3 SpawnPoint()
    {
        Vector3 l_at = new Vector3(field.spawnX, 0f, field.spawnZ);
        l_at.y = Ground(l_at) + field.spawnHeight + radius;
        return l_at;
    }

    // each match step: the host runs the ball's physics, the status events
    // and the cues; a client mirrors it from the host's messages
    public static void Step()
    {
        if (s_instance == null || !NetMatchDriver.Started) return;
        if (NetMatchDriver.Hosting) s_instance.HostStep();
        else                        s_instance.ClientStep();
    }

    private void ClientStep()
    {
        if (phase == PhasePlaying) ticksLeft -= SimClock.Delta;

        int l_step = NetMatchDriver.StepCount;

        RollBack(l_step);
        MechSample[] l_mechs = SampleMechs();
        if (phase == PhasePlaying || phase == PhaseSequence)
        {
            MoveBall(SimClock.Delta / (float)StatusTicks);
            PushByMechs(l_mechs);
        }
        // The mech samples are stored with the ball so a rollback replays the pushes against the
        // mechs as they stood then, not as they stand now.
        kept[l_step] = (ballAt, ballVelocity, l_mechs);
        // Only the entry exactly KeepSteps old is dropped, so the history stays bounded only while
        // the step count advances one at a time.
        kept.Remove(l_step - KeepSteps);
        drawn.Add((Time.time, ballAt));
    }

    // rolls the client's ball back to the host's answer and re-simulates
    // the kept steps since then up to now; the jump this makes is faded
    // out through the drawn correction unless it is too large
    private void RollBack(int p_step)
    {
        if (pendingAck < 0) return;
        int l_ack = pendingAck;
        pendingAck = -1;
        Vector3 l_was = ballAt;
        ballAt = pendingAt;
        ballVelocity = pendingVelocity;
        // Re-simulation needs a kept sample for the acknowledged step itself; an ack of 0, an ack
        // at or past the current step, or one aged out of the kept window only snaps the ball to
        // the host's state with nothing replayed.
        if (l_ack > 0 && l_ack < p_step && kept.ContainsKey(l_ack))
        {
            // Each replayed step advances 18 ticks of 181, the same length the drawn delay
            // assumes, rather than the live step's own SimClock.Delta.
            float l_dt = 18f / StatusTicks;
            for (int l_s = l_ack + 1; l_s < p_step; l_s++)
            {
                // A gap in the kept history ends the replay there, since every later step would
                // need the mech samples that are missing.
                if (!kept.TryGetValue(l_s, out var l_then)) break;
                if (phase == PhasePlaying || phase == PhaseSequence)
                {
                    MoveBall(l_dt);
                    PushByMechs(l_then.mechs);
                }
                // The replayed states overwrite the kept ones, so a later answer for a newer step
                // replays from corrected history.
                kept[l_s] = (ballAt, ballVelocity, l_then.mechs);
            }
        }
        Vector3 l_away = l_was - ballAt;
        // A jump under eight radii adds to the faded drawn offset; a larger one zeroes it and lets
        // the ball snap. For example, with a 300 radius any jump up to 2400 glides.
        correction = l_away.magnitude < radius * 8f ? correction + l_away : Vector3.zero;
    }

    // every live mech's volume as a capsule: feet at its position, top at
    // its object position
    private static MechSample[] SampleMechs()
    {
        var l_live = new List<MechSample>();
        foreach (MechPilot l_pilot in CombatSession.Mechs)
        {
            if (l_pilot == null) continue;
            l_live.Add(new MechSample
            {
                feet = l_pilot.Sim.Position,
                top = l_pilot.Sim.ObjectPosition,
                velocity = (Vector3)l_pilot.Sim.Velocity * 0.0027618408f,
                radius = l_pilot.Sim.m_radius,
            });
        }
        return l_live.ToArray();
    }

    private void HostStep()
    {
        if (phase == PhaseOver) return;
        if (!introScheduled)
        {
            // the intro: "Game begins in", a pause, a three-second
            // countdown, then the match proper
            introScheduled = true;
            int l_at = Cue(CueBeginsIn, SimClock.Current);
            // The countdown starts after the first clip's length plus half a second, so the lines
            // do not overlap; with no clip found only the half second separates them.
            l_at = Cue(3, l_at + ClipTicks(CueBeginsIn) + HalfSecond);
            l_at = Cue(2, l_at + StatusTicks);
            l_at = Cue(1, l_at + StatusTicks);
            Cue(CueBegin, l_at + StatusTicks);
        }
        RunCues();

        if (phase == PhaseIntro || phase == PhaseOver)
        {
            KeepHostBall();
            return;
        }

        if (phase == PhaseSequence)
        {
            // the resetting sequence: the ball keeps moving while the
            // count runs down
            MoveBall(SimClock.Delta / (float)StatusTicks);
            PushByMechs(SampleMechs());
            KeepHostBall();
            return;
        }

        ticksLeft -= SimClock.Delta;
        if (ticksLeft <= 0)
        {
            ticksLeft = 0;
            EndMatch();
            return;
        }

        Vector3 l_from = ballAt;
        MoveBall(SimClock.Delta / (float)StatusTicks);
        PushByMechs(SampleMechs());
        KeepHostBall();

        int l_goal = CrossedGoal(l_from, ballAt);
        if (l_goal != NoTeam)
        {
            goals[l_goal]++;
            // The reset's "Resetting" waits a second after the goal cue, so the goal call is heard
            // first.
            StartResetSequence(Cue(CueTeamAScores + l_goal, SimClock.Current) + StatusTicks);
            return;
        }

        // a reset as soon as no more than one mech of several stands
        int l_standing = CountStanding(out int l_teamStanding, out bool l_soloDown);
        // Several players with at most one left standing start a reset at once, with no goal and
        // no announcer line.
        if (l_standing >= 2 && l_teamStanding <= 1)
        {
            StartResetSequence(SimClock.Current);
            return;
        }

        // a lone player who is down is stood up again, at most once a
        // second
        if (l_standing == 1 && l_soloDown && SimClock.Current >= soloRespawnAfter)
        {
            soloRespawnAfter = SimClock.Current + StatusTicks;
            NetMatchDriver.SoccerRespawnAll();
        }

        // A status packet goes out when none has been sent for a second; every cue and event
        // packet also restarts this timer.
        if (SimClock.Current - statusSent >= StatusTicks) SendEvent(EventStatus, NoTeam, 0);
    }

    // the ball's roll: gravity, drag, ground friction and bounces, all
    // from the field's data
    private void MoveBall(float p_dt)
    {
        ballVelocity = Vector3.ClampMagnitude(ballVelocity, MaxSpeed);

        // the displacement in substeps of at most one radius, so a hard
        // knock cannot throw the ball clean through a mech in one step
        int l_sub = Mathf.Clamp(
            Mathf.CeilToInt(ballVelocity.magnitude * p_dt / radius), 1, 8);
        float l_dt = p_dt / l_sub;
        for (int l_s = 0; l_s < l_sub; l_s++)
        {
            ballVelocity.y -= field.gravity * l_dt;
            ballVelocity *= Mathf.Max(0f, 1f - field.drag * l_dt);
            ballAt += ballVelocity * l_dt;

            // The terrain height is sampled at the ball's current x and z each substep, so slopes
            // and hills are followed.
            float l_ground = Ground(ballAt);   // THIS point's floor, not THE floor
            if (ballAt.y - radius <= l_ground)
            {
                ballAt.y = l_ground + radius;
                if (ballVelocity.y < 0f)
                    ballVelocity.y = -ballVelocity.y * field.restitution;
                // a bounce too weak to lift off stops riding the surface
                if (ballVelocity.y < 50f) ballVelocity.y = 0f;

                float l_friction = Mathf.Max(0f, 1f - field.friction * l_dt);
                ballVelocity.x *= l_friction;
                ballVelocity.z *= l_friction;
            }

            Bounce(ref ballAt.x, ref ballVelocity.x, field.wallMinX, field.wallMaxX);
            Bounce(ref ballAt.z, ref ballVelocity.z, field.wallMinZ, field.wallMaxZ);
            if (ballAt.y + radius > field.ceiling)
            {
                ballAt.y = field.ceiling - radius;
                // The ceiling always sends the ball downward, whatever the sign its vertical speed
                // had.
                ballVelocity.y = -Mathf.Abs(ballVelocity.y) * field.restitution;
            }
        }
    }

    // the field's invisible walls: the ball bounces off them with the
    // same restitution as everything else
    private void Bounce(ref float p_at, ref float p_velocity, float p_min, float p_max)
    {
        if (p_at - radius < p_min)
        {
            p_at = p_min + radius;
            // Taking the absolute value sends the velocity back inward even when it already
            // pointed inward, so a ball placed outside a wall cannot stick there.
            p_velocity = Mathf.Abs(p_velocity) * field.restitution;
        }
        else if (p_at + radius > p_max)
        {
            p_at = p_max - radius;
            p_velocity = -Mathf.Abs(p_velocity) * field.restitution;
        }
    }

    // the mechs against the ball: capsule against sphere. The overlap is
    // resolved, and the impulse is only a separating one, so a walking
    // mech does not keep paying the same push every step.
    private void PushByMechs(MechSample[] p_mechs)
    {
        foreach (MechSample l_mech in p_mechs)
        {
            Vector3 l_base = l_mech.feet;
            Vector3 l_axis = l_mech.top - l_base;
            // A zero-length axis, with feet and top at one point, makes the capsule a sphere at
            // the feet and avoids dividing by zero.
            float l_q = l_axis.sqrMagnitude == 0f ? 0f
                : Mathf.Clamp01(Vector3.Dot(ballAt - l_base, l_axis) / l_axis.sqrMagnitude);
            Vector3 l_nearest = l_base + l_axis * l_q;

            Vector3 l_away = ballAt - l_nearest;
            float l_range = radius + l_mech.radius;
            float l_distance = l_away.magnitude;
            if (l_distance >= l_range) continue;

            // When the ball's centre sits on the axis there is no direction to push along, so
            // forward is used as a fixed fallback normal.
            Vector3 l_normal = l_distance > 0.01f ? l_away / l_distance : Vector3.forward;
            ballAt = l_nearest + l_normal * l_range;

            // The velocity relative to the mech's own is used, so a mech walking with the ball
            // does not knock it, and an impulse applies only while the ball moves into the mech.
            float l_into = Vector3.Dot(ballVelocity - l_mech.velocity, l_normal);
            if (l_into < 0f)
                ballVelocity -= l_normal * l_into * (1f + field.restitution) * field.mechPush;
        }
    }

    // the team that scored when the ball's move crossed a goal's plane
    // inside its opening, else NoTeam
    private int CrossedGoal(Vector3 p_from, Vector3 p_to)
    {
        if (field.goals == null) return NoTeam;
        foreach (SoccerField.Goal l_goal in field.goals)
        {
            if (l_goal == null) continue;
            float l_before = (l_goal.OnX ? p_from.x : p_from.z) - l_goal.line;
            float l_after = (l_goal.OnX ? p_to.x : p_to.z) - l_goal.line;
            if (l_before == l_after) continue;   // not crossing the plane
            // A sign change, or landing exactly on the line, counts as a crossing; starting on the
            // line and moving off does not, since l_before is then 0 and that case is treated as
            // no change of side.
            if (l_before < 0f == l_after < 0f && l_after != 0f) continue;  // not yet there

            // This is the fraction of the move at which the plane is reached, in 0 to 1. For
            // example, with l_before -10 and l_after 30 it is 0.25.
            float l_t = l_before / (l_before - l_after);

            // inside the goal's OPENING
            float l_across = l_goal.OnX
                ? Mathf.Lerp(p_from.z, p_to.z, l_t)
                : Mathf.Lerp(p_from.x, p_to.x, l_t);
            if (Mathf.Abs(l_across - l_goal.center) > l_goal.width * 0.5f) continue;

            // between the ground at the crossing and the crossbar
            Vector3 l_at = Vector3.Lerp(p_from, p_to, l_t);
            float l_ground = Ground(l_at);
            if (l_at.y < l_ground || l_at.y > l_ground + l_goal.Crossbar) continue;
            // the goal counts for the team that does not defend it
            return 1 - NetProtocol.CheckTeam(l_goal.defendingTeam);
        }
        return NoTeam;
    }

    private static int CountStanding(out int p_standing, out bool p_soloDown)
    {
        int l_players = 0;
        p_standing = 0;
        p_soloDown = false;
        for (int l_slot = 0; l_slot < NetMatchDriver.SlotCount; l_slot++)
        {
            // only the slots the session actually filled
            MechPilot l_pilot = NetMatchDriver.SlotMech(l_slot);
            if (l_pilot == null) continue;
            l_players++;
            // powered down, shut down or flagged dead
            bool l_down = l_pilot.Sim.PowerState == 4 || l_pilot.Sim.PowerState == 5
                || (l_pilot.Sim.PlayerFlags & 6) != 0;
            if (!l_down && (l_pilot.Sim.m_flags & 32) == 0)
                p_standing++;
            // Only the last filled slot's down state survives the loop, which is what the caller
            // needs when a single player is present.
            p_soloDown = l_down;
        }
        return l_players;
    }

    // cue N scheduled to fire at host tick p_at — host only
    private int Cue(int p_cue, int p_at)
    {
        cues.Add((p_at, p_cue));
        return p_at;
    }

    // the cue clip's length in ticks, rounded up (0 without the clip)
    private static int ClipTicks(int p_cue)
    {
        AudioClip l_clip = Resources.Load<AudioClip>("Soccer/" + CueClips[p_cue]);
        if (l_clip == null) return 0;
        return Mathf.CeilToInt(l_clip.length * StatusTicks);
    }

    private const int Second = StatusTicks;
    private const int HalfSecond = StatusTicks / 2;

    // "Resetting", a half-second pause, a five-second countdown, then
    // the kickoff
    private void StartResetSequence(int p_at)
    {
        phase = PhaseSequence;
        int l_at = Cue(CueResetting, p_at) + ClipTicks(CueResetting) + HalfSecond;
        for (int l_count = 5; l_count >= 1; l_count--)
            l_at = Cue(l_count, l_at) + StatusTicks;
        Cue(CueBegin, l_at);
    }

    private void RunCues()
    {
        // The loop relies on cues kept in firing order: it stops at the first one not yet due, so
        // a later-added cue with an earlier time waits behind it.
        while (cues.Count > 0 && cues[0].at <= SimClock.Current)
        {
            int l_cue = cues[0].cue;
            cues.RemoveAt(0);
            if (l_cue == CueBegin)
            {
                // The ball is respawned only when kickoff ends a reset sequence; the opening
                // kickoff keeps the ball at the spawn point Begin set.
                if (phase == PhaseSequence) Reset();
                phase = PhasePlaying;
            }
            SendEvent(EventCue, l_cue, 0);
        }
    }

    private void Reset()
    {
        ballAt = SpawnPoint();
        ballVelocity = Vector3.zero;
        drawn.Clear();
        // every mech is stood up again at kickoff
        NetMatchDriver.SoccerRespawnAll();
    }

    private void EndMatch()
    {
        // Equal scores give NoTeam, which is a draw.
        int l_best = goals[0] > goals[1] ? 0 : goals[1] > goals[0] ? 1 : NoTeam;

        // the winning team's first player, -2 for a draw, -1 for none
        int l_winner = l_best == NoTeam ? -2 : -1;
        // The loop stops at the first slot of the winning team that has a player index, and does
        // not run for a draw.
        for (int l_slot = 0; l_slot < NetMatchDriver.SlotCount
            && l_best != NoTeam && l_winner < 0; l_slot++)
        {
            if (NetMatchDriver.SlotTeam(l_slot) == l_best
                && NetMatchDriver.SlotPlayer(l_slot) >= 0)
            {
                l_winner = NetMatchDriver.SlotPlayer(l_slot);
            }
        }
        CombatSession.Career.Winner = l_winner;

        SendEvent(EventOver, l_best, 0);
    }

    // the host's ball per step, for the shot rewind
    private void KeepHostBall()
    {
        int l_step = NetMatchDriver.StepCount;
        hostKept[l_step] = ballAt;
        hostKept.Remove(l_step - KeepSteps);
    }

    // tests shots against the ball where it stood at the given step
    public static void RewindBall(int p_step)
    {
        SoccerMatch l_match = s_instance;
        if (l_match != null && l_match.hostKept.TryGetValue(p_step, out Vector3 l_at))
            l_match.rewoundAt = l_at;
    }

    public static void RestoreBall()
    {
        if (s_instance != null) s_instance.rewoundAt = null;
    }

    // the shot's segment against the ball's sphere; on the host a hit
    // pushes the ball by the weapon's damage scaled by the field's push
    public static bool ShotHitsBall(Shot p_shot, FixVec p_from, FixVec p_to,
        out FixVec p_at, out FixVec p_back)
    {
        p_back = p_at = default(FixVec);
        SoccerMatch l_match = s_instance;
        if (l_match == null) return false;

        Vector3 l_start = p_from.ToFloat();
        Vector3 l_delta = p_to.ToFloat() - l_start;
        float l_length = l_delta.magnitude;
        if (l_length < 0.001f) return false;
        Vector3 l_dir = l_delta / l_length;
        Vector3 l_rel = l_start - (l_match.rewoundAt ?? l_match.ballAt);

        float l_b = Vector3.Dot(l_rel, l_dir);
        float l_c = l_rel.sqrMagnitude - l_match.radius * l_match.radius;
        // The start lies outside the sphere and moves away from the centre, so there can be no hit
        // ahead.
        if (l_c > 0f && l_b > 0f) return false;
        float l_disc = l_b * l_b - l_c;
        if (l_disc < 0f) return false;
        // A start inside the sphere gives a negative entry distance, which is clamped to a hit at
        // the start itself.
        float l_at = Mathf.Max(0f, -l_b - Mathf.Sqrt(l_disc));
        if (l_at > l_length) return false;

        Vector3 l_hit = l_start + l_dir * l_at;
        p_at = Demech2.FixVec.FromFloat(l_hit);
        // The back point is 100 units before the hit along the shot, back toward where it came
        // from.
        p_back = Demech2.FixVec.FromFloat(l_hit - l_dir * 100f);

        // only the host moves the ball; clients get it from the host
        if (NetMatchDriver.Hosting && (l_match.phase == PhasePlaying || l_match.phase == PhaseSequence))
            l_match.ballVelocity += l_dir * (Mathf.Max(p_shot.m_damage / 65536f
                    * l_match.field.weaponPush, l_match.field.minHitPush)
                / Mathf.Max(0.01f, l_match.field.mass));
        return true;
    }

    // a blast's push on the ball, away from its centre, when the ball is
    // within its radius — host only
    public static void SplashBall(Demech2.FixVec p_at, long p_radius, int p_rate)
    {
        SoccerMatch l_match = s_instance;
        if (l_match == null || !NetMatchDriver.Hosting
            || l_match.phase != PhasePlaying && l_match.phase != PhaseSequence) return;

        Vector3 l_away = l_match.ballAt - p_at.ToFloat();
        // The blast radius is 16.16 fixed point; it reaches the ball when the ball's surface, not
        // its centre, lies inside it.
        if (l_away.magnitude >= p_radius / 65536f + l_match.radius) return;
        Vector3 l_normal = l_away.sqrMagnitude > 0.01f ? l_away.normalized : Vector3.up;

        // The rate times the step's ticks gives this step's share of the blast, again from 16.16
        // fixed point.
        float l_jolt = (float)p_rate * SimClock.Delta / 65536f;
        l_match.ballVelocity += l_normal * (l_jolt * l_match.field.splashPush
            / Mathf.Max(0.01f, l_match.field.mass));
    }

    // the host's ball message to each client, with the step it answers
    public static void HostAfterStep()
    {
        SoccerMatch l_match = s_instance;
        if (l_match == null) return;

        NetMatchDriver.SendSoccerAcked((int ack) =>
            new NetProtocol.Writer(NetProtocol.PeerMsg.SoccerBall)
                .U32((uint)NetMatchDriver.StepCount).U32((uint)ack)
                .F32(l_match.ballAt.x).F32(l_match.ballAt.y).F32(l_match.ballAt.z)
                .F32(l_match.ballVelocity.x).F32(l_match.ballVelocity.y)
                .F32(l_match.ballVelocity.z).ToArray());
        // the host's OWN trail carries the move it just made
        l_match.drawn.Add((Time.time, l_match.ballAt));
    }

    public static void OnBall(NetProtocol.Reader p_r)
    {
        SoccerMatch l_match = s_instance;
        if (l_match == null) return;

        int l_step = (int)p_r.U32();
        int l_ack = (int)p_r.U32();
        Vector3 l_at = new Vector3(p_r.F32(), p_r.F32(), p_r.F32());
        Vector3 l_velocity = new Vector3(p_r.F32(), p_r.F32(), p_r.F32());
        // Stale or repeated ball messages are dropped, so only a newer host step replaces the
        // pending rollback.
        if (!p_r.Ok || l_step <= l_match.lastBallStep) return;
        l_match.lastBallStep = l_step;

        // the rollback target is recorded, not applied: the next client
        // step rewinds to it
        l_match.pendingAck = l_ack;
        l_match.pendingAt = l_at;
        l_match.pendingVelocity = l_velocity;
    }

    // the event packet the status display reads
    private void SendEvent(int p_kind, int p_team, int p_countdown)
    {
        statusSent = SimClock.Current;
        NetMatchDriver.SendSoccer(new NetProtocol.Writer(NetProtocol.PeerMsg.SoccerEvent)
            .U8(p_kind).U8(p_team)
            .U8(Mathf.Min(goals[0], NoTeam))
            .U8(Mathf.Min(goals[1], NoTeam))
            .U32((uint)Mathf.Max(0, ticksLeft)).U16(p_countdown).ToArray(), true);
        Apply(p_kind, p_team, p_countdown);
    }

    public static void OnEvent(NetProtocol.Reader p_r)
    {
        SoccerMatch l_match = s_instance;
        if (l_match == null) return;

        int l_kind = p_r.U8();
        int l_team = p_r.U8();
        int l_goalA = p_r.U8(), l_goalB = p_r.U8();
        int l_ticksLeft = (int)p_r.U32();
        int l_countdown = p_r.U16();
        if (!p_r.Ok) return;

        l_match.goals[0] = l_goalA;
        l_match.goals[1] = l_goalB;
        l_match.ticksLeft = l_ticksLeft;
        l_match.Apply(l_kind, l_team, l_countdown);
    }

    private void Apply(int p_kind, int p_team, int p_countdown)
    {
        string l_score = $"{goals[0]} - {goals[1]}";
        switch (p_kind)
        {
            case EventCue: SayCue(p_team, l_score); break;
            case EventOver:
                // The end is applied once, even if the message arrives again.
                if (phase != PhaseOver)
                {
                    phase = PhaseOver;
                    string l_result = p_team == NoTeam
                        ? "DRAW  " + l_score
                        : NetProtocol.TeamNames[NetProtocol.CheckTeam(p_team)].ToUpper()
                            + " WINS  " + l_score;
                    TimedOverlays.ShowInGameMessage(l_result, 1, 1086, 200);

                    MissionEnd.Resolve();
                }
                break;
        }
    }

    // the announcer's cue: its clip, its text overlay and the phase it
    // puts the match in
    private void SayCue(int p_cue, string p_score)
    {
        if (p_cue < 0 || p_cue >= CueClips.Length) return;

        AudioClip l_clip = Resources.Load<AudioClip>("Soccer/" + CueClips[p_cue]);
        if (l_clip != null) CockpitBus.Play(l_clip, SoundConfig.VoiceScale);
        else Debug.LogWarning("SoccerMatch: no Resources/Soccer/" + CueClips[p_cue]);

        string l_text = p_cue == CueBeginsIn ? "GAME BEGINS IN"
            : p_cue == CueBegin ? "BEGIN!"
            : p_cue == CueResetting ? "RESETTING"
            : p_cue >= CueTeamAScores ? "GOAL! "
                + NetProtocol.TeamNames[p_cue - CueTeamAScores].ToUpper() + " SCORES  " + p_score
            : p_cue.ToString();
        TimedOverlays.ShowInGameMessage(l_text, 1, StatusTicks, 200);

        // the intro powers every mech down, BEGIN! powers them up again
        if (p_cue == CueBeginsIn)
        {
            phase = PhaseIntro;
            foreach (MechPilot l_pilot in CombatSession.Mechs) l_pilot?.Sim.SoccerPowerDown();
        }
        else if (p_cue == CueResetting || p_cue >= CueTeamAScores)
        {
            phase = PhaseSequence;
        }
        else if (p_cue == CueBegin)
        {
            phase = PhasePlaying;
            drawn.Clear();
            foreach (MechPilot l_pilot in CombatSession.Mechs) l_pilot?.Sim.SoccerPowerUp();
        }
    }

    // the steps of ball history a client keeps, and the host for rewinds
    private const int KeepSteps = 64;

    // Rendering: the ball object is placed every frame from the trail of
    // simulated positions, drawn a little in the past so it can be
    // interpolated, and rolled along its motion.
    private void Update()
    {
        if (ball == null && !BuildBall()) return;
        MeasureShape();

        // The drawn ball lags by one replay step of 18/181 s, so two trail samples are usually
        // there to interpolate between.
        const float DrawnFor = 0.09944751f;   // 18/181 s
        float l_at = Time.time - DrawnFor;
        while (drawn.Count > 2 && drawn[1].time <= l_at) drawn.RemoveAt(0);

        Vector3 l_to = ballAt;
        if (drawn.Count >= 2 && drawn[0].time <= l_at)
        {
            float l_start = drawn[0].time;
            float l_span = drawn[1].time - l_start;
            l_to = Vector3.Lerp(drawn[0].at, drawn[1].at,
                l_span > 0f ? Mathf.Clamp01((l_at - l_start) / l_span) : 1f);
        }
        else if (drawn.Count > 0)
        {
            l_to = drawn[0].at;
        }

        // the ball rolls about the horizontal axis across its motion, by
        // the distance moved over its radius (not across a jump)
        if (hasDrawn)
        {
            Vector3 l_move = l_to - lastDrawn;
            Vector3 l_roll = Vector3.Cross(Vector3.up, l_move);
            // Moves of four radii or more are taken as jumps and do not roll the ball.
            if (l_roll.sqrMagnitude > 0.0001f && l_move.magnitude < radius * 4f)
                ball.localRotation = Quaternion.AngleAxis(
                    l_move.magnitude / radius * Mathf.Rad2Deg, l_roll.normalized) * ball.localRotation;
        }
        // the correction fades out over about a tenth of a second
        correction *= Mathf.Exp(-Time.deltaTime * 10f);
        l_to += correction;

        lastDrawn = l_to;
        hasDrawn = true;
        // Simulation units are a hundred times the scene's, which MeasureShape's factor of 100
        // reverses.
        ball.localPosition = l_to / 100f;
    }

    // the ball's object: the ball and pole shapes, each through the mesh
    // loader prefab, with collision disabled and their color cycles
    private bool BuildBall()
    {
        Transform l_parent = SimShapeObject.Root != null ? SimShapeObject.Root
            : CombatSession.World != null ? CombatSession.World.transform : null;
        if (l_parent == null) return false;

        ball = new GameObject("SoccerBall").transform;
        ball.SetParent(l_parent, false);
        ballSource = BallSource();
        AssetScope.Mark(ball.gameObject, ballSource);

        var l_prefab = Resources.Load<GameObject>("Prefabs/MeshLoader");
        if (l_prefab == null)
        {
            Debug.LogWarning("SoccerMatch: no MeshLoader prefab");
            return true;
        }

        shape = BuildPart(l_prefab, BallShape, ball);
        StartColorCycle(shape, BallShape, CycleData);

        // the pole, under the ball shape
        Transform l_pole = BuildPart(l_prefab, BodyShape, shape);
        StartColorCycle(l_pole, BodyShape, BodyCycleData);
        return true;
    }

    // the local assets when they hold the ball shape, else the world's
    private static AssetSource BallSource()
    {
        AssetSource l_own = AssetSource.Local;
        return l_own?.Prj != null
            && PrjCache.FindResourceIdByName(l_own.Prj, 1, BallShape) > 0
            ? l_own : AssetSource.World;
    }

    private static Transform BuildPart(GameObject p_loader, string p_shape, Transform p_parent)
    {
        GameObject l_part = UnityEngine.Object.Instantiate(p_loader);
        l_part.name = p_shape + ".WTB";
        l_part.transform.SetParent(p_parent, false);
        if (l_part.TryGetComponent(out Collider l_collider)) l_collider.enabled = false;
        return l_part.transform;
    }

    // the shape's color cycle per part, run as a detached task
    private void StartColorCycle(Transform p_part, string p_shape, string p_data)
    {
        AssetSource l_source = ballSource ?? AssetSource.World;
        MWImporter.PrjFile l_prj = l_source?.Prj;
        int l_id = l_prj != null
            ? PrjCache.FindResourceIdByName(l_prj, 1, p_shape) : -1;
        WtbShape l_gons = l_id > 0
            ? WtbShape.Read(PrjCache.Resource(l_prj, "POLY", l_id),
                l_source.Version == MWArchive.ArchiveVersion.Mercs) : null;
        if (l_gons == null)
        {
            Debug.LogWarning("SoccerMatch: " + p_shape + " not in "
                + l_source?.Prj?.Path + "; no color cycle");
            return;
        }

        // the training palette's colors, else the source's palette
        Color[] l_colors = TrainingPaletteColors();
        if (l_colors == null)
        {
            l_colors = l_source.Palette;
            Debug.LogWarning("SoccerMatch: no 31CC TRNJ_DA.COL found; the ball's "
                + "colors are the map's palette's");
        }

        SimLoop.Ensure();
        SimLoop.DetachedTasks.CreateDetachedTask(new ColorCycleTask(
            new FaceColorCycler(_ => p_part, _ => l_gons, l_colors)),
            CyclePeriod, p_data);
    }

    // the training palette, read once: from the loaded PRJ when it holds
    // it, else from any saved MechWarrior 2 install's master PRJ; null
    // when none carries it
    private static Color[] TrainingPaletteColors()
    {
        // A read that found nothing is remembered too, so the installs are searched at most once
        // per run.
        if (s_trainingPaletteRead) return s_trainingPalette;
        s_trainingPaletteRead = true;

        s_trainingPalette = ReadPalette(MWArchive.Instance?.Prj);
        if (s_trainingPalette != null) return s_trainingPalette;
        foreach ((MechWarriorGame l_game, GameEdition l_edition, string l_root)
            in GameFiles.SavedInstalls())
        {
            if (l_game != MechWarriorGame.MW2) continue;
            string l_prj = GameFiles.LocateIn(l_root, l_edition, "MW2.PRJ");
            if (l_prj == null) continue;
            try { s_trainingPalette = ReadPalette(PrjFile.Open(l_prj)); }
            catch (Exception l_e) { Debug.LogWarning($"SoccerMatch: {l_prj}: {l_e.Message}"); }
            if (s_trainingPalette != null) return s_trainingPalette;
        }
        return null;
    }

    // the first PAL resource named after the training palette, its 6-bit
    // components scaled to colors
    private static Color[] ReadPalette(PrjFile p_prj)
    {
        if (p_prj == null) return null;
        foreach (int l_id in p_prj.GetResourceIds("PAL"))
        {
            string l_name = p_prj.GetResourceName("PAL", l_id);
            if (l_name == null || !l_name.StartsWith(TrainingPalette,
                    StringComparison.OrdinalIgnoreCase)) continue;
            byte[] l_pal = PrjCache.Resource(p_prj, "PAL", l_id);
            if (l_pal == null || l_pal.Length < 256 * 3) continue;
            Color[] l_colors = new Color[256];
            for (int l_i = 0; l_i < 256; l_i++)
            {
                // Palette components are 6-bit, so only the low six bits are kept and 63 maps to
                // full brightness.
                l_colors[l_i] = new Color((l_pal[l_i * 3] & 0x3F) / 63f,
                    (l_pal[l_i * 3 + 1] & 0x3F) / 63f, (l_pal[l_i * 3 + 2] & 0x3F) / 63f);
            }
            return l_colors;
        }
        return null;
    }

    private void MeasureShape()
    {
        if (shapeCentred || shape == null || !shape.TryGetComponent(out MeshFilter l_filter)
            || l_filter.sharedMesh == null) return;
        shapeCentred = true;

        // centre the mesh once, on the transform's own scale
        Bounds l_bounds = l_filter.sharedMesh.bounds;
        // The offset is scaled by the shape's own scale, so the mesh's centre ends up on the ball
        // object's origin.
        shape.localPosition = -Vector3.Scale(l_bounds.center, shape.localScale);

        // the radius measured from the mesh, unless the field configured
        // one: the largest half-extent, in world units
        if (field.radius > 0f) return;
        Vector3 l_half = Vector3.Scale(l_bounds.extents, shape.localScale);
        float l_measured = Mathf.Max(l_half.x, Mathf.Max(l_half.y, l_half.z)) * 100f;
        // A measured size of one unit or less is ignored and the current radius kept.
        if (l_measured > 1f) radius = l_measured;
    }

    public static bool PowerLocked => s_instance != null && s_instance.phase == PhaseIntro;
    public static bool Active => s_instance != null;

    // what the status display shows
    public static int Goals(int p_team) =>
        s_instance != null && p_team >= 0 && p_team < 2 ? s_instance.goals[p_team] : 0;
    public static int TicksLeft => s_instance != null ? s_instance.ticksLeft : 0;

    // starts a match of the given length on the field named by the code
    public static void Begin(GameObject p_host, string p_code, int p_minutes)
    {
        SoccerMatch l_match = p_host.AddComponent<SoccerMatch>();
        l_match.field = SoccerField.Load(p_code);
        // the field's radius override; otherwise the model is measured
        if (l_match.field.radius > 0f) l_match.radius = l_match.field.radius;
        // The minutes are passed through SoccerField.CheckMinutes and turned into ticks. For
        // example, 5 minutes gives 5·60·181 = 54300 ticks.
        l_match.ticksLeft = SoccerField.CheckMinutes(p_minutes) * 60 * StatusTicks;
        l_match.ballAt = l_match.SpawnPoint();
        s_instance = l_match;
        Debug.Log($"SoccerMatch: {p_code}, {p_minutes} min, field {SoccerField.PathOf(p_code)}");
    }

    private SoccerField field;
    private readonly int[] goals = new int[2];
    private int ticksLeft;
    private int phase = PhaseIntro;
    private int statusSent;
    private bool introScheduled;
    private readonly List<(int at, int cue)> cues = new List<(int, int)>();
    private Vector3 ballAt;
    private Vector3 ballVelocity;
    private float radius = DefaultRadius;
    private int lastBallStep = -1;

    // the drawn ball and its trail of simulated positions
    private Transform ball;             // the ball's object
    private Transform shape;            // the ball shape's part (mesh bounds)
    private bool shapeCentred;
    private Vector3 lastDrawn;
    private bool hasDrawn;
    private readonly List<(float time, Vector3 at)> drawn =
        new List<(float, Vector3)>();

    // the client's ball history per step, for the rollback, and the
    // host's answer waiting to be applied
    private readonly Dictionary<int, (Vector3 at, Vector3 velocity, MechSample[] mechs)> kept =
        new Dictionary<int, (Vector3 at, Vector3 velocity, MechSample[] mechs)>();
    private int pendingAck = -1;
    private Vector3 pendingAt;
    private Vector3 pendingVelocity;

    // a mech's volume for the push
    private struct MechSample
    {
        public Vector3 feet, top, velocity;
        public float radius;
    }
    // the rollback's jump, faded out frame by frame and added to the drawn
    // position so a catch-up arrives as a glide instead of a snap
    private Vector3 correction;

    // HOST side: the ball per step, for the shot rewind
    private readonly Dictionary<int, Vector3> hostKept = new Dictionary<int, Vector3>();
    private Vector3? rewoundAt;

    private AssetSource ballSource;
    private int soloRespawnAfter;

    // the announcer's clips, indexed by cue
    private static readonly string[] CueClips =
    {
        "GameBeginsIn", "1", "2", "3", "4", "5", "Begin", "Resetting",
        "TeamA_Scores", "TeamB_Scores",
    };

    // the pole under the ball shape
    private const string BodyShape = "S_1TRGTB";
    /// <summary>
    /// 181/18 is 10 in integer division.
    /// </summary>
    private const int CyclePeriod = StatusTicks / 18;   // 10 ticks
    private const string CycleData =
        "0;53,53,54,54,55,55,56,56,57,57,56,56,55,55,54,54";
    private const string BodyCycleData =
        "10;48,48,49,49,50,50,51,51,52,52,51,51,50,50,49,49";

    // the palette resource the ball's cycle colors come from
    private const string TrainingPalette = "TRNJ_DA";
    private static Color[] s_trainingPalette;
    private static bool s_trainingPaletteRead;
}
