/*
 * Simulates one vehicle per fixed step, either as a car on terrain or, after MakeHeli, as a
 * hovering helicopter. For a car, Step resolves any pending contact and checks for an upside-down
 * rest. IntegrateGround then either flies the body ballistically or drives it with
 * LongitudinalAccel, SteerYawRate and DragAndSlope, and Settle finally stands it on its wheels and
 * reads the ground under it. Every path reads and writes the same public state: Position,
 * Velocity, the Right/Up/Forward basis, Speed with InvSpeed and SignedSpeed, and the Flags
 * bitmask. StepFar and PredictStep share one cheaper grip-only model in Predict, and OnCollide
 * stores a contact that the next Step or StepHeli consumes. Timers runs the single countdown
 * behind engine start, nitrous, oil and wreck expiry, and events report damage and wrecks outward.
 */
using System;
using UnityEngine;

/// <summary>
/// Holds one vehicle's configuration-derived constants and its moving state; the orientation is
/// kept as three basis vectors, and Rotation rebuilds a quaternion from them on demand.
/// </summary>
public sealed class I76VehicleSim
{
    // Vehicle flags and the sim.
    public const uint EngineOn = 1 << 0, Skidding = 1 << 1, Airborne = 1 << 2, InContact = 1 << 4, Dead = 1 << 5;
    /// <summary>
    /// All of these bits share the one Flags word with EngineStarting (bit 3) and Grounded (bit 7),
    /// which are declared further down.
    /// </summary>
    public const uint Landed = 1 << 9, Oiled = 1 << 10, NitrousOn = 1 << 11, SkidModel = 1 << 12;
    public const uint NearLimit = 1 << 13, Wrecked8000 = 1 << 15, Realistic = 1 << 16, Far = 1 << 17;
    /// <summary>
    /// Used as the y acceleration both in the car's ballistic branch and for the falling
    /// helicopter.
    /// </summary>
    public const float Gravity = -9.8f;
    /// <summary>
    /// RadToDeg turns the radian-per-second rates into the degrees Quaternion.Euler and AngleAxis
    /// take; RoofProbe is how far along Up the surface is sampled when the car is upside down.
    /// </summary>
    const float Pi = 3.1415927f, HalfPi = 1.5707964f, RoofProbe = 1.5f, RadToDeg = 57.29578f;

    // The car being driven - its config, world and moving state.
    public readonly I76VehicleSetup Setup;
    /// <summary>
    /// Wheels is indexed front-left, front-right, back-left, back-right: Track comes from 0 and 1,
    /// Wheelbase from 0 and 2, and drive grip from 2 and 3. A Middle entry stays null unless the
    /// setup has that wheel, so every loop over Middle checks for null.
    /// </summary>
    public readonly I76Engine Engine;
    readonly I76WorldBuilder world;
    public readonly I76Wheel[] Wheels = new I76Wheel[4], Middle = new I76Wheel[2];
    /// <summary>
    /// Right, Up and Forward are advanced together by Rotate, Settle or a LookRotation, so they
    /// stay one basis; Accel is the last ground acceleration and drives suspension lean.
    /// </summary>
    public Vector3 Position, Velocity, AngularVel, Right = Vector3.right, Up = Vector3.up, Forward = Vector3.forward, Accel;
    /// <summary>
    /// InvSpeed is 1e30 below 0.0001 speed so that multiplying by it never divides by zero;
    /// SignedSpeed is negative when moving against Forward; Direction scales drive and skid
    /// steering and goes to Engine as the reverse test Direction &lt; 0.
    /// </summary>
    public float Speed, InvSpeed = 1e30f, SignedSpeed, Steer, Throttle, Direction = 1f;
    /// <summary>
    /// GearMode 0 turns any throttle into full braking and GearMode 2 zeroes forward throttle;
    /// Surface indexes the mission's surface table.
    /// </summary>
    public int GearMode = 3, Surface;
    public uint Flags = EngineOn | SkidModel;
    /// <summary>
    /// StartEngineKey is a one-shot request: when the car is not Dead, Timers toggles the engine
    /// and clears it.
    /// </summary>
    public bool Handbrake, XAustOn, StartEngineKey, IsPlayer, ScriptDriven;
    /// <summary>
    /// One countdown serves every timed flag, and SetTimed overwrites it.
    /// </summary>
    public float TimerLeft;
    public bool TimerOn;
    public const uint EngineStarting = 1u << 3;

    // Where the wheels touch and the ground beneath - the renderer puts the car on these.
    public Vector3 GroundNormal = Vector3.up;
    /// <summary>
    /// Gravity scaled by the cube of the ground normal's y: flat ground gives 9.8, and a normal
    /// with y 0.8 gives 0.512 * 9.8 ≈ 5.02.
    /// </summary>
    public float NormalForce = 9.8f;
    /// <summary>
    /// heightAbove is how high the ballistic test position sat above terrain last step;
    /// groundHeight is the terrain height at the last ground step, and the 35-unit drop test
    /// compares against it.
    /// </summary>
    float heightAbove, groundHeight;

    // Per-car constants, from the setup.
    public readonly float Track, Wheelbase, SteerGain, RearAxle, SkidYawRate, TorqueScale, InvMass;
    /// <summary>
    /// Track, Wheelbase, SteerGain, RearAxle, SkidYawRate, TorqueScale and InvMass are fixed by the
    /// constructor, while BrakeDecel stays writable.
    /// </summary>
    public float BrakeDecel;
    /// <summary>
    /// Indexed by Settle's lifted-wheel mask (front-left 8, front-right 4, back-left 2, back-right
    /// 1), each entry is the local (x, z) point the body tilts around. For example, mask 12, both
    /// front wheels lifted, uses (0, -halfBase). Masks the constructor leaves unset stay (0, 0),
    /// the body centre.
    /// </summary>
    readonly Vector2[] pivots = new Vector2[16];
    /// <summary>
    /// Eased suspension offsets kept between Sway calls.
    /// </summary>
    float swayLeft, swayRight, swayRear;
    public bool Unregistered;

    // Motion events.
    public event Action<I76VehicleSim, float, Vector3> Damage;
    /// <summary>
    /// Damage passes an amount and a direction.
    /// </summary>
    public event Action<I76VehicleSim> Wrecked, WreckExpired;

    /// <summary>
    /// Pending contact: OnCollide or CheckContact fills it, and RespondToContact or StepHeli clears
    /// it.
    /// </summary>
    public I76Contact Contact;
    public Vector3 ColliderCenter;
    public float ColliderRadius;

    // The steering wheel's animation frames.
    const int SteeringWheelFrames = 36, SteeringWheelRest = 9;
    /// <summary>
    /// Frames run from 0 to 36 with 9 at rest; UpdateSteeringWheelTarget sets the target and
    /// StepSteeringWheel eases toward it.
    /// </summary>
    public int SteeringWheelFrame = SteeringWheelRest, SteeringWheelTarget = SteeringWheelRest;

    // The helicopter - climbs and hovers off Throttle.
    public const uint Grounded = 1u << 7;
    public bool Heli;
    /// <summary>
    /// HeliThrottle and HeliSide are eased copies of Throttle and Steer; HeliHeight is the height
    /// to hold above terrain.
    /// </summary>
    public float HeliThrottle, HeliSide, HeliHeight;
    public int HeliHealth = 600;
    public event Action<I76VehicleSim> HeliShot;
    /// <summary>
    /// HeliSnap and HeliEaseMax are shared with the car code through SmoothToward and
    /// StepSteeringWheel.
    /// </summary>
    const float HeliPower = 20.2f, HeliDrag = -0.00155f, HeliAhead = 2f, HeliLift = 19.6f;
    /// <summary>
    /// HeliLowest is the height below which the controls are ignored; HeliLiftOff is the hover
    /// height set when a grounded machine gets throttle.
    /// </summary>
    const float HeliSnap = 0.005f, HeliEaseMax = 0.95f, HeliLowest = 10f, HeliLiftOff = 20f;

