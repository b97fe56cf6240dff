using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A computer driver: each frame it is told a tactic and a target, picks the place to head for,
/// finds a route there over the roads (one driver searching at a time, through the AI world's
/// claim), steers and throttles its car along it, and leaves the firing to the AI world's
/// weapon decisions.
/// </summary>
public sealed class I76AiDriver
{
    public enum Tactic { Gunner, Sit, Guard, Hide, Follow, Evade, Goto, Race }

    /// <summary>Within this the goal is driven at straight, without a route.</summary>
    private const float DirectRange = 40f;
    /// <summary>A goal that moved this far from the route's end is searched again.</summary>
    private const float RouteStale = 30f;
    /// <summary>A route or path point this near (ground plane) is passed.</summary>
    private const float PointReach = 10f;
    /// <summary>Seconds between route searches while the goal keeps moving.</summary>
    private const float SearchEvery = 5f;
    /// <summary>A gunner holds off this far from a target that has all the attackers it may have.</summary>
    private const float HoldOff = 60f;
    /// <summary>A guard goes after enemies this near the car it guards.</summary>
    private const float GuardRange = 100f;
    /// <summary>A follower this near its place behind the leader counts as at it.</summary>
    private const float FollowReach = 10f;
    /// <summary>An evader runs at full speed with its threat this near.</summary>
    private const float EvadeRange = 60f;
    /// <summary>The slowest a driver takes a bend, m/s.</summary>
    private const float BendSpeed = 8f;
    /// <summary>Cruising speed, m/s; a gunner adds to it by aggression.</summary>
    private const float Cruise = 25f;
    /// <summary>Below this speed with the throttle open the car counts as stuck...</summary>
    private const float StuckSpeed = 0.5f;
    private const float StuckTime = 3f;
    /// <summary>...and backs out this long.</summary>
    private const float BackTime = 1.5f;
    /// <summary>Seconds without orders after which the driver's controls are let go.</summary>
    private const float Orphaned = 1f;
    /// <summary>The steering's full lock, in radians off the nose.</summary>
    private const float FullLock = 0.7853982f;

    public static I76CombatWorld s_combat;
    public static I76VehicleWorld s_vehicles;
    /// <summary>How many drivers may attack the player at once; 0 or less is no limit.</summary>
    public static int PlayerMaxAttackers;

    public I76Combat Car { get; }
    public int Team { get; }
    public bool Heli { get; init; }
    public I76VehicleSim Sim => Car.Body.Sim;

    /// <summary>0 (timid) to 4 (reckless).</summary>
    public int Aggression = 2;
    public float FireSkill { get; private set; }
    public float AimSkill { get; private set; }
    /// <summary>How many drivers may attack this car at once; 0 or less is no limit.</summary>
    public int MaxAttackers;

    public I76Combat Target { get; set; }
    /// <summary>The car this driver is closing in on, for the attacker limits.</summary>
    public I76Combat Attacking { get; set; }
    /// <summary>The car in the way that the driver is steering around.</summary>
    public I76Combat AvoidObstacle { get; set; }
    public I76Combat FollowFire { get; set; }
    public bool FollowShoot;
    /// <summary>The follower's place in the leader's frame: x to the right, y ahead.</summary>
    public Vector2 FollowOffset;
    public Vector3[] Path;
    public float Speed;
    public bool Arrived;
    public bool AtFollow;
    /// <summary>Routes keep off the terrain's obstacles.</summary>
    public bool Avoid;

    // The hit bookkeeping the AI world keeps; frames are the AI world's.
    public int RammedFrame = -10, ShotFrame = -10, AttackedFrame = -10;
    public I76Combat Rammer, Shooter, Attacker;
    public float LastHurtTime, AttackedTime;

    private readonly I76AiSearch search = new I76AiSearch();
    private readonly List<I76RoutePoint> searching = new List<I76RoutePoint>();
    private List<I76RoutePoint> route = new List<I76RoutePoint>();
    private int routeAt;
    private Vector3 routeGoal;
    private float routeTime = float.MinValue;
    private int pathAt;
    private bool pathDone;
    private bool wasAtFollow;
    private float stuckFor;
    private float backFor;
    private Vector3? guardAt;
    private float drivenAt;
    private float wroteThrottle = float.NaN, wroteSteer = float.NaN;

