using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The level's combat: a weapons rig on every car, the rounds in flight and what they hit, the
/// deaths and wrecks, the structures that can be destroyed, the melee score, and the effects,
/// smoke, trails and held sounds they leave. Positions are sim space throughout.
/// </summary>
public sealed class I76CombatWorld : MonoBehaviour
{
    /// <summary>Seconds a wreck stays before it is removed.</summary>
    private const float WreckTime = 10f;
    /// <summary>The melee score for a kill; the value is this code's choice.</summary>
    private const int KillScore = 1000;
    /// <summary>Seconds a round flies when its weapon gives no lifetime.</summary>
    private const float RoundLife = 3f;
    /// <summary>A round does not hit its own car before this.</summary>
    private const float OwnCarClear = 0.2f;
    /// <summary>Homing missiles turn this share of the way toward their target every second.</summary>
    private const float HomingRate = 2f;
    private const int HeliKind = 9;
    /// <summary>The part type of parts that turn by themselves, about their own axes at the degrees
    /// a second their class data holds; the value is an assumption, no reader here names it.</summary>
    private const int SpinType = 6;
    private static readonly int[] StructureKinds = { 2, 3, 4, 7, 10, 11, 12 };

    private sealed class Round
    {
        public I76Combat Owner;
        public I76Weapon Weapon;
        public int Count;
        public Vector3 Position;
        public Vector3 Velocity;
        public float Age;
        public float Life;
        public bool Resting;
        public bool Trail;
    }

    private sealed class Structure
    {
        public I76WorldBuilder.Placed Placed;
        public int Health;
        public bool Destroyed;
    }

    public I76Combat Player { get; private set; }
    public readonly List<I76Combat> Cars = new List<I76Combat>();
    public I76WorldBuilder World { get; private set; }
    public I76Smoke Smoke { get; private set; }
    public int MeleeScore { get; private set; }
    public int MeleeKills { get; private set; }
    /// <summary>The player's newest round, for the ordnance camera; may have landed since.</summary>
    public object PlayerLastRound { get; private set; }
    public Func<object, Pose?> RoundPose => p_round =>
        p_round is Round l_round && rounds.Contains(l_round)
            ? new Pose(I76Origin.ToScene(l_round.Position), Quaternion.LookRotation(l_round.Velocity.sqrMagnitude > 1e-6f ? l_round.Velocity : Vector3.forward))
            : (Pose?)null;

    public event Action<I76WorldBuilder.Placed, I76Combat> ObjectDestroyed;
    public event Action ScoreChanged;
    public event Action<I76Combat> WreckRemoved;

    private I76Resources resources;
    private I76VehicleWorld vehicles;
    private I76DriveInput input;
    private I76Effects effects;
    private I76Trails trails;
    private readonly List<Round> rounds = new List<Round>();
    private readonly List<Structure> structures = new List<Structure>();
    private readonly List<(Transform Node, Vector3 Rate)> spinners = new List<(Transform, Vector3)>();
    /// <summary>Wrecks whose time ran out during the vehicles' step, not yet reported removed.</summary>
    private readonly List<I76Combat> expired = new List<I76Combat>();

    public void Build(I76WorldBuilder p_world, I76Resources p_resources, I76VehicleWorld p_vehicles,
                      I76VehicleBody p_player, I76DriveInput p_input)
    {
        World = p_world;
        resources = p_resources;
        vehicles = p_vehicles;
        input = p_input;
        Transform l_root = p_world.Root != null ? p_world.Root.transform : transform;
        effects = gameObject.AddComponent<I76Effects>();
        effects.Init(p_world, p_resources, l_root);
        effects.AreaDamage = AreaDamage;
        trails = new I76Trails(p_world, l_root);
        Smoke = new I76Smoke(p_world, l_root);

        foreach (I76VehicleBody l_body in p_vehicles.Bodies)
        {
            I76WorldBuilder.Placed l_placed = p_world.Built.Find(p => p.Object == l_body.gameObject);
            byte[] l_vcf = l_body == p_player ? I76WorldHandoff.Vcf : l_placed?.Vcf;
            I76Combat l_car = Add(l_body, l_vcf, l_body == p_player);
            if (l_body == p_player)
                Player = l_car;
        }

        foreach (I76WorldBuilder.Placed l_placed in p_world.Built)
        {
            if (l_placed.Object == null || l_placed.Ground || Array.IndexOf(StructureKinds, l_placed.Kind) < 0)
                continue;
            int l_health = 0;
            byte[] l_sdf = p_resources.Read(l_placed.Part.Name + ".sdf");
            if (l_sdf != null)
                foreach (I76Part l_part in I76Sdf.IntactParts(l_sdf))
                    l_health = Math.Max(l_health, l_part.Health);
            // A structure without health can't be destroyed.
            if (l_health > 0)
                structures.Add(new Structure { Placed = l_placed, Health = l_health });
        }
        foreach (KeyValuePair<Transform, I76Part> l_node in p_world.NodeParts)
            if (l_node.Key != null && l_node.Value.Type == SpinType && l_node.Value.ClassData != Vector3.zero)
                spinners.Add((l_node.Key, l_node.Value.ClassData));
    }