    /// <summary>
    /// Builds the wheels, derives the per-car constants from their placement, then puts the car on
    /// the terrain with its wheels and ground normal initialised. p_melee scales the brakes by the
    /// setup's BrakeLevel. For example, wheels at z 1.5 and -1.5 give Wheelbase 3, SteerGain 1/6
    /// and SkidYawRate ≈ 0.885.
    /// </summary>
    public I76VehicleSim(I76VehicleSetup p_setup, I76WorldBuilder p_world, Vector3 p_position, Quaternion p_rotation, bool p_melee = false)
    {
        Setup = p_setup;
        world = p_world;
        Engine = new I76Engine(p_setup.EnginePeak);
        for ( int i = 0; i < 4; i++ )
            Wheels[i] = new I76Wheel(p_setup.WheelPlace[i], p_setup.WheelGrip[i]);
        for ( int i = 0; i < 2; i++ )
            if ( p_setup.HasMiddle[i] ) Middle[i] = new I76Wheel(p_setup.MiddlePlace[i], p_setup.MiddleGrip);
        Track = Mathf.Abs(Wheels[0].Place.x - Wheels[1].Place.x);
        // The 0.5 floor keeps SteerGain and SkidYawRate finite when wheels 0 and 2 share a z.
        Wheelbase = Mathf.Max(0.5f, Mathf.Abs(Wheels[0].Place.z - Wheels[2].Place.z));
        SteerGain = 1f / (Wheelbase * 2f);
        RearAxle = Wheels[2].Place.z;
        SkidYawRate = 2.656179f / Wheelbase;
        // A blower gives 25% more drive through LongitudinalAccel.
        TorqueScale = p_setup.Blower ? 1.25f : 1f;
        InvMass = 1f / p_setup.Mass;
        // For example, a mass of 1150 gives BrakeDecel 2 outside melee; LongitudinalAccel then
        // multiplies it by the throttle and by 8.
        BrakeDecel = InvMass * 2300f * (p_melee ? p_setup.BrakeLevel : 1f);
        float halfTrack = Track * 0.5f, halfBase = Wheelbase * 0.5f;
        // These are half-track and half-wheelbase offsets for the masks Settle looks up.
        pivots[3] = new Vector2(0f, halfBase);  pivots[5] = new Vector2(-halfTrack, 0f);  pivots[7] = new Vector2(-halfTrack, halfBase);
        pivots[10] = new Vector2(halfTrack, 0f);  pivots[11] = new Vector2(halfTrack, halfBase);
        pivots[12] = new Vector2(0f, -halfBase);  pivots[13] = new Vector2(-halfTrack, -halfBase);  pivots[14] = new Vector2(halfTrack, -halfBase);

        // A car spawns held up by its own springs, so start it sat on the ground.
        Position = p_position;
        Right = p_rotation * Vector3.right;
        Up = p_rotation * Vector3.up;
        Forward = p_rotation * Vector3.forward;
        // Recording groundHeight here gives the long-drop wreck test a starting reference.
        Position.y = world.GroundAt(Position);
        groundHeight = Position.y;
        // Each wheel's ground is read at its own world position, which already includes its
        // Travel.
        for ( int i = 0; i < 4; i++ ) Wheels[i].InitGround(world.GroundAt(WheelWorld(i)));
        for ( int i = 0; i < 2; i++ ) if ( Middle[i] != null ) Middle[i].InitGround(world.GroundAt(MiddleWorld(i)));
        Surface = world.SurfaceAt(Position.x, Position.z);
        // Only the normal is used from this call; the height already came from the first GroundAt.
        world.GroundAt(Position, out GroundNormal);
        NormalForce = GroundNormal.y * GroundNormal.y * GroundNormal.y * 9.8f;
        // Called once with zero throttle, speed and time step before any Step.
        Engine.Update(0f, 0f, Flags, false, GearMode, 0f);
    }

    /// <summary>
    /// Built from Forward and Up each time it is read, so callers always see the current basis.
    /// </summary>
    public Quaternion Rotation { get { return Quaternion.LookRotation(Forward, Up); } }

    /// <summary>
    /// The wheel's local Place, with its suspension Travel added along Up, expressed in the car's
    /// basis.
    /// </summary>
    public Vector3 WheelWorld(int p_wheel)
    {
        Vector3 p = Wheels[p_wheel].Place;
        return Position + Right * p.x + Up * (p.y + Wheels[p_wheel].Travel) + Forward * p.z;
    }
    public Vector3 MiddleWorld(int p_middle)
    {
        Vector3 p = Middle[p_middle].Place;
        return Position + Right * p.x + Up * (p.y + Middle[p_middle].Travel) + Forward * p.z;
    }

    // Oil takes all the grip off any surface that has some.
    float SurfaceGrip()
    {
        // Column 0 of the surface table is grip. Oil zeroes only a grip above 0.2; a grip of 0.2
        // or less is returned unchanged.
        float grip = world.Mission.Surface(Surface, 0);
        return grip > 0.2f && (Flags & Oiled) != 0 ? 0f : grip;
    }
    // All four wheel grips summed.
    float GripSum { get { return Wheels[0].Grip + Wheels[1].Grip + Wheels[2].Grip + Wheels[3].Grip; } }
    /// <summary>
    /// WheelGrip, WheelRolling and SurfaceRolling expose the same sums and surface column that the
    /// integrators use.
    /// </summary>
    public float WheelGrip { get { return GripSum; } }
    public float WheelRolling { get { return Wheels[0].Rolling + Wheels[1].Rolling + Wheels[2].Rolling + Wheels[3].Rolling; } }
    public float SurfaceRolling { get { return world.Mission.Surface(Surface, 1); } }

    // The highest throttle that does not make the tyres slip.
    public float GripThrottle(float p_sign)
    {
        // Binary search over six halvings, starting at half throttle in the direction of p_sign.
        // With p_sign 1, no slip at 0.5 tries 0.75, and a slip there tries 0.625, and so on; the
        // final step is 1/64. If every try slips the result stays 0, and p_sign 0 always gives 0.
        float throttle = 0f, prev = p_sign * 0.5f, step = prev;
        for ( int i = 0; i < 6; i++ )
        {
            step *= 0.5f;
            bool slipped = false;
            // slipped is fresh each iteration, so each probe is judged on its own.
            LongitudinalAccel(prev, false, Flags, ref slipped);
            if ( slipped ) prev -= step;
            else { throttle = prev; prev += step; }
        }
        return throttle;
    }
    // The most the wheels can steer the car without sliding.
    public float MaxSteer()
    {
        // Below 0.0001 speed no lateral grip is used, so full lock is allowed.
        if ( Speed < 0.0001f ) return 1f;
        float grip = GripSum;
        // The same yaw demand SteerYawRate uses before its wheel limit. For example, SteerGain 1/6
        // at speed 10 gives 16.7, capped at grip * 7.84.
        float yaw = Mathf.Min(SteerGain * Speed * Speed, grip * 7.84f);
        // The ratio of the grip budget (SteerYawRate's max) to that demand, capped at 1.
        return Mathf.Min(1f, NormalForce * Setup.SuspensionGrip * grip * SurfaceGrip() * 0.25f / yaw);
    }
    // Ease one value toward another; a step too small to see snaps to the
    // target, and a rate outside the easing range takes the fallback.
    public static float SmoothToward(float p_from, float p_to, float p_k, float p_otherwise)
    {
        // For p_k in [0, 0.95) the value moves the fraction p_k of the gap (0 toward 1 with k 0.1
        // gives 0.1), and a gap under 0.005 snaps to the target. Any other p_k returns
        // p_otherwise, which callers usually set to the target, so a time step too large to ease
        // simply jumps.
        return p_k >= 0f && p_k < HeliEaseMax && Mathf.Abs(p_to - p_from) >= HeliSnap ? (p_to - p_from) * p_k + p_from :
               p_k >= 0f && p_k < HeliEaseMax ? p_to : p_otherwise;
    }

    /// <summary>
    /// Setting a new timed flag restarts the shared timer, so an earlier timed flag still set will
    /// now end with this one.
    /// </summary>
    public void SetTimed(uint p_flag, float p_time)
    {
        TimerLeft = p_time;
        TimerOn = true;
        Flags |= p_flag;
    }
    public void StartNitrous() { SetTimed(NitrousOn, 15f); }

    // The countdown flags - starting the engine, nitrous, oil, a wreck expiring.
    public void Timers(float p_dt)
    {
        // A dead car loses both engine bits every call, and the start key is only read while
        // alive.
        if ( (Flags & Dead) != 0 ) Flags &= ~(EngineOn | EngineStarting);
        else
        {
            if ( StartEngineKey )
            {
                if ( (Flags & EngineOn) == 0 ) StartCar();
                else StopEngine();
            }
            StartEngineKey = false;
        }
        // The decrement happens only while TimerOn, because && short-circuits.
        if ( TimerOn && (TimerLeft -= p_dt) <= 0f )
        {
            TimerLeft = 0f;
            TimerOn = false;
            // All four timed flags end together; EngineOn is set only when EngineStarting was the
            // only one of them set, and WreckExpired fires only when Wrecked8000 was alone.
            uint done = Flags & (EngineStarting | Oiled | NitrousOn | Wrecked8000);
            Flags &= ~(EngineStarting | Oiled | NitrousOn | Wrecked8000);
            if ( done == EngineStarting ) Flags |= EngineOn;
            else if ( done == Wrecked8000 ) WreckExpired?.Invoke(this);
        }
    }
    public void UpdateSteeringWheelTarget()
    {
        float turn = Steer;
        // Steer -1 gives (int)27 + 9 = 36, Steer 0 gives 9, Steer 1 gives 0, and Steer -0.5 gives
        // 13 + 9 = 22.
        SteeringWheelTarget = turn < 0f ? (int)(-turn * (SteeringWheelFrames - 9)) + SteeringWheelRest :
                                          (int)(-turn * SteeringWheelRest) + SteeringWheelRest;
    }
    public void StepSteeringWheel(float p_dt)
    {
        float k = p_dt * 2f;
        float step = SteeringWheelTarget - SteeringWheelFrame;
        // k is twice the time step, and the int cast truncates toward zero. From 9 toward 22 with
        // a step of 0.1, k is 0.2 and the frame becomes (int)11.6 = 11. With k above 0.95 the
        // frame jumps straight to the target.
        SteeringWheelFrame = k >= 0f && k <= HeliEaseMax && Mathf.Abs(step) >= HeliSnap ? (int)(step * k + SteeringWheelFrame) : SteeringWheelTarget;
    }
    public void StartCar()
    {
        // Does nothing while running or dead, so repeated key presses do not restart the timer.
        if ( (Flags & (EngineOn | Dead)) != 0 ) return;
        // EngineOn is set by Timers when this countdown ends; with a zero length that happens on
        // the next Timers call.
        SetTimed(EngineStarting, StartSoundLength());
    }
    public void StopEngine() { Flags &= ~EngineOn; }
    float StartSoundLength()
    {
        I76EngSnd snd = Setup.EngineSound;
        // Only the player's car waits for a start sound; every other car starts on the next Timers
        // call.
        if ( !IsPlayer || snd == null ) return 0f;
        // The start clip and its duration are chosen by Engine.Fraction.
        int index = snd.StartIndex(Engine.Fraction);
        return snd.Start[index] == null ? 0f : snd.StartTime[index];
    }

