/*
 * Builds damage bursts and applies them to health. Each of the four bits in Kinds selects one slot
 * of Amount, in the order bullet, explosive, fire, impact. The factories set one or more of those
 * slots. TakeFrom then spends the selected slots in slot order against one health value and leaves
 * any remainder in Amount for the next target.
 */
using System;
using UnityEngine;

// A burst of damage: a bullet or shell impact, an explosion radius falloff or fire.
public sealed class I76Hit {
    public const int Bullet = 1;
    public const int Explosive = 2;
    public const int Fire = 4;
    public const int Impact = 8;
    public const float CollisionScale = 0.0001000956f;
    public const float CollisionScaleMoving = 6.67304e-05f;

    public int Kinds;
    public readonly int[] Amount = new int[4];
    public I76Combat Attacker;
    public bool Ram;
    public bool Handgun;
    public bool PastArmor;

    /// <summary>
    /// Only slots whose bit is set in Kinds count, so a slot that still holds an amount after its
    /// bit is cleared adds nothing.
    /// </summary>
    public int Total {
        get {
            int t = 0;
            for (int i = 0; i < 4; i++) {
                if ((Kinds & (1 << i)) != 0) {
                    t += Amount[i];
                }
            }
            return t;
        }
    }

    /// <summary>
    /// Both the bits and the amounts are reset, so a reused hit totals zero until it is filled
    /// again.
    /// </summary>
    public void Clear() {
        Kinds = 0;
        Array.Clear(Amount, 0, 4);
    }

    // A weapon's burst: its damage spread evenly across its kinds.
    public static I76Hit FromWeapon(I76WeaponDef p_def, I76Combat p_attacker) {
        I76Hit hit = new I76Hit {
            Kinds = p_def.DamageKinds & (Bullet | Explosive | Fire | Impact),
            Attacker = p_attacker,
            Handgun = p_def.OrdnanceType == 18,
            PastArmor = p_def.OrdnanceType == 22,
        };
        // The set kinds are counted so the weapon's damage can be split between them; for example
        // Damage 30 with Bullet and Fire gives 15 in each slot.
        int n = 0;
        for (int i = 0; i < 4; i++) {
            if ((hit.Kinds & (1 << i)) != 0) {
                n++;
            }
        }
        int each = p_def.Damage;
        // Player shots scale with difficulty: 0 doubles them, 2 takes three quarters (30 becomes
        // 22 after truncation) and any other value leaves them alone; ordnance type 18 is never
        // scaled.
        if (p_attacker != null && p_attacker.IsPlayer && p_def.OrdnanceType != 18) {
            each = (int)(each * (I76Settings.Difficulty == 0 ? 2f : I76Settings.Difficulty == 2 ? 0.75f : 1));
        }
        // Integer division drops the remainder, so 31 over two kinds gives 15 each and a total of
        // 30; with no kinds set, nothing is stored and Total is 0.
        int split = n > 1 ? each / n : each;
        for (int i = 0; i < 4; i++) {
            if ((hit.Kinds & (1 << i)) != 0) {
                hit.Amount[i] = split;
            }
        }
        return hit;
    }

    // An explosive burst of a fixed amount.
    public static I76Hit Explosion(int p_amount, I76Combat p_attacker) {
        I76Hit hit = new I76Hit { Kinds = Explosive, Attacker = p_attacker };
        hit.Amount[1] = p_amount;
        return hit;
    }

    public static I76Hit Flame(int p_amount, I76Combat p_attacker) {
        I76Hit hit = new I76Hit { Kinds = Fire, Attacker = p_attacker };
        hit.Amount[2] = p_amount;
        return hit;
    }

    public static I76Hit Collision(int p_amount, I76Combat p_attacker = null) {
        I76Hit hit = new I76Hit { Kinds = Impact, Attacker = p_attacker, Ram = p_attacker != null };
        hit.Amount[3] = p_amount;
        return hit;
    }

    // Subtracts the amount from health, kind by kind, and returns true when health runs out;
    // what is left of the burst stays in Amount.
    public bool TakeFrom(ref int p_health) {
        // Slots are spent in bit order. For example, health 10 against bullet 6 and fire 8 leaves
        // health 4 after the bullet slot; fire then covers it, keeps 4, and the call returns true.
        // Health equal to an amount also counts as running out.
        for (int i = 0; i < 4; i++) {
            if ((Kinds & (1 << i)) == 0) {
                continue;
            }
            if (p_health <= Amount[i]) {
                Amount[i] -= p_health;
                p_health = 0;
                return true;
            }
            p_health -= Amount[i];
            Amount[i] = 0;
        }
        return false;
    }
}
