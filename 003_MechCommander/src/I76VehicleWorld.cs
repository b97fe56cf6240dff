using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Every simulated vehicle on a level: builds a sim and a body for each placed object of a
/// vehicle class that has vehicle data, the static colliders for everything else, and steps
/// them all each frame -- fully near the camera, cheaply far from it.
/// </summary>
public sealed class I76VehicleWorld : MonoBehaviour
{
    const int MaxSteps = 20;
    const float StepsPerSecond = 20f;

    public IReadOnlyList<I76VehicleBody> Bodies => bodies;

    /// <summary>
    /// The world's static colliders, built before the vehicles.
    /// </summary>
    public I76CollisionWorld Collisions { get; private set; }

    readonly List<I76VehicleBody> bodies = new List<I76VehicleBody>();
    readonly List<I76VehicleSim> sims = new List<I76VehicleSim>();

    /// <summary>Beyond this distance from the camera a vehicle takes the cheap step.</summary>
    static readonly float FarRadius = 600f * Mathf.Sqrt(2f) + 25f;

    /// <summary>The object classes simulated as vehicles.</summary>
    static readonly int[] CarClasses = { 1, 8, 9 };

    public void Build(I76WorldBuilder world, I76Resources resources, GameObject player, byte[] playerVcf,
        Action<I76VehicleSim, float> playerBrain, bool melee = false)
    {
        Collisions = new I76CollisionWorld(world);
        foreach (var o in world.Built)
        {
            if (o.Object == null || o.Ground)
            {
                continue;
            }
            // The player's own VCF takes the place of the object's, so the player's vehicle is
            // simulated even when the object has none of its own.
            var isCar = Array.IndexOf(CarClasses, o.Kind) >= 0;
            // Everything that does not become a simulated vehicle is a static collider.
            if (!(isCar && (o.Object == player ? playerVcf : o.Vcf) != null))
            {
                Collisions.AddObject(o.Object.transform, o.Kind);
            }
        }

        foreach (var o in world.Built)
        {
            if (o.Object == null || Array.IndexOf(CarClasses, o.Kind) < 0)
            {
                continue;
            }
            var vcfData = o.Object == player ? playerVcf : o.Vcf;
            if (vcfData == null)
            {
                continue;
            }

            var setup = I76VehicleSetup.Read(resources, vcfData);
            var sim = new I76VehicleSim(setup, world, o.Object.transform.position, o.Object.transform.rotation, melee);
            var body = o.Object.AddComponent<I76VehicleBody>();
            body.Init(sim, world);
            // The collision sphere is set after Init, so the first pose runs before the sphere
            // exists.
            I76CollisionWorld.CarSphere(o.Object.transform, setup.Box, out sim.ColliderCenter, out sim.ColliderRadius);
            if (o.Object == player)
            {
                body.Brain = playerBrain;
            }
            if (o.Kind == 9) // Heli
            {
                sim.MakeHeli();
            }

            bodies.Add(body);
            sims.Add(sim);
        }
    }

    /// <summary>
    /// Adds a vehicle without a brain.
    /// </summary>
    public I76VehicleBody AddVehicle(GameObject gameObject, I76WorldBuilder world, I76Resources resources,
        byte[] vcf, bool melee)
    {
        return ReplacePlayer(null, gameObject, world, resources, vcf, melee);
    }

    /// <summary>
    /// Puts a new vehicle in the place of `old` (or adds it, for none), taking over its brain.
    /// </summary>
    public I76VehicleBody ReplacePlayer(I76VehicleBody old, GameObject car, I76WorldBuilder world,
        I76Resources resources, byte[] vcf, bool melee)
    {
        // The body and the sim are kept at the same index in their two lists, so they are removed
        // and reinserted together.
        var index = old == null ? -1 : bodies.IndexOf(old);
        if (index >= 0)
        {
            bodies.RemoveAt(index);
            sims.RemoveAt(index);
        }

        var setup = I76VehicleSetup.Read(resources, vcf);
        // Unlike Build, this converts the position into sim coordinates before making the sim.
        var sim = new I76VehicleSim(setup, world, I76Origin.ToSim(car.transform.position), car.transform.rotation, melee);
        var body = car.AddComponent<I76VehicleBody>();
        body.Init(sim, world);
        I76CollisionWorld.CarSphere(car.transform, setup.Box, out sim.ColliderCenter, out sim.ColliderRadius);
        body.Brain = old == null ? null : old.Brain;
        // The new body's first pose snaps into place instead of interpolating from the old
        // vehicle.
        body.Teleported = true;

        if (index >= 0)
        {
            bodies.Insert(index, body);
            sims.Insert(index, sim);
        }
        else
        {
            bodies.Add(body);
            sims.Add(sim);
        }

        return body;
    }

    public void RemoveObstacles(Transform root, Transform wreck = null)
    {
        Collisions?.Rebuild(root, wreck);
    }

    public void Collide(float dt)
    {
        if (bodies.Count > 0)
        {
            // Collisions is created in Build. Calling Collide after AddVehicle alone, without
            // Build, would fail on null.
            Collisions.Detect(sims, dt);
        }
    }

    public void DriveAll(float dt)
    {
        foreach (var body in bodies)
        {
            body.Drive(dt);
        }
    }

    /// <summary>
    /// Steps every sim -- near the camera in sub-steps of at most 1/20 s, far from it once with
    /// the cheap step -- then poses every body.
    /// </summary>
    public void StepAll(float dt, Vector3 cameraPost)
    {
        if (bodies.Count == 0)
        {
            return;
        }
        // One extra step beyond the whole steps, capped at 20. For example, dt = 0.12 gives 3
        // steps of 0.04 s each. A dt above 1 s gives steps longer than 1/20 s.
        var steps = Mathf.Min((int)(dt * StepsPerSecond) + 1, MaxSteps);
        var step = dt / steps;
        foreach (var sim in sims)
        {
            // Helicopters always take a single whole-frame step, whatever their distance from the
            // camera.
            if (sim.Heli)
            {
                sim.StepHeli(dt);
            }
            else if ((sim.Position - cameraPost).sqrMagnitude > FarRadius * FarRadius)
            {
                sim.Timers(dt);
                sim.StepFar(dt);
            }
            else
            {
                // Flag 0x20000 triggers a ground placement before the near sub-steps.
                if ((sim.Flags & 0x20000u) != 0u)
                {
                    sim.PlaceOnGround(dt);
                }
                for (var i = 0; i < steps; i++)
                {
                    sim.Timers(step);
                    sim.Step(step);
                }
            }
        }
        // Bodies are posed only after every sim has stepped.
        foreach (var body in bodies)
        {
            body.Pose(dt);
        }
    }
}
