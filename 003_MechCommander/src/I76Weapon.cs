/*
 * Holds one mounted weapon: its definition, how it sits on its hardpoint, and the firing timers
 * that Tick advances each sim step. The constructor combines the hardpoint's position and
 * orientation with the definition's offset for the hardpoint type to fix Mount and MountClass.
 * Pose, Muzzle and Aim derive the drawn rotation, the shot origin and the shot direction from the
 * hardpoint, the turret angles and that offset. Callers set Trigger before each Tick; Tick clears
 * it, fires as many rounds as the step's time allows and carries leftover waiting time into the
 * next call.
 */
using System.Collections.Generic;
using UnityEngine;

// A weapon in use: definition, hardpoint and the state the sim advances.
public sealed class I76Weapon
{
    public const int Forward = 1;
    public const int Rearward = 2;
    public const int TurretMount = 4;
    public const int DropperMount = 8;

    /// <summary>
    /// Below SlowSpeed, oil, fire and tire-slick ordnance spaces rounds further apart. SlowStretch
    /// sets how fast that gap shrinks as speed rises.
    /// </summary>
    private const float SlowSpeed = 20f;
    private const float SlowStretch = 0.05f;
    /// <summary>
    /// If a wait ends with less than this much of the step left, the remainder is dropped, so no
    /// round fires on a near-zero sliver.
    /// </summary>
    private const float Leftover = 0.01f;

    public readonly I76WeaponDef Def;
    public readonly int Slot;
    public readonly int HardpointId;
    public readonly int HardpointType;
    public readonly int HardpointSub;
    public readonly int MountClass;
    public readonly float HardpointX;
    public readonly Vector3 Base;
    public readonly Quaternion Hardpoint;
    private readonly Vector3 offsetPosition;
    /// <summary>
    /// Stays identity unless the definition has an offset for this hardpoint type, so Mount and Aim
    /// then follow the hardpoint alone.
    /// </summary>
    private readonly Quaternion offsetRotation = Quaternion.identity;
    public readonly Quaternion Mount;

    // Turret weapons' aiming.
    public float TurretYaw;
    public float TurretPitch;
    public bool Aimed = true;

    public int Health;
    public int Ammo;
    public float LockTimer;
    public int PartSlot;

    public bool Trigger;
    /// <summary>
    /// Seconds until the reload ends and until the next round may fire. When one of them outlasts
    /// the step, the carry code at the end of Tick clears the other.
    /// </summary>
    private float reloadLeft;
    private float nextRound;
    /// <summary>
    /// Rounds still owed by the current burst. They fire on later passes without the trigger being
    /// set.
    /// </summary>
    private int burstLeft;
    /// <summary>
    /// While held is true, the wait branch reports no click. A click is reported only on a press
    /// after a release, or when the weapon is empty.
    /// </summary>
    private bool held;

    public bool IsLockOn => Def.Class == I76WeaponDef.Missile && Def.Sub == 4;

    public I76Weapon(I76WeaponDef p_def, int p_slot, I76Part p_hardpoint,
        int p_id, int p_type, int p_sub, bool p_transpose)
    {
        Def = p_def;
        Slot = PartSlot = p_slot;
        HardpointId = p_id;
        HardpointType = p_type;
        HardpointSub = p_sub;
        HardpointX = p_hardpoint.Position.x;
        Health = p_def.MaxHealth;
        Ammo = p_def.Ammo;
        Base = p_hardpoint.Position;
        // p_transpose is passed on to Orientation for both the hardpoint rotation and the offset
        // rotation.
        Hardpoint = p_hardpoint.Orientation(p_transpose);

        I76Part offset = p_def.OffsetFor(p_type);
        if (offset != null)
        {
            offsetPosition = offset.Position;
            offsetRotation = offset.Orientation(p_transpose);
        }

        Mount = Hardpoint * offsetRotation;
        // Mortar hardpoints and turret definitions become turret mounts. Missile or dropper
        // hardpoints and dropper-class weapons become dropper mounts. Any other weapon is classed
        // by which way its mount faces.
        if (p_type == I76WeaponDef.Mortar || p_def.Turret)
        {
            MountClass = TurretMount;
        }
        else if (p_type == I76WeaponDef.Missile || p_type == I76WeaponDef.Dropper
            || p_def.Class == I76WeaponDef.Dropper)
        {
            MountClass = DropperMount;
        }
        else
        {
            // Example: a mount yawed 180 degrees turns forward into backward, the dot is -1, and
            // the weapon is Rearward.
            MountClass = Vector3.Dot(Mount * Vector3.forward, Vector3.forward) < 0f
                ? Rearward : Forward;
        }
    }

    /// <summary>
    /// A definition with zero MaxHealth counts as fully healthy.
    /// </summary>
    public float HealthFraction => Def.MaxHealth > 0 ? (float)Health / Def.MaxHealth : 1f;

