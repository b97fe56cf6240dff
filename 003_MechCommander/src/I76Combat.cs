/*
 * Fits one vehicle with weapons and lamps, then runs its triggers, turret aiming, lock-ons and
 * incoming damage. Init reads the WEPN mounts from the vcf bytes and the HLOC hardpoints from the
 * vdf, pairs them by hardpoint id, and builds the bay list, handgun list, damage model and gun
 * models. It also hooks the sim's damage and wreck events, so it must run before anything else
 * here. FireSelected, Fire, Cycle, ToggleLink and UseSpecial only set state; Step reads that state
 * once per tick, sets each weapon's trigger, aims and fires through the combat world, then clears
 * the one-tick flags. Damage arrives through TakeHit and the sim's damage event, which update hull
 * looks, smoke and the kill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>One rig's weapons. The hardpoints are the vehicle's own HLOC
/// parts -- every <see cref="I76Part"/> the build kept becomes a slot the
/// player can select, or a turret ring.</summary>
public sealed class I76Combat : MonoBehaviour
{
    /// <summary>HLOC record fields.</summary>
    private const int HlocId       = 0x10;
    /// <summary>
    /// Byte offsets inside one HLOC record. The part name fills the bytes before HlocId, and nine
    /// rotation floats run from HlocRotation up to HlocPosition.
    /// </summary>
    private const int HlocSub      = 0x14;
    private const int HlocType     = 0x18;
    private const int HlocRotation = 0x1C;
    private const int HlocPosition = 0x40;

    // seven hardpoints is the build's cap, the fifth the top number key reaches.
    private const int MaxSlots    = 7;
    /// <summary>
    /// Cycle, LinkGroup and Step's auto-cycle check wrap or stop at this count, so bays 5 and 6 are
    /// never picked or grouped by them.
    /// </summary>
    private const int CycleSlots  = 5;

    // deg/sec of the turret mount rings. The second is the patrol copter's rings.
    private const float TurretRate     = 1.70f;
    /// <summary>
    /// TurretRateFast is used when Kind is 9. AimTurret scales either rate by weapon health and
    /// multiplies by 57.29578 to get degrees per tick.
    /// </summary>
    private const float TurretRateFast = 6.8f;

    // lead prediction window.
    private const float LeadMax = 5f;

    // while the yaw error is within this the ring pitches; past this |sin|
    // of the pitch it holds.
    private const float PitchWithin = 1.5707963f;
    /// <summary>
    /// PitchWithin is compared with the yaw error in radians. At pi/2 the ring only pitches while
    /// the target lies within 90 degrees of its facing. PitchSinMax refuses any pitch step past
    /// about 71.8 degrees up or down.
    /// </summary>
    private const float PitchSinMax = 0.95f;

    // inside it the mount counts as aimed.
    private const float AimedWithin = 0.0349066f;

    // lock-on needs this long on a living target.
    public const float LockTime = 1.6f;

    /// <summary>Fire all grouped weapons together.</summary>
    public bool LinkMode;

    /// <summary>
    /// Read by AimTurret and UpdateLock. A null or destroyed target resets lock timers and sends
    /// turret rings back toward zero yaw and pitch.
    /// </summary>
    public I76Combat Target;

    /// <summary>
    /// Set in Init. Firing, muzzle flashes, smoke, lock sounds and kills all go through it.
    /// </summary>
    private I76CombatWorld world;
    /// <summary>
    /// One-tick request set by FireSelected; Step consumes it and clears it.
    /// </summary>
    private bool fireSelected;

    /// <summary>
    /// Tracks whether a smoke stream was started, so SetSmoke calls Start and Stop only when that
    /// state changes.
    /// </summary>
    private bool smoking;

    /// <summary>Z of the car's smoke source; the stream runs back from here.</summary>
    private float smokeRearZ;

    /// <summary>Surface damage not yet whole hit-points.</summary>
    private float surfaceDamage;

    /// <summary>How long a jammer stays active.</summary>
    private const float JamTime = 8f;
    /// <summary>
    /// Set by UseSpecial; IsJamming clears it once the jammer lapses.
    /// </summary>
    private bool jamOn;

    public I76VehicleBody Body { get; private set; }
    public I76CarDamage Damage { get; private set; }
    public I76DamageLook Look { get; private set; }
    /// <summary>
    /// Once true, TakeHit, OnSimDamage and IsJamming do nothing.
    /// </summary>
    public bool Destroyed { get; internal set; }
    public I76VehicleDef Def { get; private set; }
    public bool IsPlayer { get; private set; }

    public bool Dead
    {
        // Counts as dead until Init has built Damage.
        get { return Damage == null || Damage.Dead; }
    }

    /// <summary>
    /// Raised for every hit that passes the destroyed and god-mode checks, for helicopters and cars
    /// alike.
    /// </summary>
    public event Action<I76Combat, I76Hit> Hit;
    /// <summary>
    /// Passes the handgun's Def.Sub.
    /// </summary>
    public event Action<int> HandgunFired;

    // ---------------------------------------------------------------
    //  setup
    // ---------------------------------------------------------------

    /// <summary>Fit the rig out: WEPN mounts come from the vcf, hardpoints
    /// (HLOC) from the vdf.</summary>
    public void Init(I76CombatWorld p_world, I76VehicleBody p_body,
                     I76Resources p_resources, byte[] p_vcf, bool p_player,
                     bool p_transpose, int p_seed)
    {
        // Body and world must be set before anything below, since the lamp search and model
        // building use them.
        world = p_world;
        Body = p_body;
        IsPlayer = p_player;

        Look = GetComponent<I76DamageLook>();

        // Def may be null; the later def?.Vtf then passes null to the texture setup.
        I76VehicleDef def = I76VehicleDef.Read(p_vcf);
        Def = def;

        // WEPN mounts, in vcf order.
        List<(int, string)> mounts = new List<(int, string)>();
        // WEPN chunks shorter than 25 bytes are skipped. Each kept chunk gives a hardpoint id from
        // its first int and a 13-byte weapon name after it.
        foreach ((string chunkType, int offset, int size) in I76Catalog.Chunks(p_vcf))
        {
            if (chunkType != "WEPN" || size < 25)
                continue;
            mounts.Add((BitConverter.ToInt32(p_vcf, offset),
                        I76Catalog.Text(p_vcf, offset + 4, 13)));
        }

        // HLOC parts, in vdf order: name, ids, a rotation matrix, then a position.
        byte[] vdf = p_resources.Read(p_body.Sim.Setup.Vdf);
        // The vdf is read once and serves the smoke source, lamps, lights and hardpoints.
        smokeRearZ = I76Smoke.RearZ(vdf);
        FindLamps(vdf);
        I76Lights.AddLobj(Body.transform, vdf);

        List<int> hardpointIds = new List<int>();         // every HLOC's own id

        foreach ((string chunkType, int offset, int size) in I76Catalog.Chunks(vdf))
        {
            // Reading stops once seven bays exist. Handgun hardpoints also add a null entry, so
            // they count toward the cap.
            if (chunkType != "HLOC" || size < 84 || Slots.Count >= MaxSlots)
                continue;
            int hardpointId = BitConverter.ToInt32(vdf, offset + HlocId);
            int hardpointSub = BitConverter.ToInt32(vdf, offset + HlocSub);
            int hardpointType = BitConverter.ToInt32(vdf, offset + HlocType);
            hardpointIds.Add(hardpointId);

            I76Part part = new I76Part
            {
                Name = I76Catalog.Text(vdf, offset, HlocId),
                Position = I76Geo.Vec(vdf, offset + HlocPosition),
            };
            for (int index = 0; index < 9; index++)
                part.Rotation[index] = BitConverter.ToSingle(vdf, offset + HlocRotation + index * 4);

            (int, string) mount = mounts.Find(record => record.Item1 == hardpointId);
            I76WeaponDef weapon = mount.Item2 == null ? null : I76WeaponDef.Get(p_resources, mount.Item2);
            I76Weapon slot = weapon == null
                ? null
                : new I76Weapon(weapon, Slots.Count, part, hardpointId,
                                hardpointType, hardpointSub, p_transpose);
            // A class 1 weapon goes to the handgun list. A null placeholder keeps its bay index,
            // and that index (Slots.Count when the weapon was built) is the fire key it answers.
            if (slot != null && weapon.Class == 1)
            {
                turrets.Add(slot);    // handguns do not fit a bay slot
                slot = null;
            }
            Slots.Add(slot);
        }

        // Part slots count the WEPN mounts, in vcf order, that a weapon or an
        // HLOC hardpoint carries.
        int slot2 = 0;
        // Part slots are numbered over mounts that either got a weapon or match some HLOC id.
        // Example: mounts 5, 9, 12 with HLOC ids 5 and 12 and a weapon only on 5. Mount 5 gets
        // PartSlot 0, mount 9 is skipped, and mount 12 takes number 1 with nothing to assign.
        foreach ((int mount, _) in mounts)
        {
            I76Weapon slot = Slots.Find(candidate => candidate != null && candidate.HardpointId == mount)
                ?? turrets.Find(candidate => candidate.HardpointId == mount);
            if (slot != null || hardpointIds.Contains(mount))
            {
                if (slot != null)
                    slot.PartSlot = slot2;
                slot2++;
            }
        }

        // The damage model receives the bays, nulls included, followed by the handguns.
        List<I76Weapon> mounted = new List<I76Weapon>(Slots);
        mounted.AddRange(turrets);
        Damage = new I76CarDamage(p_body.Sim, def, mounted, p_player, p_seed);
        Look?.InitTextures(p_world.World, p_resources, def?.Vtf);

        // builds each bay's gun model
        I76WeaponModels models = gameObject.AddComponent<I76WeaponModels>();
        // Bays with no weapon, or whose weapon has no gun parts for this hardpoint type, get no
        // model. The model sits at the weapon's Base and Pose under this object.
        foreach (I76Weapon slot in Slots)
        {
            List<I76Part> gun = slot == null ? null : slot.Def.GunFor(slot.HardpointType);
            if (gun == null || gun.Count == 0)
                continue;

            GameObject gunObject = world.BuildModel(gun, slot.Def.Name + " model");
            if (gunObject == null)
                continue;
            gunObject.transform.SetParent(transform, false);
            gunObject.transform.localPosition = slot.Base;
            gunObject.transform.localRotation = slot.Pose;
            models.Add(gunObject, slot);
        }

        // special 8 adds 10% to every weapon's ammo
        foreach (int powerup in p_body.Sim.Setup.Special)
        {
            if (powerup == 8)
                foreach (I76Weapon slot in Slots)
                    if (slot != null && slot.Ammo > 0)
                        slot.Ammo = (int)(slot.Ammo * 1.1f);
        }

        // Selects the first non-null bay. If every bay is null, Selected stays -1 and Cycle and
        // SelectedWeapon do nothing.
        for (int index = 0; index < Slots.Count && Selected < 0; index++)
            if (Slots[index] != null)
                Selected = index;

        p_body.Sim.Damage += OnSimDamage;

        p_body.Sim.Wrecked += _ => world.Kill(this);
        p_body.Sim.WreckExpired += _ => world.ExpireWreck(this);

        // A helicopter's health starts from the front hull's maximum armor, and its shots are
        // routed to the world.
        if (p_body.Sim.Heli)
        {
            p_body.Sim.HeliHealth = Damage.ArmorMax[0];
            p_body.Sim.HeliShot += _ => world.HeliShot(this);
        }
    }

    // ---------------------------------------------------------------
    //  trigger
    // ---------------------------------------------------------------

    public void FireSelected()
    {
        // Acted on at the next Step only.
        fireSelected = true;
    }

    public void Fire(int p_slot)
    {
        // Out-of-range slots are ignored. Step reads and clears these flags.
        if (p_slot >= 0 && p_slot < MaxSlots)
            fireSlot[p_slot] = true;
    }

    internal bool JamFlag
    {
        get { return jamOn; }
    }

    /// <summary>Use the special in the given slot: 1 jammer, 2 nitrous, 4 exhaust.</summary>
    public void UseSpecial(int p_slot)
    {
        // Does nothing before Init or for an empty special slot.
        I76Component special = Damage?.SpecialAt(p_slot);
        if (special == null)
            return;

        switch (special.SpecialId)
        {
            // Each use spends a charge, but ActiveSince is stamped only when the jammer turns on.
            // Repeated use while active does not extend the eight seconds.
            case 1:
                if (special.Charges <= 0 || special.Health <= 0)
                    return;
                if (!special.Active)
                {
                    special.Active = true;
                    special.ActiveSince = I76SimClock.MissionClock;
                }
                special.Charges--;
                jamOn = true;
                return;
            case 2:
                // The nitrous charge comes from the component FindActiveSpecial(2) returns, and
                // Sim.StartNitrous does the boost.
                I76Component nitrous = Damage.FindActiveSpecial(2);
                if (nitrous == null)
                    return;
                Body.Sim.StartNitrous();
                nitrous.Charges--;
                return;
            case 4:
                // Only raises the sim's flag; no charge is spent here.
                Body.Sim.XAustOn = true;
                return;
            default:
                return;
        }
    }

    public bool IsJamming()
    {
        // This query also expires the jammer: on any failed check past the lookup, it clears jamOn
        // and the component's Active flag.
        if (!jamOn || Damage == null)
            return false;
        I76Component jammer = Damage.FindActiveSpecial(1);
        if (jammer == null)
            return false;
        // Example: a jammer turned on at mission clock 100 reports true up to 108, while the rig
        // is not destroyed and the jammer keeps health.
        if (jammer.Active && !Destroyed && jammer.Health > 0
            && I76SimClock.MissionClock <= jammer.ActiveSince + JamTime)
            return true;
        jamOn = false;
        jammer.Active = false;
        return false;
    }

    /// <summary>Select the next working weapon among the first five bays.</summary>
    public void Cycle()
    {
        if (Selected < 0)
            return;
        // Tries the other four of the first five bays in wrap order. From 3 that is 4, 0, 1, 2.
        // Null, linked and broken bays are skipped; if none fits, the selection stays. On success
        // the link group is cleared so LinkGroup rebuilds it.
        for (int step = 1; step < CycleSlots; step++)
        {
            int index = (Selected + step) % CycleSlots;
            I76Weapon slot = index < Slots.Count ? Slots[index] : null;
            if (slot != null && !Linked.Contains(index) && slot.HealthFraction > 0f)
            {
                Linked.Clear();
                Selected = index;
                return;
            }
        }
    }

    public void ToggleLink()
    {
        LinkMode = !LinkMode;
    }

    public I76Weapon SelectedWeapon
    {
        get
        {
            // Null when nothing is selected.
            if (Selected < 0 || Selected >= Slots.Count)
                return null;
            return Slots[Selected];
        }
    }

    // ---------------------------------------------------------------
    //  lights
    // ---------------------------------------------------------------

    public bool LightsOn { get; private set; }

    public void ToggleLights()
    {
        LightsOn = !LightsOn;
        // Applies at once, using the same front-hull rule as UpdateLights, which recomputes it
        // every Step anyway.
        I76Lights.SetLit(Body.transform, LightsOn && Damage != null
            && Mathf.Min(Fraction(Damage.Armor[0], Damage.ArmorMax[0]),
                         Fraction(Damage.Chassis[0], Damage.ChassisMax[0])) >= 0.5f);
    }

    internal void LightsOff()
    {
        // Only clears the flag; the renderers change at the next UpdateLights.
        LightsOn = false;
    }

    /// <summary>Collect the renderers of the lamp parts named in the vdf's
    /// VGEO chunk: types 71 and 38 follow the light switch, 72 the brakes.</summary>
    private void FindLamps(byte[] p_vdf)
    {
        // Index 0 collects type 71, index 1 type 38, and index 2 type 72 (brake) names.
        HashSet<string>[] names = { new HashSet<string>(), new HashSet<string>(), new HashSet<string>() };
        foreach ((string chunkType, int offset, int size) in I76Catalog.Chunks(p_vdf))
        {
            if (chunkType != "VGEO")
                continue;
            int count = BitConverter.ToInt32(p_vdf, offset);
            // After a count int, each VGEO record is 100 bytes. The loop stops at the count or the
            // end of the buffer, whichever comes first.
            for (int index = 0; index < count && offset + 4 + (index + 1) * 100 <= p_vdf.Length; index++)
            {
                I76Part part = I76Part.Read(p_vdf, offset + 4 + index * 100);
                int lamp = part.Type == 71 ? 0 : part.Type == 38 ? 1 : part.Type == 72 ? 2 : -1;
                if (lamp >= 0 && !string.IsNullOrEmpty(part.Name))
                    names[lamp].Add(part.Name);
            }
        }

        // Inactive children are searched too. Every renderer under a matching child is added, so a
        // renderer under two matching names lands in the list twice.
        foreach (Transform child in Body.GetComponentsInChildren<Transform>(true))
        {
            for (int lamp = 0; lamp < 3; lamp++)
            {
                if (!names[lamp].Contains(child.name))
                    continue;
                foreach (Renderer renderer in child.GetComponentsInChildren<Renderer>(true))
                    lamps[lamp].Add(renderer);
            }
        }
    }

    private static float Fraction(int p_now, int p_max)
    {
        // With no maximum, the value is read as a percent; 50 gives 0.5.
        if (p_max != 0)
            return (float)p_now / p_max;
        return p_now * 0.01f;
    }

    /// <summary>Front lamps need the front hull at half health, the brake
    /// lamps the rear one.</summary>
    private void UpdateLights()
    {
        if (Damage == null)
            return;
        // Front lamps check hull 0. Brake lamps check hull 3 and need the throttle below -0.2;
        // both need the weaker of armor and chassis at half or more.
        bool front = LightsOn
            && Mathf.Min(Fraction(Damage.Armor[0], Damage.ArmorMax[0]),
                         Fraction(Damage.Chassis[0], Damage.ChassisMax[0])) >= 0.5f;
        bool brake = Body.Sim.Throttle < -0.2f
            && Mathf.Min(Fraction(Damage.Armor[3], Damage.ArmorMax[3]),
                         Fraction(Damage.Chassis[3], Damage.ChassisMax[3])) >= 0.5f;
        for (int lamp = 0; lamp < 3; lamp++)
        {
            // Lists 0 and 1 follow the switch, list 2 the brakes.
            bool lit = lamp == 2 ? brake : front;
            foreach (Renderer renderer in lamps[lamp])
                if (renderer != null)
                    renderer.enabled = lit;
        }
    }

    // ---------------------------------------------------------------
    //  step
    // ---------------------------------------------------------------

    /// <summary>Run once per tick after the triggers are set: keep the
    /// selection sane, group, point the turrets and the lock-ons, let every
    /// bay and handgun count its shots down.</summary>
    internal void Step(float p_dt)
    {
        UpdateLights();
        bool alive = !Dead;

        for (int index = 0; index < Slots.Count; index++)
        {
            I76Weapon slot = Slots[index];
            if (slot == null)
                continue;
            bool grouped = index == Selected || Linked.Contains(index);
            // A bay fires if it is selected or linked and the group trigger was pulled, or its own
            // key was pressed. It also must be alive and not broken.
            bool pulled = alive && (grouped && fireSelected || index < MaxSlots && fireSlot[index]);
            slot.Trigger = pulled && slot.HealthFraction > 0f;
            // A player lock-on weapon is held until its lock has run for LockTime.
            if (IsPlayer && slot.IsLockOn && slot.LockTimer < LockTime)
                slot.Trigger = false;
        }
        // A handgun fires on its own hardpoint's key only.
        foreach (I76Weapon turret in turrets)
            turret.Trigger = alive && fireSlot[turret.Slot] && turret.HealthFraction > 0f;
        // Clearing here makes every trigger request last exactly one tick.
        fireSelected = false;
        Array.Clear(fireSlot, 0, fireSlot.Length);
        // A dead rig stops here with every trigger already false.
        if (!alive)
            return;

        // If the selected bay broke and another of the first five still works, the selection moves
        // on.
        bool thereIsOne = false;
        for (int index = 0; index < CycleSlots && index < Slots.Count; index++)
            if (Slots[index] != null && Slots[index].HealthFraction > 0f)
                thereIsOne = true;

        I76Weapon selected = SelectedWeapon;
        if (thereIsOne && selected != null && selected.HealthFraction <= 0f)
            Cycle();

        // Turning link mode off drops the group; LinkGroup only builds one when the group is
        // empty.
        if (LinkMode)
            LinkGroup();
        else
            Linked.Clear();

        I76VehicleSim sim = Body.Sim;
        foreach (I76Weapon weapon in Slots.Concat(turrets))
        {
            if (weapon == null)
                continue;

            // Turret mounts (MountClass 4) are aimed; other lock-on weapons build their lock
            // instead, never both.
            if (weapon.MountClass == 4)
                AimTurret(weapon, p_dt);
            else if (weapon.IsLockOn)
                UpdateLock(weapon, p_dt);

            // Under god mode the player's ammo is topped up before the tick and restored after it,
            // so firing never lowers it.
            if (IsPlayer && I76Cheats.God)
                weapon.Ammo = Math.Max(weapon.Ammo, weapon.Def.Ammo);
            int ammo = weapon.Ammo;
            // Tick returns the rounds released this tick and fills offsets with launch offsets.
            int rounds = weapon.Tick(p_dt, sim.Speed, out _, offsets);
            if (IsPlayer && I76Cheats.God)
                weapon.Ammo = ammo;

            if (rounds == 0)
                continue;
            int ordnance = weapon.Def.Ordnance;
            // Ordnance 1 and 18 send every round in one call at a third of the first offset. Other
            // ordnance sends one round per filled offset.
            if (ordnance == 1 || ordnance == 18)
            {
                FireRounds(weapon, rounds, offsets[0] / 3f);
            }
            else
            {
                foreach (float offset in offsets)
                    FireRounds(weapon, 1, offset);
            }
        }
    }

    private void FireRounds(I76Weapon p_weapon, int p_count, float p_offset)
    {
        // Each call makes one muzzle flash. Handguns also raise HandgunFired.
        world.MuzzleFlash(this, p_weapon);
        if (p_weapon.Def.Class == 1)
            HandgunFired?.Invoke(p_weapon.Def.Sub);
        world.Fire(this, p_weapon, p_count, p_offset);
    }

    /// <summary>Group every working bay of the selected weapon's kind.</summary>
    private void LinkGroup()
    {
        I76Weapon selected = SelectedWeapon;
        // An existing group is kept until Cycle or link mode off clears it. Bays join when they
        // work and match the selected weapon's class and mount class. Only bays whose class is 3
        // or 4 with sub 4 are left out.
        if (selected == null || Linked.Count > 0)
            return;
        for (int step = 1; step < CycleSlots; step++)
        {
            int index = (Selected + step) % CycleSlots;
            I76Weapon slot = index < Slots.Count ? Slots[index] : null;
            if (slot == null || slot.Def.Class != selected.Def.Class
                || slot.MountClass != selected.MountClass || slot.HealthFraction <= 0f)
                continue;
            if (slot.Def.Class != 3 && slot.Def.Class != 4 || slot.Def.Sub != 4)
                Linked.Add(index);
        }
    }

    // ---------------------------------------------------------------
    //  lock-on
    // ---------------------------------------------------------------

    private void UpdateLock(I76Weapon p_weapon, float p_dt)
    {
        // The lock resets whenever there is no living target or this weapon is not in the firing
        // group. Otherwise the timer grows by the tick time.
        int index = Slots.IndexOf(p_weapon);
        bool selected = index == Selected || Linked.Contains(index);
        if (Target == null || Target.Destroyed || !selected)
        {
            p_weapon.LockTimer = 0f;
            return;
        }
        p_weapon.LockTimer += p_dt;

        I76Combat player = world.Player;
        // A target that is the player hears the locked tone at its own body. The player, while the
        // weapon's ammo is nonzero, hears the acquiring tone and then the locked tone.
        if (player != null && Target == player && p_weapon.LockTimer >= LockTime)
            world.HoldSound(p_weapon, "msllock3.wav", player.Body.transform);

        if (IsPlayer && p_weapon.Ammo != 0)
            world.HoldSound(p_weapon, p_weapon.LockTimer < LockTime ? "msllock1.wav" : "msllock2.wav",
                            Body.transform);
    }

    /// <summary>Turn a turret ring toward the target's predicted position.</summary>
    private void AimTurret(I76Weapon p_weapon, float p_dt)
    {
        I76VehicleSim sim = Body.Sim;
        // Weapon health scales the rate from 75% when broken up to 100% when whole. Example: base
        // 1.7, health 0.5, dt 0.02 gives 1.7 * 0.875 * 0.02 * 57.29578, about 1.70 degrees this
        // tick.
        float rate = (Kind == 9 ? TurretRateFast : TurretRate)
                     * (p_weapon.HealthFraction * 0.25f + 0.75f) * p_dt * 57.29578f;
        // Weapons of class 3 sub 3 never pitch, and their aim check ignores pitch.
        bool drops = p_weapon.Def.Class == 3 && p_weapon.Def.Sub == 3;

        float yaw = 0f;
        float pitch = 0f;
        Vector3 muzzle = sim.Position + sim.Rotation * p_weapon.Muzzle;

        if (Target != null && Target.Body != null && !Target.Destroyed)
        {
            I76VehicleSim chasing = Target.Body.Sim;

            // shot speed closes with the target's own velocity.
            Vector3 shotVelocity = sim.Rotation * (p_weapon.Aim * Vector3.forward)
                                 * p_weapon.Def.Speed + sim.Velocity;
            Vector3 advance = chasing.Velocity - shotVelocity;
            float advanceSquared = advance.sqrMagnitude;
            // Time of closest approach between the target and a point leaving the muzzle at shot
            // velocity. Example: target-to-muzzle (0,0,30) with relative velocity (0,0,10) gives
            // 300 / 100 = 3 seconds. A near-zero relative speed uses the full window.
            float time = advanceSquared < 0.01f
                ? LeadMax
                : Vector3.Dot(advance, muzzle - chasing.Position) / advanceSquared;
            // Negative times become 0 and long ones are capped at LeadMax.
            time = time < 0f ? 0f : Mathf.Min(time, LeadMax);

            // Aims at the predicted position shifted to the target's box centre.
            Vector3 aimPoint = I76AiDriver.Predict(chasing, time) + chasing.Rotation * chasing.Setup.Box.center;
            // The aim point is moved into the mount's frame, so yaw and pitch are relative to the
            // ring.
            Vector3 local = Quaternion.Inverse(sim.Rotation * p_weapon.Mount) * (aimPoint - muzzle);

            // Yaw is measured in degrees from the mount's forward axis. A target almost straight
            // above or below keeps the current yaw.
            yaw = local.x * local.x + local.z * local.z > 0.001f
                ? Mathf.Atan2(local.x, local.z) * 57.29578f
                : p_weapon.TurretYaw;                       // target straight up the mount
            pitch = Mathf.Atan2(local.y, Mathf.Sqrt(local.x * local.x + local.z * local.z)) * 57.29578f;
        }

        // The error is taken before moving. With no target, yaw and pitch are 0 and the ring
        // returns to rest.
        float yawError = Mathf.DeltaAngle(p_weapon.TurretYaw, yaw);
        p_weapon.TurretYaw = Mathf.MoveTowardsAngle(p_weapon.TurretYaw, yaw, rate);

        float pitchError = 0f;
        // Pitch moves only while the yaw error is under 90 degrees. Otherwise pitchError stays
        // zero.
        if (!drops && Mathf.Abs(yawError) * 0.017453292f < PitchWithin)
        {
            pitchError = pitch - p_weapon.TurretPitch;
            float next = Mathf.MoveTowards(p_weapon.TurretPitch, pitch, rate);
            // A step that would pass the sine limit is dropped, so the ring stays at its last
            // pitch.
            if (Mathf.Abs(Mathf.Sin(next * 0.017453292f)) < PitchSinMax)
                p_weapon.TurretPitch = next;
        }

        // Aimed needs both errors under AimedWithin radians, converted from degrees here.
        p_weapon.Aimed = Mathf.Abs(yawError) * 0.017453292f < AimedWithin
                      && (drops || Mathf.Abs(pitchError) * 0.017453292f < AimedWithin);
    }

    // ---------------------------------------------------------------
    //  getting hurt
    // ---------------------------------------------------------------

    /// <summary>A hit on this vehicle at a world point.</summary>
    public void TakeHit(I76Hit p_hit, Vector3 p_world, int p_roll = -1)
    {
        if (Damage == null || Destroyed)
            return;
        // God mode makes the player ignore hits entirely, including the Hit event.
        if (IsPlayer && I76Cheats.God)
            return;

        I76VehicleSim sim = Body.Sim;

        // Helicopters use the sim's own health instead of hull damage.
        if (sim.Heli)
        {
            sim.HeliDamage(p_hit);
            Hit?.Invoke(this, p_hit);
            return;
        }

        int hit;
        // The hit point goes into the car's local frame. Apply reports the struck hull in hit,
        // negative when none.
        Damage.Apply(p_hit, Quaternion.Inverse(sim.Rotation) * (p_world - sim.Position), out hit, p_roll);
        Hit?.Invoke(this, p_hit);

        // A hull's look only changes when its health band crosses.
        if (hit >= 0 && Look != null)
        {
            // The last state and texture frame per hull are cached, so the look is only reset when
            // its band moves. The caches start at 0.
            int band = I76CarDamage.Band(Damage.SideHealth(hit));
            int state = I76CarDamage.PartState(band);
            if (state != sideState[hit])
            {
                sideState[hit] = state;
                Look.SetSide(hit, state);
            }

            // Band 3 shows frame 2, band 0 frame 0, and every other band frame 1.
            int frame = band == 3 ? 2 : band == 0 ? 0 : 1;
            if (frame != sideFrame[hit])
            {
                sideFrame[hit] = frame;
                Look.SetSideTexture(hit, frame);
            }
        }

        // Any health below 100% passes through SetSmoke, which stops the smoke again at 75% or
        // more.
        float health = Damage.HealthPercent() * 0.01f;
        if (health < 1f)
            SetSmoke(health);

        // The attacker is credited before the world kills this rig, once only, since Destroyed is
        // checked.
        if (Damage.Dead && !Destroyed)
        {
            world.CreditKill(this, p_hit.Attacker);
            world.Kill(this);
        }
    }

    /// <summary>Smoke below three quarters health, thicker as it drops.</summary>
    private void SetSmoke(float p_health)
    {
        // Levels: below 40% gives 2, below 60% gives 1, and 60% to under 75% gives 0. For example,
        // 0.5 gives level 1.
        if (p_health >= 0.75f)
        {
            if (smoking)
            {
                world.Smoke.Stop(this);
            }
            smoking = false;
            return;
        }
        if (!smoking)
            world.Smoke.Start(this, smokeRearZ, 0.2f);

        smoking = true;
        world.Smoke.SetLevel(this, p_health < 0.4f ? 2 : p_health < 0.6f ? 1 : 0);
    }

    internal void StopSmoke()
    {
        world.Smoke.Stop(this);
    }

    /// <summary>Damage from the sim: a zero normal is surface damage summed
    /// into whole hit-points, else an impact scaled by mass and the squared
    /// closing speed, credited to the car hit when there was one.</summary>
    private void OnSimDamage(I76VehicleSim p_sim, float p_amount, Vector3 p_normal)
    {
        if (Destroyed)
            return;

        // Collision hits land at the box centre in world space. This local shadows the world
        // field, so the car list below is reached through this.world.
        Vector3 world = p_sim.Position + p_sim.Rotation * p_sim.Setup.Box.center;

        if (p_normal == Vector3.zero)
        {
            // Fractions carry between calls. Example: 0.4 three times sums to 1.2, giving 1
            // hit-point with 0.2 kept.
            surfaceDamage += p_amount;
            int damage = (int)surfaceDamage;
            if (damage <= 0)
                return;
            surfaceDamage -= damage;
            TakeHit(I76Hit.Collision(damage, null), world, Damage.Roll());
            return;
        }

        float hit = p_amount;
        Vector3 direction = p_normal.normalized;
        // A non-unit normal is read as a velocity. The impact becomes its component along the
        // ground normal, floored at zero, and that normal becomes the direction.
        if (Mathf.Abs(p_normal.sqrMagnitude - 1f) > 0.001f)
        {
            hit = Mathf.Max(0f, Vector3.Dot(p_normal, p_sim.GroundNormal));
            direction = p_sim.GroundNormal;
        }

        // Damage grows with the square of the impact, scaled by the sim's DamageMass when set,
        // else by the vehicle's mass.
        int damage2 = (int)((p_sim.DamageMass > 0f
                                ? p_sim.DamageMass * 6.67304E-05f
                                : p_sim.Setup.Mass * 0.0001000956f) * hit * hit);
        if (damage2 <= 0)
            return;

        // Only an impact with DamageMass names an attacker: the car whose sim is the contact.
        I76Combat attacker = p_sim.DamageMass > 0f
            ? this.world.Cars.Find(car => car.Body.Sim == p_sim.Contact.Car)
            : null;
        // The hit point sits 2 units back against the impact direction from the box centre.
        TakeHit(I76Hit.Collision(damage2, attacker), world - direction * 2f, -1);
    }

    /// <summary>
    /// Index is the bay number. A null entry is a hardpoint with no bay weapon, or a handgun kept
    /// in turrets.
    /// </summary>
    public readonly List<I76Weapon> Slots = new List<I76Weapon>();

    /// <summary>Handguns: no bay in <see cref="Slots"/>, each fires on its own hardpoint's key.</summary>
    private readonly List<I76Weapon> turrets = new List<I76Weapon>();

    /// <summary>Indices into <see cref="Slots"/> that fire with the selection.</summary>
    public readonly List<int> Linked = new List<int>();

    /// <summary>
    /// -1 means no bay is selected.
    /// </summary>
    public int Selected = -1;

    /// <summary>Vehicle kind; 9 is the patrol copter.</summary>
    public int Kind = 1;

    /// <summary>Per-slot fire flags picked up by Step, then acted on and cleared.</summary>
    private readonly bool[] fireSlot = new bool[7];

    /// <summary>Last state shown per hull.</summary>
    private readonly int[] sideState = new int[5];

    /// <summary>Last texture frame shown per hull.</summary>
    private readonly int[] sideFrame = new int[5];

    /// <summary>Launch offsets a weapon's tick fills in.</summary>
    private readonly List<float> offsets = new List<float>();

    /// <summary>The rig's lamp renderers: headlights, the other switched
    /// lamps, brake lamps.</summary>
    private readonly List<Renderer>[] lamps = { new List<Renderer>(), new List<Renderer>(), new List<Renderer>() };
}
