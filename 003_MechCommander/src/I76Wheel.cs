using System;
using UnityEngine;

/// <summary>
/// One wheel: suspension travel through a second order
/// recursive filter, bumps from a ground pattern, droop
/// at the end of travel and a blown-out tire.
/// </summary>
public sealed class I76Wheel
{
    /// <summary>
    /// Suspension rest height above the ground at level;
    /// a flat tire rests at 0.688 of the normal point.
    /// </summary>
    public float Rest;
    public float MaxTravel;
    public float MinTravel;
    public float Travel;
    public float GroundY;
    /// <summary>Wheel spin speed.</summary>
    public float SpinSpeed;
    /// <summary>Off the ground: drooping or loaded below the travel range.</summary>
    public bool Off;
    /// <summary>Tire blown out.</summary>
    public bool Flat;
    /// <summary>Width, height and fore-aft on the vehicle.</summary>
    public Vector3 Place;
    /// <summary>Tire grip.</summary>
    public float Grip = 1f;
    /// <summary>Rolling friction.</summary>
    public float Rolling = 1f;
    private static readonly float[] Bumps =
    {
        0.1f, 0f, 0.1f, 0f, 0f, 0.1f, 0f, 0.1f,
        0f, 0f, 0f, 0f, 0.1f, 0f, 0f, 0f,
        0f, 0f, 0.1f, 0f, 0f, 0.1f, 0.1f, 0f,
        0.1f, 0f, 0f, 0.1f, 0f, 0f, 0f, 0f,
        0f, 0f, 0.1f, 0f, 0f, 0.1f, 0f, 0.1f,
        0f, 0.1f, 0f, 0f, 0.1f, 0f, 0f, 0f,
        0f, 0f, 0f, 0f, 0f, 0f, 0.1f, 0f,
        0f, 0.1f, 0f, 0.1f, 0f, 0f, 0f, 0.1f,
    };
    private readonly double a1;
    private readonly double a2;
    private readonly double gain;
    private double y1;
    private double y2;

    public I76Wheel(Vector3 p_place, float p_grip)
    {
        Place = p_place;
        Grip = p_grip;
        // Travel ranges over ±25% of the rest height taken at build time; BlowOut later lowers
        // only Rest.
        Rest = p_place.y;
        MaxTravel = Rest * 0.25f;
        MinTravel = Rest * -0.25f;

        // Second order recursion y[n] = gain * x[n]
        // - a2 * y[n - 2] - a1 * y[n - 1], pole pair at
        // radius 0.7 and angle 2 pi / 15, gain set so the
        // step response settles at one.
        a1 = Math.Cos(0.41887902047863906) * 0.7 * -2.0;
        a2 = 0.7 * 0.7;
        double q0 = 0.0;
        double q1 = 0.0;
        double qs = 0.0;
        for (int i = 0; i < 200; i++)
        {
            qs = 1.0 - a1 * q0 - a2 * q1;
            q1 = q0;
            q0 = qs;
        }
        gain = 1.0 / qs;
    }
    private float lastTarget;
    private float lastDelta;
    /// <summary>
    /// Lays the tire flat: the rest height drops.
    /// </summary>
    public void BlowOut()
    {
        // Blowing out twice must not shrink Rest again.
        if (Flat)
        {
            return;
        }
        Rest *= 0.688f;
        Flat = true;
    }

    /// <summary>
    /// Seeds the ground height and starts the load with a
    /// zero delta.
    /// </summary>
    /// <param name="p_ground">Ground height under the wheel.</param>
    public void InitGround(float p_ground)
    {
        // Seeding lastTarget keeps the first Update from reading the whole ground height as a
        // jump.
        GroundY = lastTarget = p_ground;
        lastDelta = 0f;
    }

    /// <summary>
    /// One step of the second order filter, kept in doubles.
    /// </summary>
    private float Filter(float p_in)
    {
        double value = gain * p_in - a2 * y2 - a1 * y1;
        y2 = y1;
        y1 = value;
        return (float)value;
    }

    /// <summary>
    /// One world tick at the wheel's road sample: the ground
    /// and its bump height, then the suspension travel.
    /// </summary>
    /// <param name="p_world">Wheel world position.</param>
    /// <param name="p_ground">Ground height under the wheel.</param>
    /// <param name="p_droop">Hanging off an edge or ramp top.</param>
    /// <param name="p_load">Load added to the travel.</param>
    /// <param name="p_bump">Bump response, 0 smooth to 1 track.</param>
    public void Update(Vector3 p_world, float p_ground, bool p_droop, float p_load, float p_bump)
    {
        GroundY = p_ground;
        // The low three bits of the truncated x and z index an 8×8 bump tile, which repeats every
        // 8 world units.
        float world = Bumps[((int)p_world.x & 7) + ((int)p_world.z & 7) * 8];
        float target = p_bump * world + p_ground;
        // A flat tire on smooth ground still feels a tenth of the bump.
        if (Flat && p_bump <= 0.0999999f)
        {
            target += world * 0.1f;
        }
        float delta = target - lastTarget;
        // The load is driven by the change of the ground slope, a second difference times 5.
        // Drooping forces minimum travel.
        float load = p_droop ? MinTravel : (delta - lastDelta) * 5f + p_load;
        Off = p_droop || load < MinTravel;
        lastTarget = target;
        lastDelta = delta;
        // Only the output is clamped; the filter state keeps the unclamped values.
        Travel = Mathf.Clamp(Filter(load), MinTravel, MaxTravel);
    }
}
