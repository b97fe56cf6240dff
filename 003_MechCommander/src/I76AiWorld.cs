/*
 * Keeps one I76AiDriver per car, keyed by car, and drives the computer cars each frame through
 * Step. A frame either runs the mission script's machines, whose builtin calls land in Act, or
 * sends every driver at the player. Build must run first: it sets the drivers' shared statics,
 * builds the road net from the mission roads and bridge decks, hooks each car's Hit event into
 * OnHit and creates the runner. Act turns script calls into Order calls, each of which drives a
 * car for one frame, and into flag and argument updates on the calling machine. The class also
 * serves terrain and road queries, a one-at-a-time search claim and a per-frame radar turn, and
 * decides weapon fire per weapon class by predicting shot and target paths and checking line of
 * sight.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
/// Runs the AI of a mission: the cars and their drivers, the weapon decisions,
/// and the mission script's builtins. Driving uses the road net built from the
/// mission's roads and bridges.
/// </summary>
public sealed class I76AiWorld : MonoBehaviour
{
    /// <summary>
    /// Fire-chance scale for guns: GunDecision holds fire when FireSkill times 6000 is below the
    /// sum of three rolls of 0..999. A skill of 0.25 (1500) passes about half the time, and any
    /// skill of 0.5 or more always passes, since the sum tops out at 2997.
    /// </summary>
    private const float GunChance = 6000f;
    /// <summary>
    /// Mortar chance against two rolls summed (0..1998): a skill of 0.5 gives 1750 and fails only
    /// when the rolls sum past that.
    /// </summary>
    private const float MortarChance = 3500f;
    /// <summary>
    /// Guided missile chance: FireSkill squared times 1000 against a roll of 0..4999, so even full
    /// skill passes about one time in five.
    /// </summary>
    private const float MissileChance = 1000f;
    /// <summary>
    /// Squared distance limit for guided missiles, 250 units.
    /// </summary>
    private const float MissileRange = 62500f;
    /// <summary>
    /// Squared distance of 25 units, under which missile aiming and gun tolerance tighten.
    /// </summary>
    private const float NearRange = 625f;

    /// <summary>
    /// One script entity: the mission object its id named and, when that object carries an
    /// I76Combat, the car. Either may be null, and entities appended by EntityIndex or IndexOf get
    /// a generated label.
    /// </summary>
    private sealed class Entity
    {
        public string Label;
        public I76WorldBuilder.Placed Placed;
        public I76Combat Car;
    }

    /// <summary>
    /// Computer drivers in creation order; Build and ReplacePlayer give the player a driver in
    /// byCar only, not here.
    /// </summary>
    public readonly List<I76AiDriver> Drivers = new List<I76AiDriver>();
    /// <summary>
    /// Cars placed with kind 8, at most 200 of them; each of them also gets a driver in Drivers.
    /// </summary>
    public readonly List<I76Combat> Artillery = new List<I76Combat>();
    /// <summary>
    /// Driver lookup for every car, the player's included, used by DriverOf and so by OnHit and the
    /// script builtins.
    /// </summary>
    private readonly Dictionary<I76Combat, I76AiDriver> byCar = new Dictionary<I76Combat, I76AiDriver>();
    /// <summary>
    /// Placed objects the combat world reported destroyed; bridge cut tests and IsDead read it.
    /// </summary>
    private readonly HashSet<I76WorldBuilder.Placed> downed = new HashSet<I76WorldBuilder.Placed>();
    // Builtins reported once per mission: the simulated ones run on every frame.
    private readonly HashSet<int> unhandled = new HashSet<int>();
    /// <summary>
    /// Script entities indexed as the machines address them; Build fills them in script order and
    /// lookups may append more.
    /// </summary>
    private readonly List<Entity> entities = new List<Entity>();

    private I76WorldBuilder world;
    private I76CombatWorld combat;
    private I76VehicleWorld vehicles;
    /// <summary>
    /// The driver holding the search claim, or null; set by Searched and released in Step when the
    /// holder did not report on a frame.
    /// </summary>
    private I76AiDriver searcher;
    /// <summary>
    /// Set by DenySearch and cleared at the end of each Step, so a denial lasts until the end of
    /// that frame.
    /// </summary>
    private bool searchDenied;
    /// <summary>
    /// Whether Searched was called since the last Step ended.
    /// </summary>
    private bool searchedThisFrame;
    // The radar line-of-sight turn: TakeLosTurn hands it to one caller per frame.
    private int losCall;
    /// <summary>
    /// Index of the caller due the turn; it advances after each grant, so callers asking in the
    /// same order take turns frame by frame.
    /// </summary>
    private int losTurn;
    /// <summary>
    /// Whether the turn was granted this frame; Step resets losTurn to 0 when the previous frame
    /// granted none.
    /// </summary>
    private bool losTaken;
    /// <summary>
    /// In a melee, team 0 cars count as enemies for NearestEnemy, and Step leaves LosCheck as it
    /// was.
    /// </summary>
    public bool Melee;

    // Handles the script builtins this class does not; returns whether it did.
    public Func<int, I76ScriptRunner, I76ScriptRunner.Machine, bool> Extension;

    public I76Combat Player { get; private set; }
    public I76Combat Taurus { get; private set; }
    public int PlayerTeam { get; private set; }

    /// <summary>
    /// Mission clock in seconds, read from the simulation clock's accumulated time.
    /// </summary>
    public float Now => I76SimClock.Accumulated;
    /// <summary>
    /// Incremented at the start of each enabled Step; OnHit stamps it on drivers and TakeRecent
    /// compares against it.
    /// </summary>
    public int Frame { get; private set; }

    // Null when the mission has no script or in a melee match.
    public I76ScriptRunner Runner { get; private set; }

    // The script's Control pulled the player's car over: neither the keyboard/
    // pad nor the touch wheel drives it that frame.
    public bool PlayerScripted { get; set; }

    public void Build(I76WorldBuilder pWorld, I76CombatWorld pCombat, I76Mission pMission, bool pMelee)
    {
        world = pWorld;
        combat = pCombat;
        vehicles = GetComponent<I76VehicleWorld>();
        // The driver class's shared statics are set before any driver is created; the player's
        // attacker limit starts at 0 on each build.
        I76AiDriver.s_combat = pCombat;
        I76AiDriver.s_vehicles = vehicles;
        I76AiDriver.PlayerMaxAttackers = 0;
        Melee = pMelee;
        Player = pCombat.Player;

        // Road points become flat x, y, z float arrays for the road net, which samples terrain
        // height through the world.
        var roads = new List<(int, float[], float[])>(pMission.Roads.Count);
        foreach ((int tag, Vector3[] first, Vector3[] second) in pMission.Roads)
            roads.Add((tag, Flat(first), Flat(second)));
        Roads = new I76RoadNet(roads, (x, z) => pWorld.HeightAt(x, z));

        // Every destroyed placed object is remembered; bridge cut tests and IsDead consult this
        // set.
        pCombat.ObjectDestroyed += (placed, by) => downed.Add(placed);
        AddBridges(pWorld);

        foreach (I76Combat car in pCombat.Cars)
        {
            I76WorldBuilder.Placed placed = pWorld.Built.Find(p => p.Object == car.gameObject);
            // The team sits in bits 16 to 18 of the part flags, so it runs from 0 to 7: flags of
            // 0x00030000 give team 3. A car with no placed record is team 0.
            int team = placed != null ? (placed.Part.Flags >> 16) & 7 : 0;
            if (placed != null && placed.Kind == 8 && Artillery.Count < 200)
                Artillery.Add(car);
            // The player gets a driver for DriverOf, and so for OnHit and the script builtins, but
            // is left out of Drivers.
            if (car == Player)
            {
                PlayerTeam = team;
                byCar[car] = new I76AiDriver(car, team);
                continue;
            }
            // Placed kind 9 marks a helicopter driver.
            var driver = new I76AiDriver(car, team) { Heli = placed != null && placed.Kind == 9 };
            Drivers.Add(driver);
            byCar[car] = driver;
        }

        // Hit is hooked for every car, the player's included, so OnHit records rams and shots for
        // any car with a driver.
        foreach (I76Combat ai in pCombat.Cars)
            ai.Hit += OnHit;

        // A melee match runs no mission script.
        if (pMelee || pMission.Script == null || pMission.Script.Machines.Count == 0)
            return;

        I76Script script = pMission.Script;
        foreach (I76Script.Entity e in script.Entities)
        {
            // One entity is added per script entity even when no placed part matches the id, so
            // machine indices stay aligned with the script.
            I76WorldBuilder.Placed placed = pWorld.Built.Find(p => p.Part != null && p.Part.Id == e.Id);
            if (placed == null)
                Debug.LogWarning($"I76AiWorld: FSM instance id for {e.Label} does not exist in the mission file");
            I76Combat car = placed != null && placed.Object != null ? placed.Object.GetComponent<I76Combat>() : null;
            entities.Add(new Entity { Label = e.Label, Placed = placed, Car = car });
            // The entity labelled taurus, in any letter case, gets bit 0x10000 set on its
            // simulation flags and is published as Taurus.
            if (car != null && string.Equals(e.Label, "taurus", StringComparison.OrdinalIgnoreCase))
            {
                car.Body.Sim.Flags |= 0x10000u;
                Taurus = car;
            }
        }
        // The runner calls back into Act for every builtin.
        Runner = new I76ScriptRunner(script) { Act = Act };
    }

    // Bridges join the road net with their deck's transform and bounds; once the
    // bridge is destroyed its road is cut.
    private void AddBridges(I76WorldBuilder pWorld)
    {
        foreach (I76WorldBuilder.Placed placed in pWorld.Built)
        {
            // Only placed kind 12 with a live object is a bridge; one without a deck of part type
            // 13, or without a part record for that deck, is skipped.
            if (placed.Kind != 12 || placed.Object == null)
                continue;
            Transform deck = BridgeDeck(pWorld, placed.Object.transform);
            if (deck == null || !pWorld.NodeParts.TryGetValue(deck, out I76Part part))
                continue;
            // The deck's local-to-world columns give its three axes, scale included, and its
            // origin; the axes go over as nine floats column by column, and the bounds as the
            // part's local box, center minus and plus half extents.
            Matrix4x4 m = deck.localToWorldMatrix;
            Vector3 sx = m.GetColumn(0), sy = m.GetColumn(1), sz = m.GetColumn(2), origin = m.GetColumn(3);
            Vector3 min = part.BoundCenter - part.BoundHalf, max = part.BoundCenter + part.BoundHalf;
            // The cut test is a closure over this placed object, so the road stays open until the
            // combat world reports it destroyed.
            Roads.AddBridge(new[] { sx.x, sx.y, sx.z, sy.x, sy.y, sy.z, sz.x, sz.y, sz.z },
                origin.x, origin.z, new[] { min.x, min.y, min.z }, new[] { max.x, max.y, max.z },
                () => downed.Contains(placed), Debug.Log);
        }
    }

    // The first node in the hierarchy whose part is of the deck type.
    private static Transform BridgeDeck(I76WorldBuilder pWorld, Transform pNode)
    {
        // Depth-first, the node itself before its children, so the first deck in child order wins;
        // null when none is found.
        if (pWorld.NodeParts.TryGetValue(pNode, out I76Part part) && part.Type == 13)
            return pNode;
        for (int i = 0; i < pNode.childCount; i++)
        {
            Transform deck = BridgeDeck(pWorld, pNode.GetChild(i));
            if (deck != null)
                return deck;
        }
        return null;
    }

    private static float[] Flat(Vector3[] pPoints)
    {
        // Three floats per point in x, y, z order: two points give six floats, with the second
        // point's y at index 4.
        var flat = new float[pPoints.Length * 3];
        for (int i = 0; i < pPoints.Length; i++)
        {
            flat[i * 3] = pPoints[i].x;
            flat[i * 3 + 1] = pPoints[i].y;
            flat[i * 3 + 2] = pPoints[i].z;
        }
        return flat;
    }

    public I76AiDriver DriverOf(I76Combat pCar)
        => pCar != null && byCar.TryGetValue(pCar, out I76AiDriver driver) ? driver : null;

    public void AddCar(I76Combat pCar, int pTeam)
    {
        // Cars added later join Drivers and the Hit hook like those from Build, but never as
        // helicopters or artillery, and with the team the caller gives.
        var driver = new I76AiDriver(pCar, pTeam);
        Drivers.Add(driver);
        byCar[pCar] = driver;
        pCar.Hit += OnHit;
    }

    // Sets skill and aggression of every computer driver; values outside 1..5
    // are rejected.
    public void SetAllAggression(int pValue)
    {
        // A value of 3 gives SetSkill(3, 3) and Aggression 2; the script's aggression builtin uses
        // the same minus-one mapping.
        if (pValue <= 0 || pValue >= 6)
        {
            Debug.LogError($"I76AiWorld: illigal value in setAllAggresion {pValue}");
            return;
        }
        foreach (I76AiDriver driver in Drivers)
        {
            if (driver.Car == Player)
                continue;
            driver.SetSkill(pValue, pValue);
            driver.Aggression = pValue - 1;
        }
    }

    public void ReplacePlayer(I76Combat pOld, I76Combat pNew)
    {
        // The new car gets a fresh driver with the saved player team, and every driver's and
        // entity's reference to the old car moves to the new one, so targets and script indices
        // carry over.
        Player = pNew;
        if (pNew != null) pNew.Hit += OnHit;
        if (pOld != null)
            byCar.Remove(pOld);
        if (pNew != null)
            byCar[pNew] = new I76AiDriver(pNew, PlayerTeam);
        foreach (I76AiDriver driver in Drivers)
        {
            if (driver.Target == pOld) driver.Target = pNew;
            if (driver.Attacking == pOld) driver.Attacking = pNew;
            if (driver.AvoidObstacle == pOld) driver.AvoidObstacle = pNew;
            if (driver.FollowFire == pOld) driver.FollowFire = pNew;
        }
        foreach (Entity entity in entities)
        {
            if (entity.Car == pOld) entity.Car = pNew;
        }
    }

    public float HeightAt(Vector3 pAt) => world.HeightAt(pAt.x, pAt.z);
    public I76RoadNet Roads { get; private set; }
    public int SurfaceAt(float pX, float pZ) => world.SurfaceAt(pX, pZ);
    public bool ObstacleAt(float pX, float pZ) => world.ObstacleAt(pX, pZ);

    // Only one vehicle runs a search at a time: a denied claim backs off for the
    // frame, a driver that stops re-searching gives way.
    public bool MaySearch(I76AiDriver pDriver)
    {
        // With a holder, only the holder may search; with none, anyone may unless a denial was
        // made this frame.
        if (searcher != null)
            return searcher == pDriver;
        return !searchDenied;
    }

    public void Searched(I76AiDriver pDriver, bool pGoingOn)
    {
        // Reporting keeps Step from dropping the claim; pGoingOn false releases it at once.
        searchedThisFrame = true;
        searcher = pGoingOn ? pDriver : null;
    }

    public void DenySearch() => searchDenied = true;

    // One world frame: the script or the fallback driving, then the search
    // bookkeeping.
    public void Step(float pDt)
    {
        // A disabled component skips the whole frame, Frame included.
        if (!enabled)
            return;
        // Frame advances first, so hits recorded during this frame's driving carry the new number.
        Frame++;
        // Cleared each frame, so it holds only when set again during this frame.
        PlayerScripted = false;
        // The player's jammer breaks the enemy radar; not updated in a melee.
        if (!Melee)
            LosCheck = Player != null && Player.IsJamming();
        // The radar turn starts over once nobody took it on the last frame.
        if (LosCheck)
        {
            // With three askers each frame, the turn goes to the first, then the second, then the
            // third; on the fourth frame nobody matches turn 3, so the fifth frame starts again at
            // 0.
            if (!losTaken)
                losTurn = 0;
            losTaken = false;
            losCall = 0;
        }
        // With a runner, only cars ordered by a machine this frame are driven.
        if (Runner != null)
            Runner.RunFrame();
        else if (Player != null && !Player.Dead)
        {
            // Without a script every driver attacks the player.
            foreach (I76AiDriver driver in Drivers)
                driver.Drive(this, I76AiDriver.Tactic.Gunner, Player, pDt);
        }
        // Search bookkeeping comes after all driving: a holder that did not call Searched this
        // frame loses its search, and a denial lasts for one frame only.
        searchDenied = false;
        if (!searchedThisFrame && searcher != null)
        {
            searcher.DropSearch();
            searcher = null;
        }
        searchedThisFrame = false;
    }

    // A machine holds its order until it says otherwise; the AI drives the car
    // for as long as it is ordered, one frame of keeping at a time.
    public void Order(I76Combat pCar, I76AiOrder pOrder, I76Combat pTarget = null,
        Vector3[] pPath = null, float pSpeed = 0f, I76Combat pFireAt = null, bool pShoot = false,
        Vector2 pOffset = default)
    {
        // Cars with no driver are ignored.
        I76AiDriver driver = DriverOf(pCar);
        if (driver == null)
            return;
        I76AiDriver.Tactic tactic;
        switch (pOrder)
        {
            case I76AiOrder.Attack:
                tactic = I76AiDriver.Tactic.Gunner;
                break;
            case I76AiOrder.Sit:
                tactic = I76AiDriver.Tactic.Sit;
                // Sit, Hide and Goto drop the target; Attack, Guard, Follow, Evade and Race keep
                // it.
                pTarget = null;
                break;
            case I76AiOrder.Guard:
                tactic = I76AiDriver.Tactic.Guard;
                break;
            case I76AiOrder.Hide:
                tactic = I76AiDriver.Tactic.Hide;
                pTarget = null;
                break;
            case I76AiOrder.Follow:
                tactic = I76AiDriver.Tactic.Follow;
                // Follow stores on the driver whom to fire at, whether to shoot and the offset
                // from the leader, before driving.
                driver.FollowFire = pFireAt;
                driver.FollowShoot = pShoot;
                driver.FollowOffset = pOffset;
                break;
            default:
                // Any other order, Race included, is path driving.
                tactic = pOrder switch
                {
                    I76AiOrder.Evade => I76AiDriver.Tactic.Evade,
                    I76AiOrder.Goto => I76AiDriver.Tactic.Goto,
                    _ => I76AiDriver.Tactic.Race
                };
                if (pOrder == I76AiOrder.Goto)
                    pTarget = null;
                // The path is compared by reference: a different array restarts the driver, the
                // same one keeps its progress.
                if (driver.Path != pPath)
                    driver.Restart();
                driver.Path = pPath;
                driver.Speed = pSpeed;
                break;
        }
        // Each call drives one frame with the clock's frame step, not the dt passed to Step.
        driver.Drive(this, tactic, pTarget, I76SimClock.FrameDt);
    }

    // moveTo's finish flag, taken by the machine on the frame it is reported.
    public bool TakeArrived(I76Combat pCar)
    {
        I76AiDriver driver = DriverOf(pCar);
        // The flag is cleared when read, so a machine sees each arrival once.
        if (driver == null || !driver.Arrived)
            return false;
        driver.Arrived = false;
        return true;
    }

    // followVeh's triggerDistance hit, taken the same way.
    public bool TakeAtFollow(I76Combat pCar)
    {
        I76AiDriver driver = DriverOf(pCar);
        if (driver == null || !driver.AtFollow)
            return false;
        driver.AtFollow = false;
        return true;
    }

    public int TeamOf(I76Combat pCar)
        => pCar == Player ? PlayerTeam : (DriverOf(pCar)?.Team ?? 0);

    public I76Combat NearestEnemy(I76Combat pCar)
    {
        // Skips the car itself, teammates, dead cars and, outside a melee, team 0; distance is
        // horizontal and squared. Returns null when no car qualifies.
        int team = TeamOf(pCar);
        I76Combat nearest = null;
        float best = float.MaxValue;
        foreach (I76Combat car in combat.Cars)
        {
            if (car == pCar || TeamOf(car) == team || (!Melee && TeamOf(car) == 0) || car.Dead)
                continue;
            Vector3 toward = car.Body.Sim.Position - pCar.Body.Sim.Position;
            float distance = toward.x * toward.x + toward.z * toward.z;
            if (distance < best)
            {
                best = distance;
                nearest = car;
            }
        }
        return nearest;
    }

    private void OnHit(I76Combat pVictim, I76Hit pHit)
    {
        I76AiDriver driver = DriverOf(pVictim);
        // Hits on cars without a driver, or with no attacker, leave no record.
        if (driver == null || pHit.Attacker == null)
            return;
        // A ram sets the ram frame and rammer; any other hit is a shot and also stamps the hurt
        // time. Both kinds update the general attack record.
        if (pHit.Ram)
        {
            driver.RammedFrame = Frame;
            driver.Rammer = pHit.Attacker;
        }
        else
        {
            driver.ShotFrame = Frame;
            driver.Shooter = pHit.Attacker;
            driver.LastHurtTime = Now;
        }
        driver.AttackedFrame = Frame;
        driver.Attacker = pHit.Attacker;
        driver.AttackedTime = Now;
    }

    // "Did the event happen this frame?" Counts the previous frame too, and
    // consumes the event when it does.
    private bool TakeRecent(ref int pFrame)
    {
        // With Frame at 8, a stamp of 7 or 8 counts. On success the stamp becomes -10, which no
        // later frame is within one of, so each event is taken once.
        bool recent = Frame - pFrame == 1 || Frame == pFrame;
        if (recent)
            pFrame = -10;
        return recent;
    }

    /// <summary>
    /// An integer from 0 to 999.
    /// </summary>
    private static int Rand1000() => Random.Range(0, 1000);

    // Per weapon slot, with the driver's own skills.
    internal void FireWeapons(I76AiDriver pDriver, I76Combat pTarget)
    {
        I76Combat car = pDriver.Car;
        for (int i = 0; i < car.Slots.Count; i++)
        {
            I76Weapon weapon = car.Slots[i];
            if (weapon == null)
                continue;
            // Skills are read per slot and each slot decides on its own, so several slots may fire
            // in one call.
            float fireSkill = pDriver.FireSkill;
            float aimSkill = pDriver.AimSkill;
            if (FireDecision(pDriver, pTarget, weapon, fireSkill, aimSkill))
                car.Fire(i);
        }
    }

    // Artillery fires only its first weapon, at full skill.
    internal void FireArtillery(I76Combat pArtillery, I76Combat pTarget)
    {
        I76AiDriver driver = DriverOf(pArtillery);
        if (driver == null)
            return;
        // The loop stops after the first non-null slot, whether that slot fires or not.
        for (int i = 0; i < pArtillery.Slots.Count; i++)
        {
            I76Weapon weapon = pArtillery.Slots[i];
            if (weapon == null)
                continue;
            if (FireDecision(driver, pTarget, weapon, 1f, 1f))
                pArtillery.Fire(i);
            return;
        }
    }

    private bool FireDecision(I76AiDriver pDriver, I76Combat pTarget, I76Weapon pWeapon, float pFireSkill, float pAimSkill)
    {
        I76VehicleSim me = pDriver.Sim;
        I76VehicleSim target = pTarget.Body.Sim;
        I76WeaponDef def = pWeapon.Def;
        // Muzzle and aim are turned into world space by the car's rotation; the aim is the
        // weapon's aim rotation applied to forward.
        Vector3 muzzle = me.Position + me.Rotation * pWeapon.Muzzle;
        Vector3 aim = me.Rotation * (pWeapon.Aim * Vector3.forward);
        switch (def.Class)
        {
            // Guns and EMP.
            case 1:
            case 2:
                return GunDecision(pDriver, pTarget, muzzle, aim, def.Speed, 1f, pFireSkill, pAimSkill);
            // Rocket launchers; sub type 3 is the mortar.
            case 3:
                if (def.Sub == 3)
                {
                    // Past the chance roll, the mortar shell goes at 500 along the car's forward
                    // or backward axis, whichever the aim faces. It fires only if the target's
                    // closest approach comes within 0.2 s and lands within 20 units horizontally.
                    if (pFireSkill * MortarChance < Mathf.FloorToInt(Rand1000() + Rand1000()))
                        return false;
                    Vector3 toward = (Vector3.Dot(aim, me.Forward) > 0f ? me.Forward : -me.Forward) * 500f;
                    float t = ClosestApproachTime(me.Position, toward, target.Position, target.Velocity);
                    if (t < 0f || t >= 0.2f)
                        return false;
                    Vector3 residual = I76AiDriver.Predict(target, t) - (me.Position + toward * t);
                    return residual.x * residual.x + residual.z * residual.z < 400f;
                }
                // For other rockets, the target is predicted reload seconds ahead and compared
                // with the car's position after reload plus aim times speed. The squared
                // horizontal gap must be under range, so 400 allows 20 units and 150 about 12.2.
                // Unknown sub types never fire.
                float speed, reload, range;
                switch (def.Sub)
                {
                    case 0: speed = 80f; reload = 0.3f; range = 400f; break;
                    case 1: speed = 80f; reload = 0.25f; range = 400f; break;
                    case 2: speed = 80f; reload = 0.4f; range = 150f; break;
                    default: return false;
                }
                Vector3 ahead = I76AiDriver.Predict(target, reload);
                Vector3 projectile = me.Position + me.Velocity * reload + aim * speed;
                float dx = ahead.x - projectile.x, dz = ahead.z - projectile.z;
                return dx * dx + dz * dz < range;
            // Missile launchers: the unguided ones aim like guns.
            case 4:
                // Guided sub types are 1 to 4 and 101 to 103; every other sub type goes through
                // GunDecision with a tolerance scaled by 0.7.
                bool unguided = def.Sub != 1 && def.Sub != 2 && def.Sub != 3 && def.Sub != 4
                    && def.Sub != 101 && def.Sub != 102 && def.Sub != 103;
                if (unguided)
                    return GunDecision(pDriver, pTarget, muzzle, aim, def.Speed, 0.7f, pFireSkill, pAimSkill);
                if (pFireSkill * pFireSkill * MissileChance < Random.Range(0, 5000))
                    return false;
                // A guided missile needs the target within 250 units and not at the muzzle, and
                // the bearing's cosine to the aim must reach 0.95 within 25 units or 0.85 beyond.
                Vector3 bearing = target.Position - muzzle;
                float distance = bearing.sqrMagnitude;
                if (distance > MissileRange || distance < 0.0001f)
                    return false;
                float lead = Vector3.Dot(bearing / Mathf.Sqrt(distance), aim);
                bool near = distance < NearRange;
                if (lead < (near ? 0.95f : 0.85f))
                    return false;
                // Sub types 1 and 101 also need the target's heading lined up with the aim, toward
                // or away: the absolute cosine must exceed 0.7 near or 0.75 far.
                if ((def.Sub == 1 || def.Sub == 101)
                    && Mathf.Abs(Vector3.Dot(target.Forward, aim)) <= (near ? 0.7f : 0.75f))
                    return false;
                return ClearLine(me, target, pTarget);
            // Bombs.
            case 5:
                // Bombs need the target within 20 units of the car, and then either at the muzzle
                // or within a cosine of 0.6 of the aim as seen from it.
                Vector3 under = target.Position - me.Position;
                if (under.sqrMagnitude > 400f)
                    return false;
                Vector3 below = target.Position - muzzle;
                return below.sqrMagnitude < 0.0001f || Vector3.Dot(below.normalized, aim) > 0.6f;
            // Mine throwers.
            case 6:
                // Mines are refused when the car's Direction is below 1, when its flag bit 4 is
                // set (the same bit builtin 86 tests), and when the target is ahead of the car.
                if (me.Direction < 1f || (me.Flags & 4u) != 0)
                    return false;
                if (Vector3.Dot(target.Position - me.Position, me.Forward) > 0f)
                    return false;
                // Time is distance over the target's speed; a near-stopped target gets 9.9, which
                // the 7-second limit rejects. Example: a target 20 units behind at speed 10 gives
                // 2 s, and the mine drops if its predicted position then is within 2.5 units of
                // the car.
                float time = target.Speed >= 0.001f
                    ? Vector3.Distance(me.Position, target.Position) / target.Speed
                    : 9.9f;
                if (time > 7f)
                    return false;
                if (time < 0f)
                    time = 0f;
                Vector3 mine = (me.Position - I76AiDriver.Predict(target, time));
                return mine.sqrMagnitude < 6.25f;
            default:
                return false;
        }
    }

    private bool GunDecision(I76AiDriver pDriver, I76Combat pTarget, Vector3 pMuzzle,
        Vector3 pAim, float pSpeed, float pScale, float pFireSkill, float pAimSkill)
    {
        I76VehicleSim me = pDriver.Sim;
        I76VehicleSim target = pTarget.Body.Sim;
        if (pFireSkill * GunChance < Rand1000() + Rand1000() + Rand1000())
            return false;
        // The shot travels at the car's velocity plus the aim times the weapon speed.
        Vector3 shot = me.Velocity + pAim * pSpeed;
        float t = ClosestApproachTime(pMuzzle, shot, target.Position, target.Velocity);
        // Aim jitter shifts the time by up to 0.275 s times (1 - AimSkill) either way: aim skill
        // 0.5 gives about ±0.14 s, full skill none.
        t += (Rand1000() - 500) * (1f - pAimSkill) * 1.1f * 0.0005f;
        if (t < 0f) t = 0f;
        // A closest approach 4 s or more out, including the 1e7 returned for nearly equal
        // velocities, is out of reach.
        if (t >= 4f)
            return false;
        Vector3 residual = (pMuzzle + shot * t) - (target.Position + target.Velocity * t);
        float close = (me.Position.x - target.Position.x) * (me.Position.x - target.Position.x)
            + (me.Position.z - target.Position.z) * (me.Position.z - target.Position.z);
        // Tolerance by horizontal distance: under 12 units it is 3, under 25 units 6, else 10, all
        // times pScale.
        float tolerance = (close < 144f ? 3f : close < I76AiWorld.NearRange ? 6f : 10f) * pScale;
        if (residual.magnitude >= tolerance || !ClearLine(me, target, pTarget))
            return false;
        // Friendly-fire check over same-team cars, other than shooter and target, within 100
        // units: fire is held when one passes within 8 of the shot, but one nearer than 8 units to
        // the shooter blocks only within 2.
        int team = pDriver.Team;
        foreach (I76Combat other in combat.Cars)
        {
            if (other == pDriver.Car || other == pTarget || other.Dead
                || TeamOf(other) != team)
                continue;
            I76VehicleSim friend = other.Body.Sim;
            float friendClose = (me.Position.x - friend.Position.x) * (me.Position.x - friend.Position.x)
                + (me.Position.z - friend.Position.z) * (me.Position.z - friend.Position.z);
            if (friendClose > 10000f)
                continue;
            float friendT = Mathf.Max(0f, ClosestApproachTime(pMuzzle, shot, friend.Position, friend.Velocity));
            if (friendT >= 4f)
                continue;
            float friendResidual = (pMuzzle + shot * friendT - (friend.Position + friend.Velocity * friendT)).magnitude;
            if (friendResidual < 8f && (friendClose >= 64f || friendResidual < 2f))
                return false;
        }
        return true;
    }

    private static float ClosestApproachTime(Vector3 pFrom, Vector3 pV, Vector3 pAt, Vector3 pTv)
    {
        // With d the target's velocity minus the shot's, t = dot(d, from - at) / |d|²: a shot from
        // the origin at 10 along x, with a still target at x 20, gives 200 / 100 = 2. Negative
        // results lie in the past; relative speeds under 0.1 return 1e7.
        Vector3 delta = pTv - pV;
        float squared = delta.sqrMagnitude;
        return Mathf.Abs(squared) < 0.01f
            ? 1e7f
            : Vector3.Dot(delta, pFrom - pAt) / squared;
    }

    // The eye is 1.5 above the origin; the line is cut by the sampled terrain
    // height and by objects within a radius of 3 alongside it. The target's own
    // vehicle does not count as an obstruction.
    public bool ClearLine(I76VehicleSim pFrom, I76VehicleSim pTo, I76Combat pTarget = null)
    {
        // Terrain is sampled every unit along the eye line; lines shorter than 1 unit take no
        // samples.
        Vector3 from = pFrom.Position + Vector3.up * 1.5f;
        Vector3 to = pTo.Position + Vector3.up * 1.5f;
        float distance = Vector3.Distance(from, to);
        for (float step = 1f; step < distance; step++)
        {
            Vector3 probe = Vector3.Lerp(from, to, step / distance);
            if (world.HeightAt(probe.x, probe.z) > probe.y)
                return false;
        }
        // Without a collision system, only terrain is checked.
        if (vehicles == null || vehicles.Collisions == null)
            return true;
        float clearDistance;
        Transform hit = vehicles.Collisions.RoundVsObjects(from, to, I76SimClock.FrameDt, 3f, out clearDistance);
        return hit == null || (pTarget != null && hit == pTarget.transform);
    }

    // No defender is within a squared distance of 6400 of a weave point.
    public bool WeaveClear(Vector3 pAt)
    {
        foreach (I76Combat car in combat.Cars)
        {
            // Only team 0 cars count; a squared distance of 6400 is 80 units.
            if (TeamOf(car) != 0 || (car.Body.Sim.Position - pAt).sqrMagnitude >= 6400f)
                continue;
            return false;
        }
        return true;
    }

    // The turn goes to the first enemy to ask for it on a frame, and a failed
    // pass still counts.
    public bool LosCheck { get; private set; }

    public bool TakeLosTurn()
    {
        // Every call advances losCall, so a caller's place is its order of asking within the
        // frame.
        if (!losTaken && losCall == losTurn)
        {
            losTurn++;
            losTaken = true;
            losCall++;
            return true;
        }
        losCall++;
        return false;
    }

    // The script machines address cars and placed objects by their entity index.
    private Entity EntityAt(int pIndex)
        => pIndex >= 0 && pIndex < entities.Count ? entities[pIndex] : null;

    /// <summary>
    /// The machine argument is read as an entity index; out of range gives null.
    /// </summary>
    private I76Combat CarAt(I76ScriptRunner.Machine pM, int pArg)
        => EntityAt(Runner.Arg(pM, pArg))?.Car;

    /// <summary>
    /// Null for an out-of-range index; this reads the runner's script, so it needs a runner.
    /// </summary>
    private Vector3[] PathAt(int pIndex)
        => pIndex >= 0 && pIndex < Runner.Script.Paths.Count ? Runner.Script.Paths[pIndex].Points : null;

    // Script entities and paths by index, for outside callers.
    public I76Combat EntityCar(int pIndex) => EntityAt(pIndex)?.Car;

    public I76WorldBuilder.Placed EntityPlaced(int pIndex) => EntityAt(pIndex)?.Placed;
    /// <summary>
    /// Guards against a missing runner, which PathAt would dereference.
    /// </summary>
    public Vector3[] PathPoints(int pIndex) => Runner == null ? null : PathAt(pIndex);

    public int EntityIndex(I76WorldBuilder.Placed pPlaced)
    {
        // Null maps to entities.Count, an index EntityAt treats as empty until something is
        // appended. An unknown object is appended with a generated label: with 5 entities it
        // becomes NoLabel5 at index 5.
        if (pPlaced == null)
            return entities.Count;
        for (int i = 0; i < entities.Count; i++)
        {
            if (entities[i].Placed == pPlaced)
                return i;
        }
        entities.Add(new Entity
        {
            Label = "NoLabel" + entities.Count,
            Placed = pPlaced,
            Car = pPlaced.Object != null ? pPlaced.Object.GetComponent<I76Combat>() : null
        });
        return entities.Count - 1;
    }

    private int IndexOf(I76Combat pCar)
    {
        // Works like EntityIndex for cars; an appended car gets its placed record found by its
        // game object.
        if (pCar == null)
            return entities.Count;
        for (int i = 0; i < entities.Count; i++)
        {
            if (entities[i].Car == pCar)
                return i;
        }
        entities.Add(new Entity
        {
            Label = "NoLabel" + entities.Count,
            Car = pCar,
            Placed = world.Built.Find(p => p.Object == pCar.gameObject)
        });
        return entities.Count - 1;
    }

    private Vector3? PositionOf(Entity pEntity)
    {
        if (pEntity == null)
            return null;
        // A car's simulation position is preferred; a placed object's transform is converted to
        // simulation space with I76Origin.ToSim.
        if (pEntity.Car != null)
            return pEntity.Car.Body.Sim.Position;
        return pEntity.Placed != null && pEntity.Placed.Object != null
            ? (Vector3?)I76Origin.ToSim(pEntity.Placed.Object.transform.position)
            : null;
    }

    private bool IsDead(Entity pEntity)
    {
        // A car counts as dead when Dead or Destroyed, other objects when the combat world
        // reported them destroyed. Null entities, and entities with neither a car nor a placed
        // object, are never dead.
        if (pEntity == null)
            return false;
        if (pEntity.Car != null)
            return pEntity.Car.Dead || pEntity.Car.Destroyed;
        return pEntity.Placed != null && downed.Contains(pEntity.Placed);
    }

    // The script builtins; flow control runs in I76ScriptRunner.
    private void Act(int pCode, I76ScriptRunner.Machine m)
    {
        I76ScriptRunner r = Runner;
        // A reads a machine argument and SetArg writes one back; checks leave their result in
        // m.Flag.
        int A(int b) => r.Arg(m, b);
        switch (pCode)
        {
            // Orders.
            case 2:
                Order(CarAt(m, 0), I76AiOrder.Attack, CarAt(m, 1));
                return;
            case 3:
                Order(CarAt(m, 0), I76AiOrder.Sit);
                return;
            case 4:
                Order(CarAt(m, 0), I76AiOrder.Goto, null, PathAt(A(1)), A(2));
                return;
            case 5:
                Order(CarAt(m, 0), I76AiOrder.Guard, CarAt(m, 1));
                return;
            // Counters and who-killed-who.
            case 7:
            case 47:
                // Copies argument 1 into argument 0.
                r.SetArg(m, 0, A(1));
                return;
            case 8:
                r.SetArg(m, 0, A(0) + 1);
                return;
            case 9:
                r.SetArg(m, 0, A(0) - 1);
                return;
            // A random remainder; a divisor of 0 yields 0.
            case 10:
                // The draw is never negative, so the result runs from 0 to one less than the
                // divisor's size: a divisor of 6 gives 0 to 5.
                r.SetArg(m, 0, A(1) != 0 ? Random.Range(0, int.MaxValue) % A(1) : 0);
                return;
            // Who rammed, shot or attacked the car, as an entity index.
            case 11:
                // No driver, or no recorded car, gives IndexOf(null), which is entities.Count.
                r.SetArg(m, 1, IndexOf(DriverOf(CarAt(m, 0))?.Rammer));
                return;
            case 12:
                r.SetArg(m, 1, IndexOf(DriverOf(CarAt(m, 0))?.Shooter));
                return;
            case 46:
                r.SetArg(m, 1, IndexOf(DriverOf(CarAt(m, 0))?.Attacker));
                return;
            // timeElapsed: whole seconds since the mission clock started.
            case 13:
                // Truncated: 12.9 s reads as 12.
                r.SetArg(m, 0, (int) Now);
                return;
            case 23:
                I76Combat designer = CarAt(m, 0);
                // Argument 1 gets the nearest enemy's index, or entities.Count when there is no
                // car or no enemy.
                r.SetArg(m, 1, IndexOf(designer != null ? NearestEnemy(designer) : null));
                return;
            // TrueCheck/FalseCheck, and the compares.
            case 25:
                m.Flag = true;
                return;
            case 26:
                m.Flag = false;
                return;
            case 27:
                m.Flag = A(0) == A(1);
                return;
            case 28:
                // 28 holds when argument 0 is greater, 29 when it is smaller.
                m.Flag = A(1) < A(0);
                return;
            case 29:
                m.Flag = A(0) < A(1);
                return;
            // isEntityClose: entities without a position are never close.
            case 31:
                Vector3? a = PositionOf(EntityAt(A(0)));
                Vector3? b = PositionOf(EntityAt(A(1)));
                // The radius in argument 2 is squared as an integer and compared in 3D: a radius
                // of 30 means a squared distance under 900.
                m.Flag = a.HasValue && b.HasValue && (a.Value - b.Value).sqrMagnitude < A(2) * A(2);
                return;
            // Shot / rammed / attacked recently: the event came one frame ago or
            // on this frame.
            case 32:
                I76AiDriver byShots = DriverOf(CarAt(m, 0));
                m.Flag = byShots != null && TakeRecent(ref byShots.ShotFrame);
                return;
            case 35:
                I76AiDriver byRam = DriverOf(CarAt(m, 0));
                m.Flag = byRam != null && TakeRecent(ref byRam.RammedFrame);
                return;
            case 45:
                // Taking the attack also takes the shot and ram events.
                I76AiDriver attacked = DriverOf(CarAt(m, 0));
                m.Flag = attacked != null && TakeRecent(ref attacked.AttackedFrame);
                if (m.Flag)
                    attacked.ShotFrame = attacked.RammedFrame = -10;
                return;
            case 33:
                I76Combat damaged = CarAt(m, 0);
                // True when the health percent is below argument 2; a car without damage state
                // never counts.
                m.Flag = damaged != null && damaged.Damage != null && damaged.Damage.HealthPercent() < A(2);
                return;
            case 36:
                m.Flag = IsDead(EntityAt(A(0)));
                return;
            // Timeout checks against the mission clock.
            case 38:
                // Both sides are whole numbers, so 38 holds once argument 0 plus argument 1 is at
                // most the whole seconds, and 39 before that: start 10, length 5 and time 15.3
                // make 38 true.
                m.Flag = A(0) + A(1) < (int) Now + 0.5f;
                return;
            case 39:
                m.Flag = (int) Now + 0.5f < A(1) + A(0);
                return;
            case 40:
                m.Flag = TakeArrived(CarAt(m, 0));
                return;
            // Both indices name the same object.
            case 41:
                // Two empty indices also compare equal.
                m.Flag = EntityAt(A(0))?.Placed == EntityAt(A(1))?.Placed
                    && EntityAt(A(0))?.Car == EntityAt(A(1))?.Car;
                return;
            // How near an entity has come to a path's first point: 42 by distance,
            // 43 by x and z each.
            case 42:
            case 43:
                Vector3[] path = PathAt(A(0));
                Vector3? position = PositionOf(EntityAt(A(1)));
                float radius = A(2);
                if (path == null || path.Length == 0 || !position.HasValue)
                {
                    m.Flag = false;
                }
                else
                {
                    float dx = path[0].x - position.Value.x;
                    float dz = path[0].z - position.Value.z;
                    // 42 tests a circle and 43 a square of half-side radius: an offset of (3, 4)
                    // passes 42 at radius 5.1 and 43 at radius 4.1.
                    m.Flag = pCode == 42 ? dx * dx + dz * dz < radius * radius
                        : Mathf.Abs(dx) < radius && Mathf.Abs(dz) < radius;
                }
                return;
            // Any enemy within the radius of the car.
            case 44:
                I76Combat car = CarAt(m, 0);
                m.Flag = false;
                if (car == null)
                    break;
                int team = TeamOf(car);
                int radius44 = A(1);
                foreach (I76Combat other in combat.Cars)
                {
                    // Unlike NearestEnemy, team 0 cars count here even outside a melee; the car
                    // itself is skipped as a teammate.
                    if (TeamOf(other) == team || other.Dead)
                        continue;
                    Vector3 toward = other.Body.Sim.Position - car.Body.Sim.Position;
                    if (toward.x * toward.x + toward.z * toward.z < radius44 * radius44)
                    {
                        m.Flag = true;
                        break;
                    }
                }
                break;
            // FollowVeh: the leader, whom to fire at, whether to shoot, and the offset.
            case 48:
                Order(CarAt(m, 0), I76AiOrder.Follow, CarAt(m, 1), null, 0f,
                    CarAt(m, 2), A(3) != 0, new Vector2(A(4), A(5)));
                return;
            // Evade / race along a path, hide.
            case 64:
                // Evade and race take the path from argument 1, the speed from argument 2 and the
                // target from argument 3.
                Order(CarAt(m, 0), I76AiOrder.Evade, CarAt(m, 3), PathAt(A(1)), A(2));
                return;
            case 92:
                Order(CarAt(m, 0), I76AiOrder.Race, CarAt(m, 3), PathAt(A(1)), A(2));
                return;
            case 89:
                Order(CarAt(m, 0), I76AiOrder.Hide);
                return;
            // No living car of another team is left.
            case 67:
                I76Combat probe = CarAt(m, 0);
                // Without a car the player's team is used; team 0 cars count as another team.
                int probeTeam = probe != null ? TeamOf(probe) : PlayerTeam;
                m.Flag = true;
                foreach (I76Combat other in combat.Cars)
                {
                    if (TeamOf(other) == probeTeam || other.Dead)
                        continue;
                    m.Flag = false;
                    break;
                }
                break;
            // The driver's skills.
            case 69:
                DriverOf(CarAt(m, 0))?.SetSkill(A(1), A(2));
                return;
            case 70:
                m.Flag = TakeAtFollow(CarAt(m, 0));
                return;
            // The driver's aggression.
            case 77:
                I76AiDriver ai = DriverOf(CarAt(m, 0));
                if (ai == null)
                    break;
                // Same minus-one mapping as SetAllAggression, without its range check.
                ai.Aggression = A(1) - 1;
                return;
            // How many may attack a car at once; the player's count is shared.
            case 84:
                I76Combat aimed = CarAt(m, 0);
                if (aimed != null && aimed == Player)
                {
                    // The player's limit is a static on the driver class, shared by every driver.
                    I76AiDriver.PlayerMaxAttackers = A(1);
                    break;
                }
                I76AiDriver target = DriverOf(aimed);
                if (target == null)
                    break;
                target.MaxAttackers = A(1);
                return;
            // Clear line of sight between two cars.
            case 85:
                I76Combat from = CarAt(m, 0);
                I76Combat to = CarAt(m, 1);
                m.Flag = from != null && to != null && ClearLine(from.Body.Sim, to.Body.Sim, to);
                return;
            case 86:
                I76Combat flying = CarAt(m, 0);
                // Tests bit 4 of the car's simulation flags.
                m.Flag = flying != null && (flying.Body.Sim.Flags & 4u) != 0;
                return;
            // Handled by the runner itself.
            case 0:
            case 1:
            case 6:
            case 30:
                break;
            default:
                // The extension gets the first try; a code it declines is logged only on its first
                // failure.
                if (Extension == null || !Extension(pCode, r, m))
                {
                    if (unhandled.Add(pCode))
                        Debug.Log($"I76AiWorld: script builtin {I76Script.Builtins[pCode]} not handled (stage 4)");
                }
                break;
        }
    }
}