    private I76Combat Add(I76VehicleBody p_body, byte[] p_vcf, bool p_player)
    {
        I76Combat l_car = p_body.gameObject.AddComponent<I76Combat>();
        if (p_body.Sim.Heli)
            l_car.Kind = HeliKind;
        l_car.Init(this, p_body, resources, p_vcf, p_player, World.Transpose, Cars.Count + 1);
        Cars.Add(l_car);
        return l_car;
    }

    /// <summary>A car that joined the level after the build, such as a melee opponent.</summary>
    public I76Combat AddCar(I76VehicleBody p_body, byte[] p_vcf)
    {
        return Add(p_body, p_vcf, false);
    }

    /// <summary>The player's respawned car in place of the old one.</summary>
    public I76Combat ReplacePlayer(I76VehicleBody p_body, byte[] p_vcf)
    {
        if (Player != null)
        {
            Smoke.Stop(Player);
            Cars.Remove(Player);
        }
        Player = Add(p_body, p_vcf, true);
        return Player;
    }

    public GameObject BuildModel(List<I76Part> p_parts, string p_name) => World.BuildModel(p_parts, p_name);

    // ---------------------------------------------------------------
    //  deaths
    // ---------------------------------------------------------------

    /// <summary>The car is destroyed: its wreck shows, chunks fly, it smokes, and the wreck is
    /// removed when its timer runs out.</summary>
    public void Kill(I76Combat p_car)
    {
        if (p_car == null || p_car.Destroyed)
            return;
        p_car.Destroyed = true;
        if (p_car.Damage != null)
            p_car.Damage.Dead = true;
        I76VehicleSim l_sim = p_car.Body.Sim;
        l_sim.Flags |= I76VehicleSim.Dead;
        if ((l_sim.Flags & I76VehicleSim.Wrecked8000) == 0)
            l_sim.SetTimed(I76VehicleSim.Wrecked8000, WreckTime);
        p_car.LightsOff();
        I76Lights.SetLit(p_car.Body.transform, false);
        if (p_car.Look != null)
            p_car.Look.Wreck();
        I76VehicleChunks l_chunks = p_car.GetComponent<I76VehicleChunks>();
        if (l_chunks != null)
            l_chunks.Explode(World.Root != null ? World.Root.transform : transform);
        Smoke.Stop(p_car);
        Smoke.Start(p_car, 0f, 0.2f);
        Smoke.SetLevel(p_car, 3);
    }

    public void CreditKill(I76Combat p_victim, I76Combat p_attacker)
    {
        if (p_attacker == null || p_attacker != Player || p_victim == Player)
            return;
        MeleeKills++;
        AddMeleeScore(KillScore);
    }

    public void AddMeleeScore(int p_points)
    {
        MeleeScore += p_points;
        ScoreChanged?.Invoke();
    }

    /// <summary>The wreck's time is up: in a melee it leaves the level; the player's stays.</summary>
    public void ExpireWreck(I76Combat p_car)
    {
        Smoke.Stop(p_car);
        if (I76WorldHandoff.Melee && p_car != Player)
        {
            p_car.Body.Sim.Unregistered = true;
            p_car.gameObject.SetActive(false);
        }
        // The timer runs out inside the vehicles' step, whose lists a new melee wave adds to; the
        // removal is reported once the step is over (UpdateWeapons).
        expired.Add(p_car);
    }

    /// <summary>A helicopter shot out of the sky smokes on its way down; it dies on landing.</summary>
    public void HeliShot(I76Combat p_car)
    {
        Smoke.Start(p_car, 0f, 0.2f);
        Smoke.SetLevel(p_car, 2);
    }

