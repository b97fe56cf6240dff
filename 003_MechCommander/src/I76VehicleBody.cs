using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The scene half of an `I76VehicleSim`: each frame it takes the chassis pose from the sim and,
/// per wheel, its position, steering and spin, animating the tread textures from the spin speed.
/// Slots 0-5 hold the wheels the model names `Wheel0` to `Wheel5`.
/// </summary>
public sealed class I76VehicleBody : MonoBehaviour
{
    public Action<I76VehicleSim, float> Brain;

    /// <summary>
    /// Set when the body jumps to a new position, so the next pose is not interpolated across it.
    /// </summary>
    public bool Teleported;

    readonly Transform[] wheels = new Transform[6];

    /// <summary>
    /// Each entry records the renderer, the material index it sits at, and the base material used
    /// to look up animation frames.
    /// </summary>
    readonly List<(Renderer renderer, int slot, Material texture)>[] treads =
        new List<(Renderer, int, Material)>[6];

    readonly float[] nextFrame = new float[6];
    readonly int[] frame = new int[6];
    readonly int[] set = new int[6];
    readonly int[] shown = new int[6];

    public I76VehicleSim Sim { get; private set; }

    I76WorldBuilder world;

    // Tread animation: the spin speeds that separate the still, slow and fast frame sets, and the
    // time each frame is held.
    const float StillSpin = 0.0447f;
    /// <summary>
    /// These speeds divide the tread frames into three sets: below SlowSpin is set 0, below
    /// FastSpin is set 1, and anything faster is set 2.
    /// </summary>
    const float SlowSpin = 4.47f;
    const float FastSpin = 11.176f;
    const float FrameTime = 0.05f;
    const int Frames = 12;
    const int Slots = 6;
    float clock;

    public void ReleaseWheel(Transform wheel)
    {
        for (var slot = 0; slot < Slots; slot++)
        {
            if (wheels[slot] == wheel)
            {
                wheels[slot] = null;
            }
        }
    }

    public void Init(I76VehicleSim sim, I76WorldBuilder world)
    {
        Sim = sim;
        this.world = world;

        for (var slot = 0; slot < Slots; slot++)
        {
            var k = Array.IndexOf(I76VehicleSetup.WheelSlots, slot);
            // Slots listed in WheelSlots map to setup wheels; any other slot s maps to Middle[s -
            // 2].
            var used = k >= 0 ? Sim.Setup.HasWheel[k] : Sim.Middle[slot - 2] != null;
            wheels[slot] = used ? transform.Find("Wheel" + slot) : null;
            treads[slot] = new List<(Renderer, int, Material)>();
            // Each slot's first frame change is due one FrameTime after the current clock.
            nextFrame[slot] = clock + FrameTime;
            shown[slot] = 0;
            if (wheels[slot] == null)
            {
                continue;
            }

            // The animated materials are found once, here: reading sharedMaterials every frame
            // would allocate a copy of the array each time.
            foreach (var r in wheels[slot].GetComponentsInChildren<Renderer>())
            {
                var inShares = r.sharedMaterials;
                for (var slot2 = 0; slot2 < inShares.Length; slot2++)
                {
                    if (world.IsAnimated(inShares[slot2]))
                    {
                        treads[slot].Add((r, slot2, inShares[slot2]));
                    }
                }
            }
        }

        Pose(0f);
    }

    /// <summary>
    /// Runs the brain, or without one sets the throttle to -1 and centres the steering.
    /// </summary>
    public void Drive(float dt)
    {
        if (Brain != null)
        {
            Brain(Sim, dt);
        }
        else
        {
            Sim.Throttle = -1f;
            Sim.Steer = 0f;
        }
    }

    public void Pose(float dt)
    {
        clock += dt;
        // The teleport flag is passed on to the interpolation system, then cleared, so only one
        // pose skips interpolation.
        SimInterpolation.Touch(transform, Teleported, false, false);
        Teleported = false;
        transform.SetPositionAndRotation(I76Origin.ToScene(Sim.Position), Sim.Rotation);
        for (var slot = 0; slot < Slots; slot++)
        {
            if (wheels[slot] == null)
            {
                continue;
            }

            var k = Array.IndexOf(I76VehicleSetup.WheelSlots, slot);
            var wheel = k >= 0 ? Sim.Wheels[k] : Sim.Middle[slot - 2];
            // The wheel sits at its place raised by its suspension travel; the front pair turns
            // with the steering, the others stay straight.
            SimInterpolation.Touch(wheels[slot], false, false, false);
            wheels[slot].localPosition = wheel.Place + Vector3.up * wheel.Travel;
            // Only setup wheels 0 and 1 steer, up to 45 degrees at full lock.
            wheels[slot].localRotation = (k is 0 or 1)
                ? Quaternion.Euler(0f, Sim.Steer * 45f, 0f)
                : Quaternion.identity;
            Tread(slot, wheel.SpinSpeed);
        }
    }

    void Tread(int slot, float spin)
    {
        if (treads[slot].Count == 0)
        {
            return;
        }

        // Zero spin counts as forward.
        var forward = spin >= 0f;
        var speed = Mathf.Abs(spin);

        if (speed < StillSpin)
        {
            set[slot] = 0;
            Show(slot);
            return;
        }
        set[slot] = speed < SlowSpin ? 0 : speed < FastSpin ? 1 : 2;

        // Frames advance at most once per call. nextFrame moves up by a fixed step instead of
        // being reset from the clock, so a late frame is caught up over the following calls.
        if (clock <= nextFrame[slot])
        {
            return;
        }
        nextFrame[slot] += FrameTime;
        if (forward)
        {
            frame[slot] = frame[slot] >= Frames - 1 ? 0 : frame[slot] + 1;
        }
        else
        {
            // In reverse the frame index wraps from 0 back to 11.
            frame[slot] = (frame[slot] == 0 ? Frames : frame[slot]) - 1;
        }
        Show(slot);
    }

    void Show(int slot)
    {
        // Rank is a flat index into the frames: set 2, frame 5 gives 2 * 12 + 5 = 29. Materials
        // are only swapped when the rank changes.
        var rank = set[slot] * Frames + frame[slot];
        if (rank == shown[slot])
        {
            return;
        }
        shown[slot] = rank;

        foreach (var (r, i, texture) in treads[slot])
        {
            var frameMaterial = world.TextureFrame(texture, rank);
            if (frameMaterial == null)
            {
                continue;
            }
            // Assigning an element of the returned copy has no effect, so the whole array must be
            // written back.
            var shared = r.sharedMaterials;
            shared[i] = frameMaterial;
            r.sharedMaterials = shared;
        }
    }
}