    // Turret weapons keep their rotation relative to the hardpoint.
    public Quaternion Pose => MountClass == TurretMount
        ? Quaternion.Euler(0f, TurretYaw, 0f)
            * Hardpoint * Quaternion.Euler(-TurretPitch, 0f, 0f)
        : Hardpoint;

    // The model is drawn at the hardpoint and posed like the hardpoint; its
    // GGEO offset belongs to the shot frame only.
    public Vector3 Muzzle => Base + Pose * offsetPosition;

    /// <summary>
    /// Adds the offset rotation on top of Pose, so shots leave along the offset frame while the
    /// model follows Pose alone.
    /// </summary>
    public Quaternion Aim => Pose * offsetRotation;

    /// <summary>
    /// Returns the number of rounds fired. For each round, p_offsets receives the step time still
    /// remaining when it fired. Example: dt 0.25, Rate 10, Burst 3, Reload 0.5 and Trigger set fire
    /// rounds at offsets 0.25, 0.15 and 0.05, then 0.45 s of reload carries over.
    /// </summary>
    public int Tick(float p_dt, float p_speed, out bool p_click,
        List<float> p_offsets = null)
    {
        p_click = false;
        p_offsets?.Clear();

        int fired = 0;
        float remaining = p_dt;

        // Still waiting through this whole step: only the trigger edge counts.
        if (remaining <= reloadLeft || remaining <= nextRound)
        {
            if (!Trigger && held)
            {
                held = false;
            }
            else if (Trigger && !held)
            {
                p_click = true;
                held = true;
            }

            Trigger = false;
            if (reloadLeft > 0f)
            {
                reloadLeft -= remaining;
            }

            if (nextRound > 0f)
            {
                nextRound -= remaining;
            }

            return 0;
        }

        // Each pass either spends one pending wait or fires one round, until the step's time is
        // used up or a wait outlasts it.
        while (remaining > 0f && reloadLeft < remaining && nextRound < remaining)
        {
            if (reloadLeft > 0f)
            {
                remaining -= reloadLeft;
                reloadLeft = 0f;
                if (remaining < Leftover)
                {
                    remaining = 0f;
                }
            }
            else if (nextRound > 0f)
            {
                remaining -= nextRound;
                nextRound = 0f;
                if (remaining < Leftover)
                {
                    remaining = 0f;
                }
            }
            else if (burstLeft <= 0)
            {
                if (!Trigger)
                {
                    break;
                }

                // An empty weapon clicks and waits one second before trying again. Setting held
                // keeps the same press from clicking again in the wait branch.
                if (Ammo <= 0)
                {
                    Trigger = false;
                    reloadLeft = 1f;
                    held = true;
                    p_click = true;
                    break;
                }

                // First round of a burst.
                fired++;
                p_offsets?.Add(remaining);
                Ammo--;
                held = true;
                // The burst is cut to the ammo left, so Ammo never drops below zero during a
                // burst.
                burstLeft = Mathf.Min(Def.Burst - 1, Ammo);
                nextRound = 1f / Mathf.Max(Def.Rate, 0.001f);
                if ((Def.Ordnance == I76WeaponDef.OrdOil
                        || Def.Ordnance == I76WeaponDef.OrdFire
                        || Def.Ordnance == I76WeaponDef.OrdTireSlick)
                    && p_speed < SlowSpeed)
                {
                    // Example: Rate 4 gives 0.25 s; at speed 10 this becomes 1 - 0.75 × 0.05 × 10
                    // = 0.625 s. At speed 0 it is 1 s, and as speed nears SlowSpeed it approaches
                    // 0.25 s.
                    nextRound = -(1f - nextRound) * SlowStretch * p_speed + 1f;
                }

                // A one-round burst turns the round gap into a reload of Reload, or of the gap
                // itself when Reload is zero. If Reload is positive but shorter than the gap, only
                // the gap applies.
                if (burstLeft == 0 && (!(Def.Reload < nextRound) || Def.Reload == 0f))
                {
                    reloadLeft = Def.Reload < nextRound ? nextRound : Def.Reload;
                    nextRound = 0f;
                }
            }
            else
            {
                fired++;
                p_offsets?.Add(remaining);
                Ammo--;
                burstLeft--;
                nextRound = 1f / Mathf.Max(Def.Rate, 0.001f);
                // The last round of a burst replaces the gap with the full Reload only when Reload
                // is longer than the gap.
                if (burstLeft == 0 && nextRound < Def.Reload)
                {
                    reloadLeft = Def.Reload;
                    nextRound = 0f;
                }
            }
        }

        // Trigger must be set again before every Tick. Without that, no new burst starts, although
        // a burst already under way still finishes.
        Trigger = false;

        // Carry the remainder into the next step.
        if (remaining < reloadLeft)
        {
            if (remaining > 0f)
            {
                reloadLeft -= remaining;
            }

            nextRound = 0f;
            burstLeft = 0;
        }

        if (remaining < nextRound)
        {
            if (remaining > 0f)
            {
                nextRound -= remaining;
            }

            reloadLeft = 0f;
        }

        return fired;
    }
}