    public I76AiDriver(I76Combat p_car, int p_team)
    {
        Car = p_car;
        Team = p_team;
        SetSkill(3, 3);
        // A car without a brain is held on the brakes; a computer car's brain keeps the controls
        // its driver set.
        if (p_car != null && !p_car.IsPlayer && p_car.Body != null && p_car.Body.Brain == null)
            p_car.Body.Brain = Hold;
    }

    /// <summary>The car's brain: the controls set in the last AI step stand, whether this driver
    /// or the script's control queue set them. Once the driver has had no orders for a second,
    /// controls it left brake the car, as a car without a brain does.</summary>
    private void Hold(I76VehicleSim p_sim, float p_dt)
    {
        if (I76SimClock.MissionClock - drivenAt > Orphaned && p_sim.Throttle == wroteThrottle && p_sim.Steer == wroteSteer)
        {
            p_sim.Throttle = -1f;
            p_sim.Steer = 0f;
        }
    }

    private void Wrote(I76VehicleSim p_sim)
    {
        wroteThrottle = p_sim.Throttle;
        wroteSteer = p_sim.Steer;
    }

    /// <summary>Fire and aim skills, 1 to 5.</summary>
    public void SetSkill(int p_fire, int p_aim)
    {
        FireSkill = Mathf.Clamp01(p_fire / 5f);
        AimSkill = Mathf.Clamp01(p_aim / 5f);
    }

    /// <summary>Where the car will be after the given time, at its present velocity.</summary>
    public static Vector3 Predict(I76VehicleSim p_sim, float p_seconds)
    {
        return p_sim.Position + p_sim.Velocity * p_seconds;
    }

    /// <summary>Starts the path over: back at its first point, not arrived, a new route.</summary>
    public void Restart()
    {
        pathAt = 0;
        pathDone = false;
        Arrived = false;
        route.Clear();
        routeAt = 0;
        DropSearch();
    }

    public void DropSearch()
    {
        search.Reset();
        searching.Clear();
    }

    /// <summary>One frame of driving under the tactic.</summary>
    public void Drive(I76AiWorld p_world, Tactic p_tactic, I76Combat p_target, float p_dt)
    {
        Target = p_target;
        if (Car == null || Car.Body == null || Car.Dead || Car.Destroyed)
            return;
        drivenAt = I76SimClock.MissionClock;
        if (p_tactic != Tactic.Gunner)
            Attacking = null;
        switch (p_tactic)
        {
            case Tactic.Gunner:
                Gunner(p_world, p_target, p_dt);
                break;
            case Tactic.Guard:
                Guard(p_world, p_target, p_dt);
                break;
            case Tactic.Follow:
                Follow(p_world, p_target, p_dt);
                break;
            case Tactic.Goto:
                FollowPath(p_world, Speed > 0f ? Speed : Cruise, p_dt);
                break;
            case Tactic.Race:
                FollowPath(p_world, Speed > 0f ? Speed : float.MaxValue, p_dt);
                break;
            case Tactic.Evade:
                bool l_near = p_target != null && !p_target.Dead
                    && (p_target.Body.Sim.Position - Sim.Position).sqrMagnitude < EvadeRange * EvadeRange;
                FollowPath(p_world, l_near ? float.MaxValue : Speed > 0f ? Speed : Cruise, p_dt);
                break;
            default:
                Stop();
                break;
        }
    }

    private void Gunner(I76AiWorld p_world, I76Combat p_target, float p_dt)
    {
        if (p_target == null || p_target.Dead || p_target.Body == null)
        {
            Attacking = null;
            Stop();
            return;
        }
        Car.Target = p_target;
        Vector3 l_at = p_target.Body.Sim.Position;
        if (Attacking != p_target && Full(p_world, p_target))
        {
            // Every place at the target is taken: wait at a distance.
            Attacking = null;
            if ((l_at - Sim.Position).sqrMagnitude > HoldOff * HoldOff)
                Head(p_world, l_at, Cruise, p_dt);
            else
                Stop();
            return;
        }
        Attacking = p_target;
        Head(p_world, Predict(p_target.Body.Sim, 1f), Cruise + Aggression * 5f, p_dt);
        p_world.FireWeapons(this, p_target);
    }