    /// <summary>
    /// The order matters. The contact response and FlipCheck change velocity and orientation before
    /// integration, and FlipCheck clears Landed, so IntegrateGround always tests the ballistic
    /// position first. Ground bookkeeping runs only when the car ends the step on the ground, and
    /// the engine updates last with the final signed speed.
    /// </summary>
    public void Step(float p_dt)
    {
        RespondToContact(p_dt);
        FlipCheck();
        // Dead and wrecked cars are held on full brake.
        if ( (Flags & (Dead | Wrecked8000)) != 0 ) Throttle = -1f;
        uint before = Flags;
        // Captured before integration so that an air-to-ground transition can be detected
        // afterwards.
        bool landing = (Flags & Airborne) != 0;
        uint returned;
        float signed;
        Vector3 accel;
        IntegrateGround(p_dt, out returned, out signed, out accel);
        Accel = accel;
        SignedSpeed = signed;
        Speed = Mathf.Abs(signed);
        InvSpeed = Speed < 0.0001f ? 1e30f : 1f / Speed;
        if ( (returned & Airborne) == 0 )
        {
            // On touchdown a live car raises Damage with its landing speed, and raises Wrecked
            // first if it fell more than 35 below the last ground height.
            if ( landing && (Flags & (Dead | Wrecked8000)) == 0 )
            {
                // has fallen a long way down - wrecked
                if ( groundHeight - Position.y > 35f )
                    Wrecked?.Invoke(this);
                Damage?.Invoke(this, Velocity.magnitude, -Velocity);
            }
            Flags = returned;
            // Every wheel, middle ones included, spins at the car's signed speed.
            for ( int i = 0; i < 4; i++ )
                Wheels[i].SpinSpeed = signed;
            for ( int i = 0; i < 2; i++ )
                if ( Middle[i] != null ) Middle[i].SpinSpeed = signed;
            // When Up points down, the surface and ground are read 1.5 along Up, under the roof.
            Vector3 probe = Up.y < 0f ? Position + Up * RoofProbe : Position;
            Surface = world.SurfaceAt(probe.x, probe.z);
            groundHeight = world.GroundAt(probe, out GroundNormal);
            NormalForce = GroundNormal.y * GroundNormal.y * GroundNormal.y * 9.8f;
            // before is taken after FlipCheck, so p_keep reflects the Skidding state from before
            // this step.
            Settle(p_dt, (before & (Landed | Skidding)) != 0, false);
            // moving fast over a surface that hurts the car
            if ( Speed > 7.65f )
            {
                // Column 4 holds an integer in the float's bits, so it is reinterpreted rather
                // than converted; a positive value deals value * dt damage per step while faster
                // than 7.65.
                int mud = BitConverter.SingleToInt32Bits(world.Mission.Surface(Surface, 4));
                if ( mud > 0 ) Damage?.Invoke(this, mud * p_dt, Vector3.zero);
            }
        }
        else
        {
            // In the air, each wheel updates against the ground below it with its airborne
            // argument true and the sink value from surface 0.
            Flags = returned;
            for ( int i = 0; i < 4; i++ )
            {
                Vector3 working = WheelWorld(i);
                Wheels[i].Update(working, world.GroundAt(working), true, 0f, world.Mission.Surface(0, 2));
            }
            for ( int i = 0; i < 2; i++ )
                if ( Middle[i] != null )
                {
                    Vector3 working = MiddleWorld(i);
                    Middle[i].Update(working, world.GroundAt(working), true, 0f, world.Mission.Surface(0, 2));
                }
        }
        // Engine update shared by both the ground and the air paths.
        Engine.Update(Throttle, signed, Flags, Direction < 0f, GearMode, p_dt);
    }