    // ---------------------------------------------------------------
    //  weapons
    // ---------------------------------------------------------------

    private static Vector3 Muzzle(I76Combat p_car, I76Weapon p_weapon)
    {
        I76VehicleSim l_sim = p_car.Body.Sim;
        return l_sim.Position + l_sim.Rotation * p_weapon.Muzzle;
    }

    public void MuzzleFlash(I76Combat p_car, I76Weapon p_weapon)
    {
        Vector3 l_at = Muzzle(p_car, p_weapon);
        Quaternion l_aim = p_car.Body.Sim.Rotation * p_weapon.Aim;
        effects.Spawn(p_weapon.Def.Muzzle, l_at, null, l_aim, p_car.Body.transform, p_car);
        if (p_weapon.Def.HeldSound)
            HoldSound(p_weapon, p_weapon.Def.Sound, p_car.Body.transform);
        else
            effects.Play(p_weapon.Def.Sound, l_at);
    }

    /// <summary>Rounds leave the muzzle along the weapon's aim, spread by its cone, already flown
    /// for the part of the step after they were fired.</summary>
    public void Fire(I76Combat p_car, I76Weapon p_weapon, int p_count, float p_offset)
    {
        I76VehicleSim l_sim = p_car.Body.Sim;
        I76WeaponDef l_def = p_weapon.Def;
        Vector3 l_direction = l_sim.Rotation * (p_weapon.Aim * Vector3.forward);
        if (l_def.Spread > 0f)
            l_direction = Quaternion.Euler(UnityEngine.Random.Range(-l_def.Spread, l_def.Spread),
                                           UnityEngine.Random.Range(-l_def.Spread, l_def.Spread), 0f) * l_direction;
        var l_round = new Round
        {
            Owner = p_car,
            Weapon = p_weapon,
            Count = Math.Max(1, p_count),
            Position = Muzzle(p_car, p_weapon),
            Velocity = l_direction * l_def.Speed + l_sim.Velocity,
            Life = l_def.Lifetime > 0f ? l_def.Lifetime : RoundLife,
        };
        l_round.Position += l_round.Velocity * p_offset;
        int l_trail = I76Trails.TrailType(l_def.Ordnance);
        if (l_trail >= 0)
        {
            trails.Add(l_round, l_trail, l_round.Position, Quaternion.LookRotation(l_direction));
            l_round.Trail = true;
        }
        rounds.Add(l_round);
        if (p_car == Player)
            PlayerLastRound = l_round;
    }

    public bool PlayersRound(object p_round) => p_round is Round l_round && l_round.Owner == Player && rounds.Contains(l_round);

    /// <summary>Every round moves one step: homing missiles turn toward their shooter's target,
    /// and each round is tested against the cars, the objects and the ground along its way.</summary>
    public void UpdateOrdnance(float p_dt)
    {
        for (int i = rounds.Count - 1; i >= 0; i--)
        {
            Round l_round = rounds[i];
            I76WeaponDef l_def = l_round.Weapon.Def;
            l_round.Age += p_dt;
            if (l_round.Age > l_round.Life)
            {
                rounds.RemoveAt(i);
                continue;
            }
            Vector3 l_from = l_round.Position;
            if (!l_round.Resting)
            {
                I76Combat l_target = l_round.Owner.Target;
                if (l_def.IsMissile && l_target != null && !l_target.Destroyed && l_target.Body != null)
                {
                    Vector3 l_toward = l_target.Body.Sim.Position - l_round.Position;
                    Quaternion l_turn = Quaternion.FromToRotation(l_round.Velocity, l_toward);
                    l_round.Velocity = Quaternion.Slerp(Quaternion.identity, l_turn, Mathf.Clamp01(HomingRate * p_dt)) * l_round.Velocity;
                }
                l_round.Velocity += Vector3.up * (I76VehicleSim.Gravity * l_def.GravityScale * p_dt);
                l_round.Position += l_round.Velocity * p_dt;
            }
            if (l_round.Trail)
                trails.Update(l_round, l_round.Position, Quaternion.LookRotation(l_round.Velocity.sqrMagnitude > 1e-6f ? l_round.Velocity : Vector3.forward));
            if (HitCar(l_round, l_from) || HitObject(l_round, l_from, p_dt) || HitGround(l_round))
                rounds.RemoveAt(i);
        }
        trails.Step();
        Smoke.Step(p_dt);
    }

