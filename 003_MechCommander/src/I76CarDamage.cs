/*
 * Tracks damage to one vehicle. It keeps armor and chassis for four sides plus a top, and a set of
 * components (wheels, engine, suspension, brakes, driver, weapons) spread over seven hit zones.
 * Apply picks a side and zone, either from a dice roll or from the hit's local direction.
 * ApplyArmor strips the hit through that side, then DamageComponent is called repeatedly and draws
 * random parts from the zone, where null entries act as misses. Changed pushes each part's new
 * condition into the shared I76VehicleSim, scaled from base values captured in the constructor. A
 * single seeded System.Random drives placement, draws and rolls, so the same seed and call order
 * give the same outcome.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class I76CarDamage
{
    /// <summary>
    /// Four side faces plus the top at index Top; Armor and Chassis use this length, while the Max
    /// arrays hold only the four sides.
    /// </summary>
    public const int Sides = 5;

    public const int Top = 4;

    public const int Zones = 7;

    /// <summary>
    /// Maps a roll 0..5, which Apply also uses directly as the zone, to the struck side: roll 0
    /// gives side 0, 1 and 2 give side 1, 3 and 4 give side 2, and 5 gives side 3. A roll never
    /// reaches the top or zone 6.
    /// </summary>
    private static readonly int[] RollSides = { 0, 1, 1, 2, 2, 3 };

    /// <summary>
    /// Serves three roles: the starting top armor and chassis (read as a percentage), the default
    /// tire health, and the range of the percentile draws in DamageComponent.
    /// </summary>
    private const int TopStart = 100;

    /// <summary>
    /// A hit whose normalized local direction has y of at least 0.8 strikes the top.
    /// </summary>
    private const float UpCos = 0.8f;

    /// <summary>
    /// About the cosine of 45 degrees; splits the flat direction into four quadrants.
    /// </summary>
    private const float SideCos = 0.7071f;

    private const float PlayerKill = 0.1f;

    private const float OtherKill = 2.5f;

    // Engine damage floors.
    private const float PlayerEngineFloor = 0.4f;

    private const float OtherEngineFloor = 0.275f;

    // A wrecked wheel keeps half its grip and rolls with a drag of 2.
    private const float WheelGripFloor = 0.5f;

    private const float WheelDragMax = 2f;

    // Brake efficiency never drops below a fifth.
    private const float BrakeFloor = 0.2f;

    // Suspension grip never below half.
    private const float SuspensionFloor = 0.5f;

    public readonly I76VehicleSim Sim;

    public readonly bool Player;

    public readonly int[] Armor = new int[Sides];

    public readonly int[] ArmorMax = new int[4];

    public readonly int[] Chassis = new int[Sides];

    public readonly int[] ChassisMax = new int[4];

    public readonly List<I76Component> Components = new List<I76Component>();

    /// <summary>
    /// One list per zone. A component may sit in several lists, and null entries are misses that
    /// absorb the hit.
    /// </summary>
    public readonly List<I76Component>[] ZoneParts = new List<I76Component>[Zones];

    public bool Dead;

    public I76Combat LastAttacker;

    /// <summary>
    /// Indexed by slot 0..5 and holding undamaged values, so Changed scales from the base rather
    /// than compounding damage.
    /// </summary>
    private readonly float[] wheelGrip = new float[6];

    private readonly float[] wheelRolling = new float[6];

    private readonly float suspensionGrip;

    private readonly float brakeDecel;

    /// <summary>
    /// Three slots built without Add, so they are not in Components and Overall ignores them.
    /// </summary>
    private readonly I76Component[] specials = new I76Component[3];

    private I76Component driver;

    private readonly System.Random random;

    public I76CarDamage(I76VehicleSim p_sim, I76VehicleDef p_def, List<I76Weapon> p_weapons, bool p_player, int p_seed)
    {
        Sim = p_sim;
        Player = p_player;
        random = new System.Random(p_seed);
        for (int i = 0; i < Zones; i++)
        {
            ZoneParts[i] = new List<I76Component>();
        }

        for (int i = 0; i < 4; i++)
        {
            // Defense holds the four armor values first and then the four chassis values; 200 is
            // used when there is no def.
            Armor[i] = ArmorMax[i] = p_def != null ? p_def.Defense[i] : 200;
            Chassis[i] = ChassisMax[i] = p_def != null ? p_def.Defense[4 + i] : 200;
        }

        Armor[Top] = Chassis[Top] = TopStart;
        suspensionGrip = p_sim.Setup.SuspensionGrip;
        brakeDecel = p_sim.BrakeDecel;
        for (int i = 0; i < 4; i++)
        {
            // WheelSlots maps wheel index 0..3 to a slot; the middle wheels occupy slots 2 and 3.
            int slot = I76VehicleSetup.WheelSlots[i];
            wheelGrip[slot] = p_sim.Wheels[i].Grip;
            wheelRolling[slot] = p_sim.Wheels[i].Rolling;
        }
        for (int i = 0; i < 2; i++)
        {
            if (p_sim.Middle[i] != null)
            {
                wheelGrip[2 + i] = p_sim.Middle[i].Grip;
                wheelRolling[2 + i] = p_sim.Middle[i].Rolling;
            }
        }

        // The player's wheels, engine, suspension and brakes hold four times the shell's health:
        // the trip hands it in multiplied and takes it back divided (I76WorldHandoff).
        int scale = p_player ? I76WorldHandoff.PlayerPartDivisor : 1;
        // Which zone each wheel is in.
        var wheelZone = new I76Component[6];
        for (int i = 0; i < 4; i++)
        {
            if (!p_sim.Setup.HasWheel[i])
            {
                continue;
            }
            int s = I76VehicleSetup.WheelSlots[i];
            wheelZone[s] = Add(new I76Component(I76Component.Part.Wheel, TireHealth(p_def, s) * scale, i, null, s));
        }
        for (int i = 0; i < 2; i++)
        {
            if (p_sim.Middle[i] != null)
            {
                // A wheel index of -1 makes HitWheel and Changed look the track up through
                // Middle[Slot - 2].
                wheelZone[2 + i] = Add(new I76Component(I76Component.Part.Wheel, TireHealth(p_def, 2 + i) * scale, -1, null, 2 + i));
            }
        }

        var engine = Add(new I76Component(I76Component.Part.Engine, Health(p_def != null ? p_def.Engine : null, 300) * scale, -1, null, -1));
        var suspension = Add(new I76Component(I76Component.Part.Suspension, Health(p_def != null ? p_def.Suspension : null, 200) * scale, -1, null, -1));
        var brakes = Add(new I76Component(I76Component.Part.Brakes, Health(p_def != null ? p_def.Brakes : null, 150) * scale, -1, null, -1));
        driver = Add(new I76Component(I76Component.Part.Driver, 400, -1, null, -1));

        // Each corner wheel sits in two adjacent zones; AddTo skips null, so absent wheels are
        // ignored.
        AddTo((1 << 0) | (1 << 3), wheelZone[0]);
        AddTo((1 << 0) | (1 << 1), wheelZone[1]);
        AddTo((1 << 4) | (1 << 5), wheelZone[4]);
        AddTo((1 << 2) | (1 << 5), wheelZone[5]);
        // Both middle wheels are placed only when the second middle wheel exists.
        if (p_sim.Middle[1] != null)
        {
            AddTo(1 << 4, wheelZone[2]);
            AddTo(1 << 2, wheelZone[3]);
        }

        AddTo((1 << 6), driver);
        AddTo((1 << 0) | (1 << 1) | (1 << 3), engine);
        AddTo((1 << 0) | (1 << 1) | (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5), brakes);
        AddTo((1 << 0) | (1 << 1) | (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5), suspension);

        foreach (I76Weapon weapon in p_weapons)
        {
            // Weapons with PartSlot 6 or more get no component.
            if (weapon == null || weapon.PartSlot >= 6)
            {
                continue;
            }
            var part = Add(new I76Component(I76Component.Part.Weapon, weapon.Def.MaxHealth, -1, weapon, -1));
            AddTo(WeaponZones(weapon), part);
        }

        for (int i = 0; i < 3; i++)
        {
            int id = p_sim.Setup.Special[i];
            if (id == 0)
            {
                continue;
            }
            // Charges: id 2 gets 3, id 1 gets 5, every other id gets 1.
            specials[i] = new I76Component(I76Component.Part.Special, 10, -1, null, -1){ SpecialId = id, Charges = id == 2 ? 3 : id == 1 ? 5 : 1 };
            // The first two specials sit in a random zone.
            if (i < 2)
            {
                // The third special is put in no zone, so it can never be drawn.
                AddTo(1 << random.Next(Zones), specials[i]);
            }
        }

        // One null per zone, plus two more in zone 6. For example, zone 6 holding only the driver
        // and three nulls absorbs every top hit, because the driver is always redrawn.
        AddEnd(1 << 0 | 1 << 1 | 1 << 2 | 1 << 3 | 1 << 4 | 1 << 5 | 1 << 6);
        AddEnd(1 << 6);
        AddEnd(1 << 6);
    }

    /// <summary>
    /// Returns a zone bitmask. Type 3 covers all zones; type 1 covers five or seven zones depending
    /// on the sign of HardpointX; other types go by HardpointSub.
    /// </summary>
    private static int WeaponZones(I76Weapon p_weapon)
    {
        float fore = p_weapon.HardpointX;
        if (p_weapon.HardpointType == 3)
        {
            return (1 << 6) | (1 << 5) | (1 << 4) | (1 << 3) | (1 << 2) | (1 << 1) | (1 << 0);
        }
        if (p_weapon.HardpointType == 1)
        {
            return fore < 0 ? (1 << 0) | (1 << 1) | (1 << 2) | (1 << 5) | (1 << 6) : fore > 0 ? (1 << 0) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 6) : (1 << 0) | (1 << 1) | (1 << 2) | (1 << 3) | (1 << 4) | (1 << 5) | (1 << 6);
        }
        switch (p_weapon.HardpointSub)
        {
            case 1:
                // For example, sub 1 with HardpointX -2 gives zones 0 and 1, +2 gives 0 and 3, and
                // 0 gives zone 0 only.
                return fore < 0 ? (1 << 0) | (1 << 1) : fore > 0 ? (1 << 0) | (1 << 3) : 1 << 0;
            case 2:
            {
                if (p_weapon.HardpointType == 4)
                {
                    return 1 << 5;
                }
                return fore < 0 ? (1 << 5) | (1 << 2) : fore > 0 ? (1 << 5) | (1 << 4) : 1 << 5;
            }
            case 3:
                return 1 << 4;
            case 4:
                return 1 << 2;
            default:
                // Zero puts the weapon in no zone, though it still counts in Overall.
                return 0;
        }
    }

    private static int TireHealth(I76VehicleDef p_def, int p_slot)
    {
        I76Catalog.Record tire = p_def != null ? p_def.Tires[p_slot] : null;
        return tire == null || tire.Empty ? TopStart : tire.MaxHealth;
    }

    private static int Health(I76Catalog.Record p_part, int p_otherwise)
    {
        // A MaxHealth of 1 or less falls back to p_otherwise.
        return p_part == null || p_part.Empty || p_part.MaxHealth <= 1 ? p_otherwise : p_part.MaxHealth;
    }

    private I76Component Add(I76Component p_part)
    {
        Components.Add(p_part);
        return p_part;
    }

    /// <summary>
    /// p_zones is a bitmask where bit i adds the part to zone i.
    /// </summary>
    private void AddTo(int p_zones, I76Component p_part)
    {
        if (p_part == null)
        {
            return;
        }
        for (int i = 0; i < Zones; i++)
        {
            if ((p_zones & (1 << i)) != 0)
            {
                ZoneParts[i].Add(p_part);
            }
        }
    }

    private void AddEnd(int p_zones)
    {
        for (int i = 0; i < Zones; i++)
        {
            if ((p_zones & (1 << i)) != 0)
            {
                ZoneParts[i].Add(null);
            }
        }
    }

    // Condition of a side: the weaker of its armor and chassis, as a fraction.
    public float SideHealth(int p_side)
    {
        // Top structure has no maximum and counts as a percentage.
        float armor = p_side == Top || ArmorMax[p_side] == 0 ? Armor[p_side] * 0.01f : Armor[p_side] / (float)ArmorMax[p_side];
        float chassis = p_side == Top || ChassisMax[p_side] == 0 ? Chassis[p_side] * 0.01f : Chassis[p_side] / (float)ChassisMax[p_side];
        return Mathf.Min(armor, chassis);
    }

    public static int Band(float p_health)
    {
        // For example, 0.6 gives band 1, and exactly 0.25 gives band 3.
        return p_health > 0.75f ? 0 : p_health > 0.5f ? 1 : p_health > 0.25f ? 2 : 3;
    }

    public static int PartState(int p_band)
    {
        // Bands 0 and 1 give state 0, band 2 gives 1, and band 3 gives 2.
        return p_band <= 1 ? 0 : p_band - 1;
    }

    public int Roll()
    {
        // Yields 0..5, the valid range for Apply's p_roll.
        return random.Next(6);
    }

    // Damage passes outside in: armor and chassis first, then the parts in the struck zone.
    public void Apply(I76Hit p_hit, Vector3 p_local, out int p_side, int p_roll = -1)
    {
        p_side = -1;
        if (Dead)
        {
            return;
        }
        if (p_hit.Attacker != null)
        {
            LastAttacker = p_hit.Attacker;
        }

        int side;
        int zone;
        // On the roll path the roll is both the zone and the RollSides index, so it must be 0..5.
        if (p_roll >= 0)
        {
            int damage = p_hit.PastArmor ? p_hit.Total : ApplyArmor(RollSides[p_roll], p_hit);
            // Each pass strikes one part; a wrecked part returns leftover damage for another draw.
            // The guard caps this at 32 passes.
            for (int guard = 0; damage > 0 && guard < 32 && !Dead; guard++)
            {
                damage = DamageComponent(p_roll, p_hit);
            }
            p_side = RollSides[p_roll];
            return;
        }
        // A zero offset falls back to straight down. Its flat part is then zero, which gives side
        // 3 and zone 2.
        Vector3 dir = p_local.sqrMagnitude > 1e-8f ? p_local.normalized : Vector3.down;
        var flat = new Vector2(dir.x, dir.z);
        flat = flat.sqrMagnitude > 1e-8f ? flat.normalized : Vector2.zero;
        if (dir.y >= UpCos)
        {
            side = Top;
            zone = 6;
        }
        else
        {
            // For example, offset (3,0,-1) has flat (0.949,-0.316), which gives side 2 and zone 4
            // (y is at most 0, x is positive).
            side = flat.x >= SideCos ? 2 : flat.x <= -SideCos ? 1 : flat.y >= SideCos ? 0 : 3;
            zone = flat.y > SideCos ? 0 : flat.y <= -SideCos ? 5 :
                   flat.y <= 0 ? (flat.x <= 0 ? 2 : 4) : (flat.x <= 0 ? 1 : 3);
        }

        int total = p_hit.PastArmor ? p_hit.Total : ApplyArmor(side, p_hit);
        for (int guard = 0; total > 0 && guard < 32 && !Dead; guard++)
        {
            total = DamageComponent(zone, p_hit);
        }
        p_side = side;
    }

    private int ApplyArmor(int p_side, I76Hit p_hit)
    {
        // Kinds bits 0 and 1 are ballistic and bit 3 is concussion, carried in Amount[3]; other
        // kinds pass through a side unchanged.
        bool ballistic = (p_hit.Kinds & 3) != 0;
        if (p_side == Top)
        {
            if ((p_hit.Kinds & 8) != 0)
            {
                // The top wears down but reduces no amounts, so the whole hit continues to the
                // zone-6 parts.
                Chassis[Top] = Mathf.Max(0, Chassis[Top] - p_hit.Amount[3]);
            }
            if (ballistic)
            {
                for (int i = 0; i < 4; i++)
                {
                    Armor[Top] = Mathf.Max(0, Armor[Top] - p_hit.Amount[i]);
                }
            }
            return p_hit.Total;
        }

        // Concussion is taken by the chassis.
        if ((p_hit.Kinds & 8) != 0)
        {
            // For example, chassis 30 against concussion 50 leaves chassis 0 and 20 still in
            // Amount[3].
            if (Chassis[p_side] < p_hit.Amount[3])
            {
                p_hit.Amount[3] -= Chassis[p_side];
                Chassis[p_side] = 0;
            }
            else
            {
                Chassis[p_side] -= p_hit.Amount[3];
                p_hit.Amount[3] = 0;
            }
        }
        if (ballistic)
        {
            for (int i = 0; i < 4; i++)
            {
                // Armor absorbs the amounts in order. Armor 50 against [30,40,..] leaves armor 0,
                // Amount[0] 0 and Amount[1] 20.
                if (Armor[p_side] < p_hit.Amount[i])
                {
                    p_hit.Amount[i] -= Armor[p_side];
                    Armor[p_side] = 0;
                }
                else
                {
                    Armor[p_side] -= p_hit.Amount[i];
                    p_hit.Amount[i] = 0;
                }
            }
        }
        return p_hit.Total;
    }

    private int DamageComponent(int p_zone, I76Hit p_hit)
    {
        // Only the first active special with id 9 is checked; it deflects with a 10 percent
        // chance.
        foreach (I76Component active in specials)
        {
            if (active != null && active.SpecialId == 9 && active.IsActive)
            {
                if (random.Next(TopStart) >= 10)
                {
                    break;
                }
                // A deflected hit is absorbed whole.
                p_hit.Kinds = 0;
                return 0;
            }
        }

        List<I76Component> parts = ZoneParts[p_zone];
        I76Component target = null;
        // HealthPercent stays at 28 or above while engine, suspension and brakes are intact. It
        // then falls below 33 only when the weakest side is under about 7 percent.
        if (p_hit.Handgun && HealthPercent() < 33)
        {
            // A handgun on a badly hurt car hits the driver.
            target = driver;
            // Masking with 50 and adding 75 keeps this amount between 75 and 125. This target
            // ignores the zone.
            p_hit.Amount[2] = (random.Next(32768) & 50) + 75;
        }
        else
        {
            // Up to 64 draws; if every draw is the driver, target ends null.
            for (int guard = 0; guard < 64 && parts.Count > 0; guard++)
            {
                target = parts[random.Next(parts.Count)];
                // A drawn driver is drawn again.
                if (target == null || target.Kind != I76Component.Part.Driver)
                {
                    break;
                }
                target = null;
            }
        }
        if (target == null)
        {
            // A null draw clears the hit, so no damage goes on.
            p_hit.Clear();
            return 0;
        }
        if (target.Health > 0)
        {
            // TakeFrom reports whether the part was wrecked; Changed then applies the effect to
            // the sim.
            bool wrecked = p_hit.TakeFrom(ref target.Health);
            Changed(target, wrecked);
            // Damage left after wrecking a part passes on.
            return wrecked ? p_hit.Total : 0;
        }

        // Concussion cannot kill outright.
        int total = p_hit.Total;
        // With the full random range, a non-player at Overall 1 dies when the draw is below 2.5
        // times total, so a total of 40 or more always kills. A player with total 50 at Overall
        // 0.5 dies about 10 percent of the time.
        if ((p_hit.Kinds & 8) == 0 && random.Next(TopStart) * Overall() < total * (Player ? PlayerKill : OtherKill))
        {
            Dead = true;
            return 0;
        }
        // An already wrecked part soaks up to a quarter of its Max. With Max 200 and amounts 30
        // and 40, the first is absorbed, 20 is left over, and Amount[1] becomes 20.
        int remaining = target.Max >> 2;
        for (int i = 0; i < 4; i++)
        {
            if ((p_hit.Kinds & (1 << i)) == 0)
            {
                continue;
            }
            if (remaining < p_hit.Amount[i])
            {
                p_hit.Amount[i] -= remaining;
                return p_hit.Total;
            }
            remaining -= p_hit.Amount[i];
            p_hit.Amount[i] = 0;
        }
        return p_hit.Total;
    }

    public float HealthPercent()
    {
        // Looks only at engine, suspension and brakes. A part under 2 percent counts as destroyed
        // and is left out of the minimum.
        int destroyed = 0;
        float parts = float.MaxValue;
        foreach (I76Component c in Components)
        {
            if (c.Kind == I76Component.Part.Engine || c.Kind == I76Component.Part.Suspension || c.Kind == I76Component.Part.Brakes)
            {
                float fraction = c.Fraction;
                if (fraction < 0.02f)
                {
                    destroyed++;
                }
                else
                {
                    parts = Mathf.Min(parts, Mathf.Clamp01(fraction));
                }
            }
        }

        // Any worn or wrecked engine, suspension or brakes sets the result to the weakest
        // fraction as a percentage.
        if (parts < 0.9999f || destroyed > 0)
        {
            // Returns 0 only when all three are under 2 percent.
            return parts == float.MaxValue ? 0f : Mathf.Clamp(parts * 100f, 0, 100);
        }
        float armor = float.MaxValue;
        float chassis = float.MaxValue;
        for (int i = 0; i < 4; i++)
        {
            if (ArmorMax[i] > 0)
            {
                armor = Mathf.Min(armor, Mathf.Clamp01(Armor[i] / (float)ArmorMax[i]));
            }
            if (ChassisMax[i] > 0)
            {
                chassis = Mathf.Min(chassis, Mathf.Clamp01(Chassis[i] / (float)ChassisMax[i]));
            }
        }
        // Maps the weakest side onto 28..100. For example, a weakest fraction of 0.5 gives 64. A
        // side with a zero max is skipped.
        return Mathf.Clamp(Mathf.Min(armor, chassis) * 72f + 28f, 0, 100);
    }

    public void HitWheel(Vector3 p_local)
    {
        if (Dead)
        {
            return;
        }
        I76Component wheel = null;
        float nearest = float.MaxValue;
        foreach (I76Component c in Components)
        {
            if (c.Kind != I76Component.Part.Wheel)
            {
                continue;
            }
            I76Wheel track = c.Wheel >= 0 ? Sim.Wheels[c.Wheel] : Sim.Middle[c.Slot - 2];
            if (track == null)
            {
                continue;
            }
            // Picks the wheel component whose track position is nearest the hit point.
            float distance = (track.Place - p_local).sqrMagnitude;
            if (distance < nearest)
            {
                nearest = distance;
                wheel = c;
            }
        }
        if (wheel == null)
        {
            return;
        }

        bool reinforced = false;
        foreach (I76Component active in specials)
        {
            // A special with id 11 counts whether or not it is active.
            if (active != null && active.SpecialId == 11)
            {
                reinforced = true;
            }
        }
        if (reinforced)
        {
            // For example, health 100 becomes 75 and the method returns; health 30 becomes 22 and
            // goes on to the blowout check.
            wheel.Health = (int)(wheel.Health * 0.75f);
            if (wheel.Health > 25)
            {
                return;
            }
        }
        else
        {
            // Integer division keeps this at no more than a quarter of Max, whatever the current
            // health.
            wheel.Health = wheel.Max / 4;
        }

        if (wheel.Fraction <= 0.25f)
        {
            I76Wheel track = wheel.Wheel >= 0 ? Sim.Wheels[wheel.Wheel] : Sim.Middle[wheel.Slot - 2];
            if (track == null)
            {
                return;
            }
            track.BlowOut();
        }
    }

    public float Overall()
    {
        // Weighs every component by its maximum. The specials are not in Components, and an empty
        // or zero total gives 1.
        int total = 0;
        int full = 0;
        foreach (I76Component c in Components)
        {
            total += c.Health;
            full += c.Max;
        }
        return full <= 0 ? 1 : total / (float)full;
    }

    public I76Component FindActiveSpecial(int p_id)
    {
        foreach (I76Component c in specials)
        {
            if (c != null && c.SpecialId == p_id && c.IsActive)
            {
                return c;
            }
        }
        return null;
    }

    public I76Component SpecialAt(int p_slot)
    {
        // Out-of-range slots give null rather than throwing.
        return p_slot < 0 || p_slot >= 3 ? null : specials[p_slot];
    }

    private void Changed(I76Component p_part, bool p_wrecked)
    {
        float fraction = p_part.Fraction;
        switch (p_part.Kind)
        {
            case I76Component.Part.Engine:
            {
                float floor = Player ? PlayerEngineFloor : OtherEngineFloor;
                // The engine never drops below its floor. For example, a player engine at fraction
                // 0.3 runs at 0.4, while Fraction keeps the true 0.3.
                Sim.Engine.Health = p_wrecked ? floor : Mathf.Max(fraction, floor);
                Sim.Engine.Fraction = fraction;
                break;
            }
            case I76Component.Part.Wheel:
            {
                I76Wheel wheel = p_part.Wheel >= 0 ? Sim.Wheels[p_part.Wheel] : Sim.Middle[p_part.Slot - 2];
                int slot = p_part.Slot;
                wheel.Grip = p_wrecked ? WheelGripFloor : Mathf.Max(fraction * wheelGrip[slot], WheelGripFloor);
                // Drag blends linearly from the base at full health to 2 at zero. For example,
                // base 0.2 at fraction 0.5 gives 1.1.
                wheel.Rolling = p_wrecked ? WheelDragMax : (WheelDragMax - wheelRolling[slot]) * (1 - fraction) + wheelRolling[slot];
                if (p_wrecked || fraction <= 0.25f)
                {
                    wheel.BlowOut();
                }
                break;
            }
            case I76Component.Part.Suspension:
                // Blends from 0.5 up to the base grip. For example, base 1.5 at fraction 0.5 gives
                // 1.0.
                Sim.Setup.SuspensionGrip = p_wrecked ? SuspensionFloor : (suspensionGrip - SuspensionFloor) * fraction + SuspensionFloor;
                break;
            case I76Component.Part.Brakes:
                // Brakes are never cut below a fifth of their strength.
                Sim.BrakeDecel = p_wrecked ? brakeDecel * BrakeFloor : Mathf.Max(fraction * brakeDecel, brakeDecel * BrakeFloor);
                break;
            case I76Component.Part.Special:
                // A wrecked special has no charges left.
                if (p_wrecked)
                {
                    p_part.Charges = 0;
                }
                break;
            case I76Component.Part.Weapon:
                // Copies the component health onto the weapon itself.
                p_part.Weapon.Health = p_part.Health;
                break;
            case I76Component.Part.Driver:
                // Wrecking the driver ends the vehicle, so every later Apply and HitWheel call
                // returns at once.
                if (p_wrecked)
                {
                    Dead = true;
                }
                break;
        }
    }
}