    /// <summary>The target already has as many attackers as it allows.</summary>
    private bool Full(I76AiWorld p_world, I76Combat p_target)
    {
        int l_limit = p_target == p_world.Player ? PlayerMaxAttackers : p_world.DriverOf(p_target)?.MaxAttackers ?? 0;
        if (l_limit <= 0)
            return false;
        int l_count = 0;
        foreach (I76AiDriver l_other in p_world.Drivers)
            if (l_other != this && l_other.Attacking == p_target && !l_other.Car.Dead)
                l_count++;
        return l_count >= l_limit;
    }

    private void Guard(I76AiWorld p_world, I76Combat p_guarded, float p_dt)
    {
        Vector3 l_post = p_guarded != null && p_guarded.Body != null
            ? p_guarded.Body.Sim.Position
            : (guardAt ??= Sim.Position);
        I76Combat l_enemy = p_world.NearestEnemy(Car);
        if (l_enemy != null && (l_enemy.Body.Sim.Position - l_post).sqrMagnitude < GuardRange * GuardRange)
        {
            Gunner(p_world, l_enemy, p_dt);
            return;
        }
        Attacking = null;
        if ((l_post - Sim.Position).sqrMagnitude > PointReach * PointReach * 4f)
            Head(p_world, l_post, Cruise, p_dt);
        else
            Stop();
    }

    private void Follow(I76AiWorld p_world, I76Combat p_leader, float p_dt)
    {
        if (p_leader == null || p_leader.Body == null)
        {
            Stop();
            return;
        }
        I76VehicleSim l_leader = p_leader.Body.Sim;
        Vector3 l_place = l_leader.Position + l_leader.Rotation * new Vector3(FollowOffset.x, 0f, FollowOffset.y);
        float l_off = Flat(l_place - Sim.Position).magnitude;
        bool l_at = l_off < FollowReach;
        if (l_at && !wasAtFollow)
            AtFollow = true;
        wasAtFollow = l_at;
        // Closing the gap at half a metre a second for every metre of it, over the leader's speed.
        Head(p_world, l_place, l_leader.Speed + l_off * 0.5f, p_dt);
        if (FollowShoot && FollowFire != null && !FollowFire.Dead)
        {
            Car.Target = FollowFire;
            p_world.FireWeapons(this, FollowFire);
        }
    }

    private void FollowPath(I76AiWorld p_world, float p_speed, float p_dt)
    {
        if (Path == null || Path.Length == 0 || pathDone)
        {
            Stop();
            return;
        }
        while (pathAt < Path.Length && Flat(Path[pathAt] - Sim.Position).sqrMagnitude < PointReach * PointReach)
            pathAt++;
        if (pathAt >= Path.Length)
        {
            pathDone = true;
            Arrived = true;
            Stop();
            return;
        }
        Head(p_world, Path[pathAt], p_speed, p_dt);
    }

    /// <summary>Drives toward the goal: straight when it is near, else along a route to it.</summary>
    private void Head(I76AiWorld p_world, Vector3 p_goal, float p_speed, float p_dt)
    {
        Vector3 l_toward = p_goal;
        if (!Heli && Flat(p_goal - Sim.Position).sqrMagnitude > DirectRange * DirectRange)
        {
            bool l_stale = route.Count == 0 || Flat(p_goal - routeGoal).sqrMagnitude > RouteStale * RouteStale
                || p_world.Now - routeTime > SearchEvery;
            if (l_stale)
                Search(p_world, p_goal);
            while (routeAt < route.Count && Flat(RoutePoint(routeAt) - Sim.Position).sqrMagnitude < PointReach * PointReach)
                routeAt++;
            if (routeAt < route.Count)
            {
                l_toward = RoutePoint(routeAt);
                // Into a bend of the route: slower for a sharper one, from three seconds out.
                if (routeAt + 1 < route.Count)
                {
                    Vector3 l_in = Flat(l_toward - Sim.Position), l_out = Flat(RoutePoint(routeAt + 1) - l_toward);
                    if (l_in.magnitude < Sim.Speed * 3f && l_out.sqrMagnitude > 1e-4f)
                        p_speed = Mathf.Min(p_speed, Mathf.Max(BendSpeed, p_speed * Vector3.Dot(l_in.normalized, l_out.normalized)));
                }
            }
        }
        SteerTo(l_toward, p_speed, p_dt);
    }

    private Vector3 RoutePoint(int p_index) => new Vector3(route[p_index].X, Sim.Position.y, route[p_index].Z);