    // The helicopter moves differently from the car and never hooks onto the car update.
    public void MakeHeli()
    {
        // Replaces all Flags, so the machine starts grounded with the engine on; it is then
        // advanced with StepHeli, not Step.
        Heli = true;
        Flags = Grounded | EngineOn;
    }
    public void SetHeliHeight(float p_height)
    {
        HeliHeight = p_height;
        // A zero or negative height leaves Grounded as it was.
        if ( p_height > 0f ) Flags &= ~(uint)Grounded;
    }
    // A hit bigger than the health left brings the machine down.
    public bool HeliDamage(I76Hit p_hit)
    {
        // Already falling or dead machines take no more damage, and the call returns false.
        if ( (Flags & (Wrecked8000 | Dead)) != 0 ) return false;
        // Kinds is a bitmask over four damage kinds, with Amount holding one value per kind.
        for ( int i = 0; i < 4; i++ )
            if ( (p_hit.Kinds & (1 << i)) != 0 )
            {
                // The first kind whose amount exceeds the health left starts the fall and returns
                // true. An amount equal to the health leaves 0 and keeps flying. For example,
                // health 100 hit by 60 and 50 goes to 40, then falls.
                if ( HeliHealth < p_hit.Amount[i] ) { StartFall(); return true; }
                HeliHealth -= p_hit.Amount[i];
            }
        return false;
    }
    void StartFall()
    {
        HeliHealth = 0;
        Flags |= Wrecked8000;
        // A fixed tumble that HeliFly applies each step while Wrecked8000 is set.
        AngularVel = new Vector3(-0.2f, 0f, 0.5f);
        HeliShot?.Invoke(this);
    }
    public void StepHeli(float p_dt)
    {
        // Any contact while flying brings the machine down, and the contact is cleared every step.
        if ( Contact.Active && (Flags & (Dead | Wrecked8000)) == 0 ) StartFall();
        Contact = default(I76Contact);
        if ( (Flags & Dead) != 0 ) return;
        // A grounded machine given throttle lifts off toward a 20 hover height.
        if ( (Flags & Grounded) != 0 && Throttle > 1e-4f ) { HeliHeight = HeliLiftOff; Flags &= ~Grounded; }
        HeliFly(p_dt);
        // Dead is set inside HeliFly, and a dead machine returns early above, so Wrecked fires
        // only on the step the machine comes to rest.
        if ( (Flags & Dead) != 0 ) Wrecked?.Invoke(this);
    }
    /// <summary>
    /// Works on local copies and writes them all back at the end. A falling machine moves
    /// ballistically and tumbles until it rests on the ground. A flying one steers by an
    /// acceleration vector and eases its height toward terrain plus HeliHeight. A grounded one only
    /// has its orientation rebuilt.
    /// </summary>
    void HeliFly(float p_dt)
    {
        uint flags = Flags;
        Vector3 position = Position;
        Vector3 velocity = Velocity;
        Vector3 drag = Vector3.zero;
        float signed = Speed;
        Vector3 forward = new Vector3(Forward.x, 0f, Forward.z).normalized;
        Vector3 right = new Vector3(Right.x, 0f, Right.z).normalized;
        Quaternion rotation = Rotation;
        // Same easing range as SmoothToward; outside it the controls jump straight to their
        // targets.
        bool easing = p_dt >= 0f && p_dt < HeliEaseMax;
        if ( (flags & Wrecked8000) != 0 )
        {
            position += velocity * p_dt;
            position.y += (Gravity * 0.5f) * p_dt * p_dt;
            velocity.y += Gravity * p_dt;
            float ground = world.GroundAt(position);
            // Within 0.5 of the ground the machine is put on it and stops falling, but keeps its
            // horizontal velocity.
            if ( position.y <= ground + 0.5f )
            {
                position.y = ground;
                velocity.y = 0f;
            }
            rotation *= Quaternion.Euler(AngularVel * (p_dt * RadToDeg));
            // a second check of the ground - settled - lands the machine for good
            if ( world.GroundAt(position) == position.y ) flags |= Dead;
        }
        else if ( (flags & Grounded) == 0 )
        {
            // Below HeliLowest the controls are zeroed. Otherwise they ease at the time step as
            // the rate: Throttle 1 from 0 with a 0.05 step gives 0.05.
            HeliThrottle = position.y < HeliLowest ? 0f : easing && Mathf.Abs(Throttle - HeliThrottle) >= HeliSnap ? HeliThrottle + (Throttle - HeliThrottle) * p_dt : Throttle;
            HeliSide = position.y < HeliLowest ? 0f : easing && Mathf.Abs(Steer - HeliSide) >= HeliSnap ? HeliSide + (Steer - HeliSide) * p_dt : Steer;
            // Forward and side acceleration, at most ±20.2.
            float thrust = HeliThrottle * HeliPower, sway = HeliSide * HeliPower;
            // A non-player with no forward thrust brakes along its own velocity. If the braking
            // covers its whole speed, it stops outright (keeping sideways sway above speed 1);
            // otherwise it decelerates by thrust along its direction of travel.
            if ( thrust <= 0f && !IsPlayer )
            {
                if ( signed <= -thrust ) { if ( signed > 1f ) drag = new Vector3(right.x * sway - velocity.x, -velocity.y, right.z * sway - velocity.z); else if ( signed > 0f ) drag = -velocity; else { signed = 0f; velocity = Vector3.zero; } }
                else drag = right * sway + velocity / signed * thrust;
            }
            else drag = forward * thrust + right * sway;
            // Quadratic drag above speed 1: at speed 40 it is 40 * 40 * 0.00155 ≈ 2.48 against the
            // motion.
            if ( signed > 1f ) drag += velocity * (signed * HeliDrag);
            Vector3 before = velocity;
            // Constant-acceleration update, the same form as Integrate.
            position += (drag * (0.5f * p_dt) + velocity) * p_dt;
            velocity += drag * p_dt;
            // A braking non-player whose velocity reverses is stopped rather than allowed to back
            // up.
            if ( !IsPlayer && HeliThrottle < 0f && Vector3.Dot(velocity, before) < 0f ) { velocity = Vector3.zero; drag = Vector3.zero; }
            float ground = world.GroundAt(position);
            if ( position.y < ground ) { velocity = Vector3.zero; drag = Vector3.zero; flags |= Dead; }
            // Holds height over the higher of the ground here and the ground where the velocity
            // will be in 2 seconds, so rises ahead are climbed early.
            float want = Mathf.Max(ground, world.GroundAt(position + velocity * HeliAhead)) + HeliHeight;
            // The height eases at half the time step, with the same snap and fallback rules as
            // SmoothToward.
            float hover = p_dt * 0.5f;
            position.y = hover >= 0f && hover < HeliEaseMax && Mathf.Abs(want - position.y) >= HeliSnap
                ? (want - position.y) * hover + position.y
                : want;
        }
        // Not falling: up is the acceleration plus 19.6 upward, normalised, so accelerating tilts
        // the machine into the motion. It faces its velocity when moving forward at 1 or more.
        if ( (flags & Wrecked8000) == 0 )
        {
            AngularVel = Vector3.zero;
            Vector3 lift = (drag + new Vector3(0f, HeliLift, 0f)).normalized;
            Vector3 facing = signed >= 1f && Vector3.Dot(forward, velocity) > 0f ? velocity : forward;
            // The two cross products build a forward at right angles to the lift vector before the
            // LookRotation.
            rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.Cross(lift, facing).normalized, lift), lift);
        }
        Accel = drag;
        Velocity = velocity;
        Speed = velocity.magnitude;
        InvSpeed = Speed < 0.0001f ? 1e30f : 1f / Speed;
        // The helicopter's signed speed is never negative.
        SignedSpeed = Speed;
        Position = position;
        Flags = flags;
        Right = rotation * Vector3.right;
        Up = rotation * Vector3.up;
        Forward = rotation * Vector3.forward;
    }

    // Drops a car on the ground and balances it - the spawn placement.
    public void PlaceOnGround(float p_dt)
    {
        // This overload returns the height and writes GroundNormal.
        Position.y = world.GroundAt(Position, out GroundNormal);
        Accel = Vector3.zero;
        // Place mode skips the wheel updates and always plants the car flat on its wheels' floor.
        Settle(p_dt, false, true);
        Flags &= ~Far;
    }

    // A car out of sight or off to one side - kept moving, the springs never bothered.
    public void StepFar(float p_dt)
    {
        // Skidding is cleared on every far step, so a car returning near starts gripping.
        Flags &= ~Skidding;
        // Only on the first far step is the ground reset to flat.
        if ( (Flags & I76VehicleSim.Far) == 0 )
        {
            GroundNormal = Vector3.up;
            NormalForce = 9.8f;
        }
        float signed = IntegrateSimple(p_dt);
        Speed = Mathf.Abs(signed);
        InvSpeed = Speed <= 0.0001f ? 1e30f : 1f / Speed;
        SignedSpeed = signed;
        // Far cars always use surface 2 and a flat normal.
        Surface = 2;
        GroundNormal = Vector3.up;
        Flags |= Far;
        Engine.Update(Throttle, signed, Flags, Direction < 0f, GearMode, p_dt);
    }

    // A simpler model, for a car nobody is looking at.
    float IntegrateSimple(float p_dt)
    {
        // The simple model has no air or skid state.
        Flags &= ~(Skidding | Airborne | Landed);
        bool still;
        Quaternion rot;
        float yaw, result;
        Vector3 pos, vel;
        // Predict works at the current Steer and Throttle; only its yaw is kept as spin.
        result = Predict(Steer, Throttle, p_dt, out pos, out vel, out rot, out yaw, out still);
        AngularVel = new Vector3(0f, yaw, 0f);
        // When stopped with no forward throttle, position and orientation are left as they are.
        if ( still ) { Velocity = Vector3.zero; return 0f; }
        Right = rot * Vector3.right;
        Up = rot * Vector3.up;
        Forward = rot * Vector3.forward;
        Position = pos;
        Velocity = vel;
        return result;
    }
    /// <summary>
    /// A one-step lookahead for any steer and throttle; Predict puts Steer back, so this car's
    /// fields end as they were.
    /// </summary>
    public void PredictStep(float p_steer, float p_throttle, float p_dt, out Vector3 p_pos, out Vector3 p_vel, out Quaternion p_rotation)
    {
        bool settled;
        Predict(p_steer, p_throttle, p_dt, out p_pos, out p_vel, out p_rotation, out _, out settled);
    }
    /// <summary>
    /// One grip-only step. Speed is assumed along Forward with the sideways part dropped, and the
    /// acceleration is the longitudinal drive plus the centripetal term Right * yaw * speed. The
    /// new heading is the old one projected onto the ground plane and turned by yaw * dt about
    /// GroundNormal.
    /// </summary>
    float Predict(float p_steer, float p_throttle, float p_dt, out Vector3 p_pos, out Vector3 p_vel, out Quaternion p_rot, out float p_yaw, out bool p_still)
    {
        p_still = false;
        Vector3 forward = Forward;
        p_rot = Quaternion.LookRotation(forward, Up);
        p_pos = Position;
        p_yaw = 0f;
        float throttle = p_throttle;
        // Handbrake or GearMode 0 means full braking, and XAustOn doubles braking, so -1 becomes
        // -2.
        if ( Handbrake || GearMode == 0 ) throttle = -1f;
        if ( throttle < 0f && XAustOn ) throttle *= 2f;
        // Speed is unsigned; its sign is recovered from Velocity against Forward.
        float signed = Speed;
        if ( signed == 0f && throttle <= 0f )
        {
            p_vel = Vector3.zero;
            p_still = true;
            return 0f;
        }
        if ( Vector3.Dot(Velocity, forward) < 0f ) signed = -signed;
        bool slipped = false;
        float spare = 1f;
        // Skidding is stripped so that LongitudinalAccel uses Engine.Torque rather than peak
        // power.
        uint flags = Flags & ~(Skidding | Airborne | Landed);
        // SteerYawRate reads Steer, so p_steer is swapped in and the old value restored.
        float steerBefore = Steer;
        Steer = p_steer;
        float longitude = LongitudinalAccel(throttle, false, flags, ref slipped);
        float yaw = SteerYawRate(signed, ref slipped, ref spare);
        Steer = steerBefore;
        p_yaw = yaw;
        Vector3 pos = Position, vel = forward * signed;
        Integrate(ref pos, ref vel, forward * longitude + Right * (yaw * signed), p_dt);
        // A brake that would reverse the actual velocity stops the car at its current position.
        if ( throttle < 0f && Vector3.Dot(Velocity, vel) < 0f )
        {
            pos = Position;
            vel = Vector3.zero;
            signed = 0f;
        }
        else
        {
            signed = vel.magnitude;
            // Braking or coasting below speed 1 comes to rest.
            if ( throttle <= 0f && signed < 1f ) { signed = 0f; vel = Vector3.zero; }
            else if ( Vector3.Dot(vel, forward) < 0f ) signed = -signed;
        }
        p_rot = Quaternion.AngleAxis(yaw * p_dt * RadToDeg, GroundNormal) * Quaternion.LookRotation(Vector3.ProjectOnPlane(forward, GroundNormal), GroundNormal);
        p_pos = pos;
        p_vel = vel;
        return signed;
    }

    // The vehicle is upside down and close to a rolling stop - it rights itself or wrecks.
    void FlipCheck()
    {
        // Cosine between Up and the ground normal; below -0.8 the car is lying on its roof.
        float angle = Vector3.Dot(Up, GroundNormal);
        // The conditions are: on the roof, roll and pitch rates both under 0.628 rad/s, and not
        // airborne or dead.
        if ( Mathf.Abs(AngularVel.x) < 0.6283185f && Mathf.Abs(AngularVel.z) < 0.6283185f && Mathf.Abs(angle) > 0.8f && (Flags & (Airborne | Dead)) == 0 && angle < 0f )
        {
            // Realistic cars, and the player with the God cheat, are righted instantly. Negating
            // Up and Right is a half-turn about Forward, so the heading is kept.
            if ( (Flags & Realistic) != 0 || (IsPlayer && I76Cheats.God) )
            {
                Up = -Up;
                Right = -Right;
            }
            else
            {
                // Others are wrecked once and stop spinning.
                if ( (Flags & (Dead | Wrecked8000)) == 0 ) Wrecked?.Invoke(this);
                AngularVel = Vector3.zero;
            }
        }
        // Landed lasts at most from one IntegrateGround to the next FlipCheck.
        Flags &= ~Landed;
    }

    // Velocity Verlet - position and velocity together.
    static void Integrate(ref Vector3 p_pos, ref Vector3 p_vel, Vector3 p_acc, float p_dt)
    {
        // Exact for constant acceleration: position 0, velocity 10, acceleration 2 and a 0.5 step
        // give position 5.25 and velocity 11.
        p_pos = p_pos + (p_vel + p_acc * (p_dt * 0.5f)) * p_dt;
        p_vel = p_vel + p_acc * p_dt;
    }
    void Rotate(Vector3 p_rates, float p_dt)
    {
        // Rates are body-local radians per second, applied after the current rotation and
        // converted to degrees for Euler.
        Quaternion rot = Rotation * Quaternion.Euler(p_rates.x * p_dt * RadToDeg, p_rates.y * p_dt * RadToDeg, p_rates.z * p_dt * RadToDeg);
        Right = rot * Vector3.right;
        Up = rot * Vector3.up;
        Forward = rot * Vector3.forward;
    }

    // The vehicle on solid ground or in the air, as decided by Airborne.
    void IntegrateGround(float p_dt, out uint p_flags, out float p_signed, out Vector3 p_accel)
    {
        // Only the ground branch sets a non-zero acceleration; both air results leave it zero.
        p_accel = Vector3.zero;
        // Called from Step with Landed always cleared, so the ballistic test runs every step.
        if ( (Flags & Airborne) != 0 || (Flags & Landed) == 0 )
        {
            Vector3 air = Position, airVelocity = Velocity;
            air.x += airVelocity.x * p_dt;
            air.z += airVelocity.z * p_dt;
            // Gravity is added with the half a t² term, while horizontal motion is unchanged.
            air.y += (0.5f * p_dt * Gravity + airVelocity.y) * p_dt;
            airVelocity.y += p_dt * Gravity;
            float ground = world.GroundAt(air);
            float above = air.y - ground;
            // The car goes airborne when the test point is more than 0.5 above terrain. Once
            // airborne it stays so while its height above terrain keeps growing, even under 0.5.
            if ( ((Flags & Airborne) != 0 && heightAbove < above) || above > 0.5f )
            {
                heightAbove = above;
                Position = air;
                Velocity = airVelocity;
                p_signed = airVelocity.magnitude;
                Vector3 rates = AngularVel;
                // Pitch rate eases up toward 0.157 rad/s, a positive x rate that in Unity's
                // convention lowers the nose; faster rates are left alone.
                if ( rates.x < 0.15707964f )
                    rates.x = SmoothToward(rates.x, 0.15707964f, p_dt, 0.15707964f);
                AngularVel = rates;
                p_flags = (Flags & ~(Skidding | Landed | NearLimit)) | Airborne;
                Rotate(rates, p_dt);
                return;
            }
            heightAbove = above;
            // Touchdown puts the car on the terrain with its full air velocity, which the next
            // ground step flattens onto the ground plane.
            if ( (Flags & Airborne) != 0 )
            {
                air.y = ground;
                Position = air;
                Velocity = airVelocity;
                p_signed = airVelocity.magnitude;
                p_flags = (Flags & ~Airborne) | Landed;
                // Landing with more than 1 of sideways speed starts a skid.
                if ( Mathf.Abs(Vector3.Dot(Right, airVelocity)) > 1f ) p_flags |= Skidding;
                return;
            }
        }
        p_flags = Flags & ~NearLimit;
        // Up more than about 84 degrees from the ground normal counts as flipped, which brakes
        // fully and skips steering.
        bool flipped = Vector3.Dot(GroundNormal, Up) < 0.1f;
        float throttle = Throttle;
        if ( flipped || Handbrake || GearMode == 0 ) throttle = -1f;
        // GearMode 2 zeroes any non-negative throttle.
        if ( throttle > -0.0001f && GearMode == 2 ) throttle = 0f;
        if ( throttle < 0f && XAustOn ) throttle *= 2f;
        Vector3 velocityNow = Velocity;
        float signed = Vector3.Dot(Forward, velocityNow) < 0f ? -Speed : Speed;
        float powerLeft = 1f;
        bool skid, slipped;
        // Rolling the wrong way for Direction by more than 1 while on throttle forces a skid; for
        // example, Direction 1, moving backward at 2 with throttle on.
        if ( -1f <= Direction * signed || throttle < 1e-4f )
        {
            skid = (p_flags & Skidding) != 0;
            slipped = false;
            // Handbrake above speed 2 skids. On the step the skid starts, the skid yaw rate is
            // scaled by a tenth of the signed speed, so 20 gives a factor of 2.
            if ( Handbrake && Speed > 2f )
            {
                skid = slipped = true;
                if ( (p_flags & Skidding) == 0 ) powerLeft = signed * 0.1f;
            }
        }
        else { skid = slipped = true; p_flags |= Skidding; }
        float longitude = LongitudinalAccel(throttle, false, p_flags, ref slipped);
        if ( slipped ) skid = true;
        // Blend factor: SteerYawRate lowers it below 1 when lateral use passes max, which marks
        // NearLimit and scales the turn.
        float yaw = 1f;
        float rate = 0f;
        if ( !skid && !flipped )
        {
            rate = SteerYawRate(signed, ref slipped, ref yaw);
            if ( slipped ) skid = true;
        }
        // DragAndSlope can also force the skid when the slope beats the grip.
        DragAndSlope(flipped, ref skid, ref slipped, out Vector3 drag, out Vector3 slope);
        Vector3 position = Position, velocity;
        if ( !skid )
        {
            // Gripping branch. Velocity is rebuilt along Forward, which drops any sideways speed,
            // unless near the limit, where the real velocity is kept and the turn is scaled by the
            // blend.
            float turn = rate;
            if ( yaw < 1f )
            {
                velocity = velocityNow;
                p_flags |= NearLimit;
                turn *= yaw;
            }
            else velocity = Forward * signed;
            drag = drag + Right * (turn * signed);
            // Braking is integrated with drag, while drive is added later through slope.
            if ( throttle < 0f ) drag = drag + Forward * longitude;
            Integrate(ref position, ref velocity, drag, p_dt);
            // A velocity reversed by braking or drag is stopped at the old position instead.
            if ( Vector3.Dot(velocity, velocityNow) < 0f )
            {
                velocity = Vector3.zero;
                position = Position;
            }
            slope = throttle > 0f ? Forward * longitude + slope : slope;
        }
        else
        {
            // Sliding branch: the car keeps its real velocity, drag and drive always apply, and
            // the yaw eases toward the steering target.
            p_flags |= Skidding;
            velocity = velocityNow;
            Integrate(ref position, ref velocity, drag, p_dt);
            if ( Vector3.Dot(velocity, velocityNow) < 0f )
            {
                velocity = Vector3.zero;
                position = Position;
            }
            slope = Forward * longitude + slope;
            // Target yaw is Steer * Direction * π rad/s, scaled down by the speed below 1 so a
            // near-stationary skid barely turns.
            float target = Steer * Direction * Pi;
            if ( Speed < 1f ) target *= Speed;
            rate = SmoothToward(AngularVel.y, target, SkidYawRate * p_dt, target) * powerLeft;
        }
        // Slope and drive are applied after the branch with the same constant-acceleration terms.
        position += slope * (p_dt * p_dt * 0.5f);
        velocity += slope * p_dt;
        p_accel = drag + slope;
        // The body turns about the rear axle point: that point is stored, the basis is spun about
        // Up, and the position is solved back from the same point.
        Vector3 pivot = position + Forward * RearAxle;
        Quaternion spin = Quaternion.AngleAxis(rate * p_dt * RadToDeg, Up);
        Right = spin * Right;
        Forward = spin * Forward;
        position = pivot - Forward * RearAxle;
        // The component along the ground normal is removed, so ground motion stays in the ground
        // plane.
        velocity -= GroundNormal * Vector3.Dot(velocity, GroundNormal);
        p_signed = velocity.magnitude;
        if ( Vector3.Dot(velocity, Forward) < 0f ) p_signed = -p_signed;
        // braking and nearly stopped - come to rest
        if ( throttle < 0f && p_signed > -1f && p_signed < 1f )
        {
            // Below 1 of speed, braking stops the car and ends the skid.
            skid = false;
            p_signed = 0f;
            velocity = Vector3.zero;
            p_flags &= ~(Skidding | NearLimit);
        }
        // sliding with little sideways speed left - no reason left to slide
        if ( skid && !slipped )
        {
            // A skid that did not come from lost grip ends once sideways speed is under 3.
            float across = Vector3.Dot(Right, velocity);
            if ( across > -3f && across < 3f )
                p_flags &= ~(Skidding | NearLimit);
        }
        Position = position;
        Velocity = velocity;
        // Only yaw is set here; pitch and roll rates come from Settle and contacts.
        AngularVel.y = rate;
    }

    // Engine drive or braking along the car's heading, capped by the tyres' grip.
    float LongitudinalAccel(float p_throttle, bool p_airCall, uint p_flags, ref bool p_slipped)
    {
        // Returns acceleration along Forward. There is no drive with the engine off or in GearMode
        // 2, and a throttle within ±0.0001 gives 0.
        if ( p_throttle > 0f && ((p_flags & EngineOn) == 0 || GearMode == 2) ) return 0f;
        float weight = NormalForce * 0.25f;
        // going is true when moving backward, and then braking is negated so that it opposes the
        // motion.
        float forward = Vector3.Dot(Velocity, Forward);
        bool going = forward < 0f;
        float grip = SurfaceGrip() * weight;
        float accel = 0f;
        // p_airCall or Skidding uses the full Peak * Health power instead of the engine's current
        // Torque.
        bool rolling = p_airCall || (p_flags & Skidding) != 0;
        if ( p_airCall ) p_throttle = -1f;
        if ( p_throttle >= -0.0001f )
        {
            // Drive is capped by the rear wheels' grip times the surface grip and a quarter of
            // NormalForce.
            if ( p_throttle >= 0.0001f )
            {
                grip = grip * (Wheels[2].Grip + Wheels[3].Grip);
                float power = rolling ? Engine.Peak * Engine.Health : Engine.Torque;
                accel = TorqueScale * power * InvMass;
                if ( (Flags & NitrousOn) != 0 ) accel *= 5f;
                // Above speed 1 the drive is divided by speed, so it falls off as the car goes
                // faster; nitrous multiplies it by 5 first.
                if ( Speed > 1f ) accel *= InvSpeed;
                if ( accel < 0.0001f ) accel = 0.0001f;
                accel *= p_throttle;
                if ( grip < accel )
                {
                    p_slipped = true;
                    accel = grip;
                }
                accel = accel * Direction;
            }
        }
        else
        {
            // The brake cap is negative: all four wheels' grip times the surface grip and a
            // quarter of NormalForce.
            grip = -GripSum * grip;
            if ( Speed > 1f )
            {
                // Braking acts only above speed 1. For example, BrakeDecel 2 at throttle -1 gives
                // -16, and with grip sum 4 on a flat grip-1 surface the cap is -9.8, so -9.8 is
                // used and slipped is set.
                accel = BrakeDecel * p_throttle * 8f;
                if ( rolling )
                {
                    // While rolling, the cap is scaled by how much of the velocity points along
                    // Forward.
                    grip = InvSpeed * forward * grip;
                    if ( going ) grip = -grip;
                }
                if ( Handbrake ) grip *= 0.5f;
                if ( !p_airCall )
                {
                    // A brake more negative than the cap is clamped to it and marks a slip; an air
                    // call instead brakes at twice the cap.
                    if ( accel < grip ) { accel = grip; p_slipped = true; }
                }
                else accel = grip * 2f;
                if ( going ) accel = -accel;
            }
        }
        return accel;
    }
    // The steering, as a yaw turn. Realistic cars are limited by the wheel's grip (Realistic flag),
    // an arcade car by the tyre's.
    float SteerYawRate(float p_signed, ref bool p_slipped, ref float p_blend)
    {
        // Returns the yaw rate for the given signed speed. It may mark a slip, and it lowers
        // p_blend when the lateral use passes max.
        float grip = GripSum;
        float max = NormalForce * Setup.SuspensionGrip * grip * SurfaceGrip() * 0.25f;
        float wheelLimit = (Flags & Realistic) != 0 ? max : grip * 7.84f;
        float limit = max * 2f;
        float steer = Steer;
        // a flat front tyre pulls the steering to one side
        if ( IsPlayer && !ScriptDriven ) // script-driven cars drive their own steer angle; wheel damage is not felt
        {
            // Only the player's own car feels flat front tyres: one flat pulls 0.3 to its side,
            // and two flats pull a random ±0.3 on each call.
            if ( Wheels[0].Flat && Wheels[1].Flat ) steer += (UnityEngine.Random.Range(0, 32768) & 1) == 0 ? 0.3f : -0.3f;
            else
            {
                if ( Wheels[0].Flat ) steer -= 0.3f;
                if ( Wheels[1].Flat ) steer += 0.3f;
            }
            steer = Mathf.Clamp(steer, -1f, 1f);
        }
        // The lateral acceleration of the bicycle turn at this speed, since SteerGain is 1 / (2 *
        // Wheelbase).
        float speed = SteerGain * p_signed * p_signed;
        // Below the wheel limit the rate is proportional to speed; above it the rate is capped, so
        // that rate * speed stays at wheelLimit * steer.
        float rate = speed <= wheelLimit ? SteerGain * steer * p_signed : wheelLimit / p_signed * steer;
        float use = Mathf.Abs(rate * p_signed);
        // Up to twice max the turn is kept, and beyond that it slips. Between max and twice max
        // the blend falls linearly from 1 to 0: max 10, use 15 gives 0.5.
        if ( use <= limit )
        {
            if ( max < use ) p_blend = (use - limit) / (max - limit);
            return rate;
        }
        p_slipped = true;
        return rate;
    }

    // Drag and the slope, as one force - the grip on the ground versus the weight going down it.
    // The steering and the Skidding flag ride on that grip.
    void DragAndSlope(bool p_flipped, ref bool p_skid, ref bool p_slipped, out Vector3 p_drag, out Vector3 p_slope)
    {
        // Outputs a drag acceleration against the velocity and a slope acceleration down the
        // ground plane, and marks a skid when the slope beats the grip.
        float weight = NormalForce * 0.25f;
        p_drag = Vector3.zero;
        if ( Speed >= 1f )
        {
            // Air drag is -0.1 * Drag * speed squared, joined by rolling resistance from the
            // wheels and surface column 1; InvSpeed turns the sum into a vector along Velocity.
            // Below speed 1 there is none.
            float drag = Setup.Drag * Speed * Speed * -0.1f;
            float roll = Wheels[0].Rolling + Wheels[1].Rolling + Wheels[2].Rolling + Wheels[3].Rolling;
            p_drag = Velocity * ((drag - roll * world.Mission.Surface(Surface, 1) * weight) * InvSpeed);
        }
        Vector3 gravity = new Vector3(0f, Gravity, 0f);
        // Gravity with its component along the ground normal removed; it is zero on flat ground.
        Vector3 along = gravity - GroundNormal * Vector3.Dot(gravity, GroundNormal);
        float grip = GripSum * weight * SurfaceGrip();
        // When the downhill pull exceeds the total grip, the car slides.
        if ( grip * grip < along.sqrMagnitude )
        {
            p_skid = true;
            p_slipped = true;
        }
        // A gripping, upright car feels only the part of the slope along its heading.
        if ( !p_flipped && (!p_skid || Speed < 1f) ) p_slope = Forward * Vector3.Dot(along, Forward);
        else
        {
            // Sliding or flipped, the full downhill pull applies, and grip opposes sideways speed;
            // InvSpeed is capped at 10000 there.
            p_slope = along;
            p_drag = p_drag + Right * -(Vector3.Dot(Velocity, Right) * Mathf.Min(InvSpeed, 10000f) * grip);
        }
    }

    // Ride height and the level out after a landing - a weighted average across all four wheels, each leaning more on its own spring.
    // Turned by the roof's angles through the pivot points, and the floor normal taken from the corner heights.
    void Settle(float p_dt, bool p_keep, bool p_place)
    {
        // Leans the per-wheel ground offsets by the acceleration: 5 of forward acceleration gives
        // pitch -0.04.
        float pitch = -0.008f * Vector3.Dot(Accel, Forward);
        float roll = -0.008f * Vector3.Dot(Accel, Right);
        // The offsets are in wheel order, front-left, front-right, back-left, back-right.
        float[] grounds = { pitch - roll, pitch + roll, -(roll + pitch), roll - pitch };
        float sink = world.Mission.Surface(Surface, 2);

        Vector3[] bottoms = new Vector3[4];
        // A wheel's contact point: its bottom's x and z, at its ground height less its travel.
        Vector3 ground(int by) { return new Vector3(bottoms[by].x, Wheels[by].GroundY - Wheels[by].Travel, bottoms[by].z); }

        // deepest is the largest distance a wheel bottom sits below its ground. If all four are
        // above ground it is negative, and the body is lowered by that much.
        float deepest = float.NegativeInfinity;
        for ( int i = 0; i < 4; i++ )
        {
            Vector3 w = WheelWorld(i);
            if ( !p_place ) Wheels[i].Update(w, world.GroundAt(w), false, grounds[i], sink);
            bottoms[i] = WheelWorld(i) - new Vector3(0f, Wheels[i].Rest, 0f);
            // Each bottom is recomputed after the wheel update, so it includes the new Travel.
            deepest = Mathf.Max(deepest, Wheels[i].GroundY - bottoms[i].y);
        }
        for ( int i = 0; i < 2 && !p_place; i++ )
        {
            if ( Middle[i] == null ) continue;
            Vector3 w = MiddleWorld(i);
            Middle[i].Update(w, world.GroundAt(w), false, 0f, sink);
        }

        // Tilt toward each wheel that is off the ground.
        int lifted = 0;
        float tiltX = 0f, tiltZ = 0f;
        // the tilt each lifted wheel adds - FrontLeft, FrontRight, BackLeft, BackRight
        int[] bits = { 8, 4, 2, 1 };
        float[] offsetX = { Pi, Pi, -Pi, -Pi }, offsetZ = { HalfPi, -HalfPi, HalfPi, -HalfPi };
        for ( int i = 0; i < 4; i++ )
        {
            // A wheel counts as lifted if it would still be above ground after the body is raised
            // by deepest, so the deepest wheel never counts.
            if ( bottoms[i].y - Wheels[i].GroundY + deepest <= 0.0001f ) continue;
            lifted |= bits[i];
            tiltX += offsetX[i];
            tiltZ += offsetZ[i];
        }
        // On its roof, the tilt directions are reversed.
        if ( Up.y <= 0.1f ) { tiltX = -tiltX; tiltZ = -tiltZ; }
        float easing = p_dt * 2f;
        // The rates ease from the current spin at twice the time step.
        tiltX = SmoothToward(AngularVel.x, tiltX, easing, tiltX);
        tiltZ = SmoothToward(AngularVel.z, tiltZ, easing, tiltZ);

        // Stand it up, pivoting on the wheels that are still on the ground.
        Position += GroundNormal * deepest;
        // The basis and position are saved before tilting, so the choice below can compare against
        // them or go back to them.
        Vector3 keepUp = Up, keepRight = Up, keepForward = Forward;
        Vector3 keepPosition = Position;
        // Tilting is skipped when both rates are effectively zero.
        if ( tiltX * tiltX >= 1e-8f || tiltZ * tiltZ >= 1e-8f )
        {
            // Tilting about the pivot for this mask keeps that point fixed, so the wheels still on
            // the ground stay put.
            Vector2 pivot = pivots[lifted];
            Vector3 mark = Position + Right * pivot.x + Forward * pivot.y;
            Rotate(new Vector3(tiltX, 0f, tiltZ), p_dt);
            Position = mark - (Right * pivot.x + Forward * pivot.y);
        }

        // The floor the wheels rest on - a plane through three of them, the rear averaged, turned so it points up.
        Vector3 floor = Vector3.Cross((ground(2) + ground(3)) * 0.5f - ground(0), ground(1) - ground(0)).normalized;
        // The floor plane runs through the front two contacts and the midpoint of the rear ones,
        // flipped to point up.
        if ( floor.y < 0f ) floor = -floor;
        // The tilt rates are kept when the skid flag is set or when the tilted Up is at least as
        // close to the old one as the floor is; otherwise the body is planted on the floor.
        if ( !p_place && (p_keep || Vector3.Dot(keepUp, floor) <= Vector3.Dot(keepUp, Up)) )
        {
            AngularVel.x = tiltX;
            AngularVel.z = tiltZ;
            return;
        }
        // A degenerate floor normalises to zero, and then the tilt already applied stands.
        if ( floor.sqrMagnitude < 0.5f ) return;

        // Planting goes back to the position from before the tilt but after the lift, and keeps
        // the heading projected onto the floor.
        Position = keepPosition;
        Vector3 heading = Vector3.ProjectOnPlane(keepForward, floor);
        if ( heading.sqrMagnitude < 1e-6f ) heading = Vector3.ProjectOnPlane(keepRight, floor);
        Quaternion planted = Quaternion.LookRotation(heading.normalized, floor);
        Right = planted * Vector3.right;
        Up = planted * Vector3.up;
        Forward = planted * Vector3.forward;
        AngularVel.x = AngularVel.z = 0f;
    }

    // The sway while cornering and braking - the suspension side to side while the car rolls and pitches, and the handling with it.
    public Quaternion Sway(float p_dt)
    {
        // Visual lean only: it writes the eased sway fields and returns a body-local rotation,
        // leaving the physics state alone.
        float pitch = -0.008f * Vector3.Dot(Accel, Forward);
        float roll = -0.008f * Vector3.Dot(Accel, Right);
        float easing = p_dt * 2f;
        swayLeft = SmoothToward(swayLeft, pitch - roll, easing, pitch - roll);
        swayRight = SmoothToward(swayRight, roll + pitch, easing, roll + pitch);
        swayRear = SmoothToward(swayRear, pitch * -16f, easing, pitch * -16f);
        // Three points, left, rear and right, set at twice the track and wheelbase, lifted by the
        // eased sway heights.
        Vector3 back = new Vector3(Track * -2f, swayLeft, Wheelbase * 2f);
        Vector3 under = new Vector3(0f, swayRear, Wheelbase * -2f);
        Vector3 front = new Vector3(Track * 2f, swayRight, Wheelbase * 2f);
        // With zero acceleration all sways are 0, the normal is straight up, and the returned
        // rotation is identity.
        Vector3 normal = Vector3.Cross(under - front, back - front).normalized;
        return Quaternion.LookRotation(Vector3.Cross(Vector3.Cross(normal, Vector3.forward), normal), normal);
    }

    // A contact from outside - kept for the next step and reported as damage.
    public void OnCollide(in I76Contact p_contact)
    {
        // Dead cars and Class 4 contacts are ignored; Class 3 is stored for the response but deals
        // no damage.
        if ( (Flags & Dead) != 0 || p_contact.Class == 4 ) return;
        Contact = p_contact;
        if ( p_contact.Class == 3 ) return;
        // Damage is the closing speed along the contact normal.
        float hit = Vector3.Dot(p_contact.Velocity - Velocity, p_contact.Normal);
        bool meetsAnotherCar = p_contact.Car != null && (p_contact.Class == 1 || p_contact.Class == 7 || p_contact.Class == 9);
        // DamageMass is set only while Damage handlers run, and only for another car of Class 1, 7
        // or 9.
        DamageMass = meetsAnotherCar ? p_contact.Mass : 0f;
        Damage?.Invoke(this, Mathf.Abs(hit), p_contact.Normal);
        DamageMass = 0f;
    }
    public float DamageMass { get; private set; }
    /// <summary>
    /// AngularVel is treated as body-local, and the point's spin velocity is rotated into world
    /// space.
    /// </summary>
    public Vector3 PointVelocity(Vector3 p_local) { return Velocity + Rotation * Vector3.Cross(AngularVel, p_local); }
    /// <summary>
    /// Projects a world vector onto the car's axes, giving right, up and forward components.
    /// </summary>
    Vector3 ToLocal(Vector3 p_world) { return new Vector3(Vector3.Dot(p_world, Right), Vector3.Dot(p_world, Up), Vector3.Dot(p_world, Forward)); }

    // The four corner probes checked against the terrain.
    static readonly Vector3[] ContactPoints =
    {
        new Vector3(-1f, 1f, -2f), new Vector3(1f, 1f, -2f), new Vector3(1f, 1f, 2f), new Vector3(-1f, 1f, 2f),
    };
    // 0-back-left, 1-back-right, 2-front-right, 3-front-left

    // Walks each corner forward in up to seven steps until it goes under the terrain, then backs up or halves the step to find where it went in, and takes the terrain normal there.
    bool CheckContact(float p_dt)
    {
        // Sweeps each corner of ContactPoints (a 2 by 4 box, 1 up, in car space) along its own
        // point velocity over the step, and stops at the first corner found under the terrain. The
        // contact gets the terrain normal there and the sample time.
        Vector3[] bottoms = new Vector3[4], withinTheFloor = new Vector3[4], velocity = new Vector3[4];
        // Contact is set to point at the corner's local offset, with Against its reversed
        // velocity.
        void TakeContact(int p_i, float p_t, Vector3 p_at)
        {
            Contact = new I76Contact { Active = true, Time = p_t, Point = ContactPoints[p_i], Against = -velocity[p_i], Normal = world.NormalAt(p_at.x, p_at.z) };
        }
        bool[] done = new bool[4];
        for ( int i = 0; i < 4; i++ )
        {
            bottoms[i] = Position + Rotation * ContactPoints[i];
            withinTheFloor[i] = bottoms[i];
            velocity[i] = PointVelocity(ContactPoints[i]);
        }
        // One sample per unit of travel, from 1 up to 7: speed 30 over a 0.1 step gives 4 steps of
        // 0.025, checked at 5 times from 0 to dt.
        int steps = Mathf.Min((int)(Speed * p_dt) + 1, 7);
        float worth = p_dt / steps;
        for ( int at = 0; at < steps + 1; at++ )
            for ( int i = 0; i < 4; i++ )
            {
                if ( done[i] ) continue;
                Vector3 corner = bottoms[i];
                // depth is positive when the corner is below the terrain.
                float depth = world.HeightAt(corner.x, corner.z) - corner.y;
                // A corner above ground remembers this point as its last outside point and moves
                // on to its next sample.
                if ( depth < 0f ) { withinTheFloor[i] = corner; bottoms[i] = corner + velocity[i] * worth; continue; }
                Vector3 outside = withinTheFloor[i], within = corner;
                // A corner already under at the start walks back along its velocity, up to 50
                // steps, while it stays under and does not get deeper.
                if ( at == 0 )
                {
                    float was = depth;
                    outside = corner;
                    for ( int back = 0; back < 50 && depth >= 0f && depth <= was; back++ )
                    {
                        outside -= velocity[i] * worth;
                        depth = world.HeightAt(outside.x, outside.z) - outside.y;
                    }
                    // A corner still under after the walk back is given up for the rest of this
                    // sweep.
                    if ( depth > 0f ) { done[i] = true; continue; }
                    if ( depth > -0.01f ) { TakeContact(i, 0f, outside); return true; }
                }
                Vector3 hit = outside;
                // Bisects between the last outside point and the first inside one until the
                // midpoint is less than 0.01 above the terrain, for at most 50 halvings.
                for ( int half = 0; half < 50; half++ )
                {
                    hit = (outside + within) * 0.5f;
                    float then = world.HeightAt(hit.x, hit.z) - hit.y;
                    if ( then < 0f && then > -0.01f ) break;
                    if ( then <= 0f ) outside = hit; else within = hit;
                }
                // The time recorded is the sample's, not the bisected point's.
                TakeContact(i, at * worth, hit);
                return true;
            }
        return false;
    }
    // A contact, from a collision or the corner probes, put on the car once so it is not pushed twice.
    void RespondToContact(float p_dt)
    {
        // With no stored collision the corners are probed, and a terrain contact is acted on only
        // on the step it first appears. InContact holds it off until a step with no contact clears
        // the flag.
        if ( !Contact.Active )
        {
            if ( !CheckContact(p_dt) ) { Flags &= ~InContact; Contact = default; return; }
            if ( (Flags & InContact) != 0 ) { Contact = default; return; }
            Flags |= InContact;
        }
        I76Contact contact = Contact;
        // A contact at the body centre in x and z gives no lever and is dropped.
        if ( contact.Point.x * contact.Point.x < 1e-8f && contact.Point.z * contact.Point.z < 1e-8f ) { Contact = default; return; }
        Vector3 normal = contact.Normal;
        Vector3 velocity = Velocity;

        // The glance - a head-on hit keeps a quarter of the speed, a grazing one nearly all.
        float along = Speed < 1e-4f ? 0f : Vector3.Dot(velocity, normal) * InvSpeed;
        // along is the cosine between the velocity and the normal. Head-on keeps 0.25 of the
        // speed, 60 degrees keeps 1 - 0.75 * 0.25 = 0.8125, and grazing keeps 1.
        float glancing = along * along * -0.75f + 1f;
        if ( glancing > 1f ) glancing = 1f;
        else if ( glancing < 0.25f ) glancing = 0.25f;
        // its offset from the centre of gravity
        Vector3 flat = new Vector3(contact.Point.x, 0f, contact.Point.z);
        Vector3 lever = Vector3.zero;
        // the velocity it is given
        if ( contact.Car == null || contact.Class == 7 )
        {
            // Against terrain, and against Class 7, the velocity is mirrored across the contact
            // plane. For example, (0,0,-10) against normal (0,0,1) becomes (0,0,10), then 2.5
            // after a head-on glancing factor.
            float reflect = Vector3.Dot(normal, velocity);
            velocity = (velocity + normal * (reflect * -2f)) * glancing;
            bool throwsHarder = contact.Car != null || contact.Object != null;
            // A bounce slower than 4 becomes a push of 4 along the normal when the contact has a
            // car or object, or when the car is upright on the ground; faster terrain bounces
            // raise Damage instead.
            if ( velocity.sqrMagnitude <= 16f )
            {
                if ( throwsHarder || ((Flags & Airborne) == 0 && Up.y > 0f) )
                    velocity = normal * 4f;
            }
            else if ( !throwsHarder ) Damage?.Invoke(this, Vector3.Dot(contact.Against, normal), normal);
            // Upward bounce above 1 is cut to a fifth.
            if ( velocity.y > 1f ) velocity.y *= 0.2f;
            // The spin comes from the lever arm crossed with the local velocity, scaled by a tenth
            // of the speed.
            lever = Vector3.Cross(flat, ToLocal(velocity)) * (Speed * 0.1f);
        }
        else if ( (Flags & Dead) == 0 )
        {
            // Between live cars, velocities are split about the mass-weighted mean. The relative
            // tangent speed halves, the normal part reverses at half strength, and there is at
            // least 4 along the normal. Two equal cars with (10,0,0) against (0,0,0) and normal
            // (-1,0,0) give (1,0,0) for this car.
            float mass = Setup.Mass;
            Vector3 middle = (velocity * mass + contact.Velocity * contact.Mass) / (mass + contact.Mass);
            Vector3 moving = velocity - middle;
            float into = Vector3.Dot(normal, moving);
            moving = moving * 0.5f - normal * into;
            if ( moving.sqrMagnitude < 16f ) moving = normal * 4f;
            velocity = moving + middle;
            float resolved = flat.sqrMagnitude;
            // Here the lever is divided by the squared lever arm, and it stays zero when the arm
            // is negligible.
            if ( resolved > 1e-8f ) lever = Vector3.Cross(flat, ToLocal(velocity)) / resolved;
        }
        // Unless landed, the hit spins the car, capped on each axis.
        if ( (Flags & Landed) == 0 )
        {
            // Each Hold scales the whole spin vector, so capping one axis also shrinks the others.
            Vector3 spin = AngularVel + lever * SkidYawRate;
            spin = Hold(spin, 0, HalfPi);
            spin = Hold(spin, 1, Pi);
            spin = Hold(spin, 2, 0.7853982f);
            AngularVel = spin;
        }
        // SetVelocity keeps Speed, InvSpeed and SignedSpeed in step with the new velocity.
        SetVelocity(velocity);
        // The car is moved by the response velocity before Step integrates.
        Position += velocity * p_dt;
        // a car not yet wrecked, pushed off a long drop, is wrecked
        if ( (Flags & (Dead | Wrecked8000)) == 0 && (Flags & Airborne) != 0 && groundHeight - Position.y > 35f )
            Wrecked?.Invoke(this);
        // The response spin is applied at once through Rotate.
        Rotate(AngularVel, p_dt);
        Contact = default;
    }
    // Scales the angular velocity down so one axis stays within a cap.
    static Vector3 Hold(Vector3 p_w, int p_axis, float p_limit)
    {
        // Keeps the sign and scales all three axes by limit/|w|: (3,1,0) held on x at π/2 becomes
        // about (1.571, 0.524, 0).
        float w = p_w[p_axis];
        return w > p_limit ? p_w * (p_limit / w) : w < -p_limit ? p_w * (-p_limit / w) : p_w;
    }
    void SetVelocity(Vector3 p_velocity)
    {
        // The only place outside the integrators where Velocity and the speeds it drives are set
        // together.
        Velocity = p_velocity;
        Speed = p_velocity.magnitude;
        InvSpeed = Speed < 0.0001f ? 1e30f : 1f / Speed;
        SignedSpeed = Vector3.Dot(p_velocity, Forward) < 0f ? -Speed : Speed;
    }
}