    private bool HitCar(Round p_round, Vector3 p_from)
    {
        foreach (I76Combat l_car in Cars)
        {
            if (l_car.Destroyed || l_car.Body == null || l_car.Body.Sim.Unregistered
                || l_car == p_round.Owner && p_round.Age < OwnCarClear)
                continue;
            I76VehicleSim l_sim = l_car.Body.Sim;
            Vector3 l_center = l_sim.Position + l_sim.Rotation * l_sim.ColliderCenter;
            if (!SegmentNear(p_from, p_round.Position, l_center, l_sim.ColliderRadius, out Vector3 l_at))
                continue;
            I76Hit l_hit = I76Hit.FromWeapon(p_round.Weapon.Def, p_round.Owner);
            for (int k = 0; k < l_hit.Amount.Length; k++)
                l_hit.Amount[k] *= p_round.Count;
            l_car.TakeHit(l_hit, l_at);
            Impact(p_round, l_at, 0);
            return true;
        }
        return false;
    }

    private bool HitObject(Round p_round, Vector3 p_from, float p_dt)
    {
        if (vehicles == null || vehicles.Collisions == null || p_round.Resting)
            return false;
        Transform l_hit = vehicles.Collisions.RoundVsObjects(p_from, p_round.Position, p_dt, 0f, out float l_clear);
        if (l_hit == null)
            return false;
        Vector3 l_at = p_from + (p_round.Position - p_from).normalized * l_clear;
        DamageStructure(l_hit, p_round.Weapon.Def.Damage * p_round.Count, p_round.Owner);
        Impact(p_round, l_at, 1);
        return true;
    }

    /// <summary>A round reaching the ground bursts there, or, when it is dropped ordnance, lies
    /// there as a mine until a car runs into it or its time is up.</summary>
    private bool HitGround(Round p_round)
    {
        float l_ground = World.GroundAt(p_round.Position);
        if (p_round.Position.y > l_ground)
            return false;
        if (p_round.Weapon.Def.Class == I76WeaponDef.Dropper || p_round.Weapon.Def.IsDropping)
        {
            p_round.Position.y = l_ground;
            p_round.Velocity = Vector3.zero;
            p_round.Resting = true;
            p_round.Age = Mathf.Max(p_round.Age, OwnCarClear);
            return false;
        }
        Impact(p_round, new Vector3(p_round.Position.x, l_ground, p_round.Position.z), 1);
        return true;
    }

    /// <summary>The round's burst: the weapon's effect for a car hit (index 0) or another hit
    /// (index 1), whichever it names, and its area damage through the effect.</summary>
    private void Impact(Round p_round, Vector3 p_at, int p_kind)
    {
        string[] l_effects = p_round.Weapon.Def.Effects;
        string l_xdf = !string.IsNullOrEmpty(l_effects[p_kind]) ? l_effects[p_kind] : l_effects[1 - p_kind];
        effects.Spawn(l_xdf, p_at, null, null, null, p_round.Owner);
    }

