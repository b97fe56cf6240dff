using UnityEngine;

// One damageable part of a car.
public sealed class I76Component {
    public enum Part {
        Wheel, Driver, Engine, Suspension, Brakes, Weapon, Special,
    }

    public readonly Part Kind;
    public readonly int Max;
    public readonly int Wheel; // -1 off a wheel.
    public readonly int Slot; // 0..3 on a wheel.
    public readonly I76Weapon Weapon; // Non null for a weapon.

    public int Health;

    // The consequence state: a registered special, a weapon's charges, or an active flag.
    public int SpecialId;
    public int Charges;
    public bool Active;
    public float ActiveSince;
    public bool IsActive => Charges > 0 || Active;

    public I76Component(Part p_kind, int p_max, int p_wheel = -1, I76Weapon p_weapon = null, int p_slot = -1) {
        Kind = p_kind;
        // Max is at least 1 so Fraction never divides by zero.
        Max = Mathf.Max(1, p_max);
        Health = Max;
        Wheel = p_wheel;
        Slot = p_slot;
        Weapon = p_weapon;
    }

    public float Fraction => Health / (float)Max;
}