    /// <summary>One bounded step of the route search, when the AI world gives this driver the claim.</summary>
    private void Search(I76AiWorld p_world, Vector3 p_goal)
    {
        if (!p_world.MaySearch(this))
            return;
        int l_going = search.Step(Sim.Position.x, Sim.Position.z, p_goal.x, p_goal.z, Avoid,
            p_world.Roads, p_world.SurfaceAt, p_world.ObstacleAt, searching);
        p_world.Searched(this, l_going == 1);
        if (l_going == 1)
            return;
        // A finished search leaves the frame's searching to nobody else.
        p_world.DenySearch();
        route = new List<I76RoutePoint>(searching);
        searching.Clear();
        routeAt = 0;
        routeGoal = p_goal;
        routeTime = p_world.Now;
    }

    private void SteerTo(Vector3 p_point, float p_speed, float p_dt)
    {
        I76VehicleSim l_sim = Sim;
        l_sim.Handbrake = false;
        Vector3 l_local = Quaternion.Inverse(l_sim.Rotation) * (p_point - l_sim.Position);
        float l_angle = Mathf.Atan2(l_local.x, l_local.z);
        AvoidObstacle = Blocker(l_sim);
        if (AvoidObstacle != null)
        {
            // Around the car ahead on the side it is not on.
            Vector3 l_other = Quaternion.Inverse(l_sim.Rotation) * (AvoidObstacle.Body.Sim.Position - l_sim.Position);
            l_angle += l_other.x > 0f ? -FullLock * 0.5f : FullLock * 0.5f;
        }
        if (backFor > 0f)
        {
            backFor -= p_dt;
            l_sim.Direction = -1f;
            l_sim.Steer = -Mathf.Sign(l_angle);
            l_sim.Throttle = 0.6f;
            Wrote(l_sim);
            return;
        }
        l_sim.Direction = 1f;
        l_sim.Steer = Mathf.Clamp(l_angle / FullLock, -1f, 1f);
        // Slower into a sharp turn, down to a quarter for one behind.
        float l_want = Mathf.Min(p_speed, Mathf.Max(p_speed * 0.25f, p_speed * Mathf.Cos(l_angle)));
        if (Heli)
        {
            l_sim.Throttle = Mathf.Clamp(l_local.z * 0.05f, -1f, 1f);
            l_sim.Steer = Mathf.Clamp(l_local.x * 0.05f, -1f, 1f);
            Wrote(l_sim);
            return;
        }
        l_sim.Throttle = l_sim.Speed < l_want ? Mathf.Clamp01((l_want - l_sim.Speed) * 0.25f + 0.3f)
            : l_sim.Speed > l_want + 2f ? -1f : 0f;
        Wrote(l_sim);
        stuckFor = l_sim.Throttle > 0f && l_sim.Speed < StuckSpeed ? stuckFor + p_dt : 0f;
        if (stuckFor > StuckTime)
        {
            stuckFor = 0f;
            backFor = BackTime;
        }
    }

    /// <summary>The nearest live car a few car lengths ahead in the way, or null.</summary>
    private I76Combat Blocker(I76VehicleSim p_sim)
    {
        if (s_combat == null)
            return null;
        I76Combat l_nearest = null;
        float l_best = float.MaxValue;
        foreach (I76Combat l_car in s_combat.Cars)
        {
            if (l_car == Car || l_car == Target || l_car.Body == null || l_car.Dead)
                continue;
            Vector3 l_local = Quaternion.Inverse(p_sim.Rotation) * (l_car.Body.Sim.Position - p_sim.Position);
            float l_clear = p_sim.ColliderRadius + l_car.Body.Sim.ColliderRadius;
            if (l_local.z <= 0f || l_local.z > l_clear * 3f || Mathf.Abs(l_local.x) > l_clear)
                continue;
            if (l_local.z < l_best)
            {
                l_best = l_local.z;
                l_nearest = l_car;
            }
        }
        return l_nearest;
    }

    private void Stop()
    {
        I76VehicleSim l_sim = Sim;
        l_sim.Steer = 0f;
        l_sim.Throttle = l_sim.Speed > 1f ? -1f : 0f;
        l_sim.Handbrake = l_sim.Speed <= 1f;
        Wrote(l_sim);
        stuckFor = 0f;
    }

    private static Vector3 Flat(Vector3 p_v) => new Vector3(p_v.x, 0f, p_v.z);
}