    /// <summary>The nearest point of the segment to the centre, when it comes within the radius.</summary>
    private static bool SegmentNear(Vector3 p_a, Vector3 p_b, Vector3 p_center, float p_radius, out Vector3 p_at)
    {
        Vector3 l_d = p_b - p_a;
        float l_t = l_d.sqrMagnitude > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p_center - p_a, l_d) / l_d.sqrMagnitude) : 0f;
        p_at = p_a + l_d * l_t;
        return (p_at - p_center).sqrMagnitude < p_radius * p_radius;
    }

    /// <summary>An effect's blast: every car and structure within the radius is hurt, less
    /// toward the edge.</summary>
    private void AreaDamage(Vector3 p_at, float p_radius, int p_damage, I76Combat p_owner)
    {
        if (p_radius <= 0f || p_damage <= 0)
            return;
        foreach (I76Combat l_car in Cars.ToArray())
        {
            if (l_car.Destroyed || l_car.Body == null)
                continue;
            float l_distance = Vector3.Distance(l_car.Body.Sim.Position, p_at);
            if (l_distance < p_radius)
                l_car.TakeHit(I76Hit.Explosion((int)(p_damage * (1f - l_distance / p_radius)), p_owner), p_at);
        }
        foreach (Structure l_structure in structures.ToArray())
        {
            if (l_structure.Destroyed || l_structure.Placed.Object == null)
                continue;
            float l_distance = Vector3.Distance(I76Origin.ToSim(l_structure.Placed.Object.transform.position), p_at);
            if (l_distance < p_radius)
                Hurt(l_structure, (int)(p_damage * (1f - l_distance / p_radius)), p_owner);
        }
    }

    private void DamageStructure(Transform p_hit, int p_damage, I76Combat p_by)
    {
        Structure l_structure = structures.Find(s => s.Placed.Object != null && (s.Placed.Object.transform == p_hit || p_hit.IsChildOf(s.Placed.Object.transform)));
        if (l_structure != null)
            Hurt(l_structure, p_damage, p_by);
    }

    private void Hurt(Structure p_structure, int p_damage, I76Combat p_by)
    {
        if (p_structure.Destroyed)
            return;
        p_structure.Health -= p_damage;
        if (p_structure.Health <= 0)
            Collapse(p_structure, p_by);
    }

    /// <summary>Every structure, with its place and whether it is down.</summary>
    public IEnumerable<(I76WorldBuilder.Placed, Vector3, bool)> Structures()
    {
        foreach (Structure l_structure in structures)
            if (l_structure.Placed.Object != null)
                yield return (l_structure.Placed, I76Origin.ToSim(l_structure.Placed.Object.transform.position), l_structure.Destroyed);
    }

    /// <summary>Destroys a standing structure; false for anything else.</summary>
    public bool DestroyObject(I76WorldBuilder.Placed p_placed)
    {
        Structure l_structure = structures.Find(s => s.Placed == p_placed);
        if (l_structure == null || l_structure.Destroyed)
            return false;
        Collapse(l_structure, null);
        return true;
    }

    /// <summary>The structure gives way to its wreck set, the colliders follow, and the AI hears of it.</summary>
    private void Collapse(Structure p_structure, I76Combat p_by)
    {
        p_structure.Destroyed = true;
        GameObject l_intact = p_structure.Placed.Object;
        GameObject l_wreck = null;
        byte[] l_sdf = resources.Read(p_structure.Placed.Part.Name + ".sdf");
        List<I76Part> l_parts = l_sdf != null ? I76Sdf.Parts(l_sdf, I76Sdf.WreckSet) : null;
        if (l_parts != null && l_parts.Count > 0)
            l_wreck = World.BuildModel(l_parts, p_structure.Placed.Part.Name + " wreck");
        if (l_wreck != null)
        {
            l_wreck.transform.SetParent(l_intact.transform.parent, false);
            l_wreck.transform.localPosition = l_intact.transform.localPosition;
            l_wreck.transform.localRotation = l_intact.transform.localRotation;
        }
        l_intact.SetActive(false);
        if (vehicles != null)
            vehicles.RemoveObstacles(l_intact.transform, l_wreck != null ? l_wreck.transform : null);
        ObjectDestroyed?.Invoke(p_structure.Placed, p_by);
    }

    /// <summary>The wrecks removed since the last step are reported, then the player's fire keys, then
    /// every rig's weapons step.</summary>
    public void UpdateWeapons(float p_dt)
    {
        I76Combat[] l_expired = expired.ToArray();
        expired.Clear();
        foreach (I76Combat l_car in l_expired)
            WreckRemoved?.Invoke(l_car);
        if (Player != null && input != null && !Player.Destroyed)
            input.ApplyWeapons(Player);
        foreach (I76Combat l_car in Cars.ToArray())
            if (l_car != null && l_car.Body != null && !l_car.Body.Sim.Unregistered)
                l_car.Step(p_dt);
    }

    /// <summary>The parts that turn by themselves.</summary>
    public void SpinObjects(float p_dt)
    {
        foreach ((Transform l_node, Vector3 l_rate) in spinners)
            if (l_node != null)
                l_node.localRotation *= Quaternion.Euler(l_rate * p_dt);
    }

    // ---------------------------------------------------------------
    //  sounds
    // ---------------------------------------------------------------

    /// <summary>A looping sound kept up for as long as it is asked for every frame.</summary>
    public void HoldSound(object p_key, string p_wav, Transform p_on = null)
    {
        effects.Hold(p_key, p_wav, p_on);
    }

    public void PlayHorn(I76Combat p_car)
    {
        if (p_car == null || p_car.Body == null)
            return;
        effects.Play(p_car.Body.Sim.Setup.EngineSound?.Horn, p_car.Body.Sim.Position);
    }

    /// <summary>Stops the held sounds nobody asked for this frame.</summary>
    public void EndSoundFrame()
    {
        effects.EndFrame();
    }
}
