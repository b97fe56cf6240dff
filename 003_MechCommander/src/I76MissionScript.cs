using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

// Hosts the mission's FSM scripts: the extension ops for the Notepad, the outcome, the radio,
// the script camera, control queues and cars, plus the map and Notepad overlays and the commentary.
public sealed class I76MissionScript : MonoBehaviour
{
    public const int Won = 1;   // player achieved the goal
    public const int Failed = 2; // mission failed

    const float MeleeEndDelay = 5f;
    const float Degrees = 0.017445918f;
    const float OffsetScale = 0.01f;
    const float NearZeroSpeed = 0.0001f;
    const int QueueSize = 100;
    const float ControlScale = 0.01f;
    const int CbPriority = 3;

    public bool Trip;
    public I76ScriptCamera Camera;

    I76AiWorld ai;
    I76CombatWorld combat;
    I76WorldBuilder world;
    I76Resources resources;

    I76DriveInput input;
    float endAt = float.MaxValue;
    bool endWon;
    int meleeResult = -1;          // melee outcome, set once the player is destroyed
    float meleeEndAt = float.MaxValue;
    readonly I76Gates gates = new I76Gates();

    readonly Dictionary<string, AudioClip> sirenClips = new Dictionary<string, AudioClip>();
    readonly Dictionary<I76Combat, ControlQueue> queues = new Dictionary<I76Combat, ControlQueue>();
    readonly Dictionary<I76Combat, CarState> states = new Dictionary<I76Combat, CarState>();

    I76Radio radio;                // comm-box sample queue shared by every script
    AudioSource note;              // cnote.wav, played over whatever the radio is playing
    AudioClip noteClip;            // forward-progress alert played over a Notepad reveal or success
    bool keyLatch;                 // latched Space for wait_key polls; cleared by DispatchKeys
    bool keyPolled;                // a wait_key poll this frame; reset after each dispatch
    bool spaceSeen;                // Space pressed since the last PollKey, for evented scripts
    int outcome;                   // 0 play, Won/Failed once decided
    public event Action<int> Finished;

    public bool EndDialogOpen => I76GameMenu.EndOpen;  // mission is paused behind the success/failed prompt

    public I76Notepad Notepad { get; private set; }  // the running mission's Notepad (objectives)

    // Set by the scripts; 0 turns the player's radar off.
    int userRadar = 1;

    // Commentary audio: poems and reactions, reshuffled each time a deck runs out; a poem only
    // plays when the radio is free.
    static readonly string[] PoemNames =
    {
        "POSTA01.WAV", "POSTA02.WAV", "POSTA03.WAV", "POSTA04.WAV", "POSTA05.WAV",
        "POSTA06.WAV", "POSTA07.WAV", "POSTA08.WAV", "POSTA09.WAV", "POSTA10.WAV",
        "POSTA11.WAV", "POSTA12.WAV", "POSTA13.WAV", "POSTA14.WAV", "POSTA15.WAV"
    };
    static readonly string[] ReactNames = { "GDSGC42.WAV", "GDSGC43.WAV", "GDSGC44.WAV", "GDSGC45.WAV", "GDSGC46.WAV" };

    readonly string[] poemDeck = (string[])PoemNames.Clone();
    readonly string[] reactDeck = (string[])ReactNames.Clone();
    readonly System.Random shuffler = new System.Random();
    int nextPoem, nextReact;
    bool gotDown;

    public bool UserRadarOff => userRadar == 0;

    public bool RadioPlaying => radio != null && radio.Current != null;
    public void FlushRadio() => radio?.Flush();

    public void Build(I76AiWorld p_ai, I76CombatWorld p_combat, I76WorldBuilder p_world,
        I76Resources p_resources, I76DriveInput p_input)
    {
        ai = p_ai;
        combat = p_combat;
        world = p_world;
        resources = p_resources;
        input = p_input;
        radio = new I76Radio(p_resources, gameObject);
        I76Cheats.GetDown = GetDown;                  // cheat key
        // The note plays 2D, so it is heard at any distance.
        note = gameObject.AddComponent<AudioSource>();
        note.playOnAwake = false;
        note.spatialBlend = 0f;
        noteClip = I76VehicleSound.Load(p_resources, "cnote.wav");
        gates.Build(p_world, p_resources, GetComponent<I76VehicleWorld>());

        // The mission's objective text for the Notepad
        string objectives = p_world.Mission?.Notepad;
        byte[] objective = string.IsNullOrEmpty(objectives) ? null : p_resources.Read(objectives);
        if (!string.IsNullOrEmpty(objectives) && objective == null)
            Debug.LogWarning($"I76MissionScript: Can't find objective text file {objectives}. The Notepad will be unavailable.");
        Notepad = I76Notepad.Read(objective);

        p_ai.Extension = Extension;
        Shuffle(poemDeck);
        Shuffle(reactDeck);
    }

    void Shuffle(string[] p_deck)
    {
        for (int i = p_deck.Length - 1; i > 0; i--)
        {
            int j = shuffler.Next(i + 1);
            (p_deck[i], p_deck[j]) = (p_deck[j], p_deck[i]);
        }
    }

    // Commentary: a sting, then a poem and a reaction, when the radio is free.
    public void Poetry()
    {
        if (radio == null || !radio.Empty)
            return;  // radio busy
        // The poem and reaction are only queued after the opening sting is accepted.
        if (!radio.Enqueue("GDSGC40.WAV", ai.Player, 5))
            return;
        // A deck reshuffles only when it runs out, so every clip plays once before any repeats.
        if (nextPoem >= poemDeck.Length)
        {
            Shuffle(poemDeck);
            nextPoem = 0;
        }
        radio.Enqueue(poemDeck[nextPoem++], ai.Taurus, 6);

        // Observed: a reaction after every poem, not every other
        if (nextReact >= reactDeck.Length)
        {
            Shuffle(reactDeck);
            nextReact = 0;
        }
        radio.Enqueue(reactDeck[nextReact++], ai.Player, 6);
    }

    // The map overlay: the mission's map page, with its intro clips.
    void ShowMap()
    {
        string mapName = world.Mission?.Map;
        if (string.IsNullOrEmpty(mapName))
        {
            Debug.Log("I76MissionScript: No map specified for this mission");
            return;
        }

        // The overlay page is the mission's map name with its fifth character set to 6
        if (mapName.Length > 4)
            mapName = mapName.Substring(0, 4) + "6" + mapName.Substring(5);

        Texture2D base_ = I76Overlay.Page(world, mapName);
        if (base_ == null)
        {
            Debug.LogWarning($"I76MissionScript: map {mapName} could not be loaded");
            return;
        }
        I76Overlay.Open(base_, null,
            new[] { I76VehicleSound.Load(resources, "cmap2.wav"), I76VehicleSound.Load(resources, "gdsgc26.wav") }, null);
    }

    // The Notepad page in the dash's display set.
    void ShowNotepad()
    {
        string mapName = $"ZNPD6{I76Dash2D.DashSet(null)}01";
        Texture2D base_ = I76Overlay.Page(world, mapName);
        if (base_ == null)
        {
            Debug.LogWarning($"I76MissionScript: notepad {mapName} could not be loaded");
            return;
        }
        // Closing the Notepad cuts off a note that is still sounding.
        I76Overlay.Open(base_, Notepad, null, () => { if (note.isPlaying) note.Stop(); });
    }

    I76ScriptRunner Runner => ai.Runner;
    string Sound(int p_index) => Runner == null || p_index < 0 || p_index >= Runner.Script.Sounds.Count ? null : Runner.Script.Sounds[p_index];

    void StepArtillery()
    {
        I76Combat player = ai.Player;
        if (player == null)
            return;

        foreach (I76Combat car in ai.Artillery)
        {
            if (car == null || car.Dead)
                continue;
            CarState state = StateOf(car);
            if (state.ArtilleryOn == 0)
                continue;
            // Rate 1 fires every step; a higher rate fires on about one roll in (2*rate - 2), so
            // rate 3 gives odds of 1 in 4. A rate of 0 gives a modulo of -2 and fires on about
            // half the rolls, as rate 2 does.
            if (state.ArtilleryRate == 1 || UnityEngine.Random.Range(0, 32768) % (state.ArtilleryRate * 2 - 2) == 0)
                ai.FireArtillery(car, player);
        }
    }

    CarState StateOf(I76Combat p_car)
    {
        if (!states.TryGetValue(p_car, out CarState state))
            states[p_car] = state = new CarState();
        return state;
    }

    void Note()
    {
        if (noteClip != null)
            note.PlayOneShot(noteClip);
    }

    void EndAt(int p_delay, bool p_won, int p_failure)
    {
        endAt = ai.Now + p_delay;
        endWon = p_won;
        // Script failure numbers are 1-based, while the Notepad index is 0-based.
        Notepad.FailureIndex = p_failure - 1;
    }

    // The mission ops the script runner hands over; true when the op is handled here.
    bool Extension(int p_code, I76ScriptRunner r, I76ScriptRunner.Machine m)
    {
        // The args are read lazily through the runner, so each case reads only the slots it uses.
        int arg(int i) => r.Arg(m, i);
        I76Combat carArg(int i) => ai.EntityCar(arg(i));

        switch (p_code)
        {
            case 14: // objective succeeded
                if (Notepad.Succeed(arg(0)))
                    Note();
                break;
            case 15: // mission won after a delay
                // A failure index of -1 stores -2 in FailureIndex, which is the "no failure text"
                // value.
                EndAt(arg(0), true, -1);
                break;
            case 16: // objective failed
                Notepad.Fail(arg(0));
                break;
            case 17: // mission failed after a delay
                EndAt(arg(0), false, -1);
                break;
            case 18: // mission failed after a delay, with a failure text
                EndAt(arg(0), false, arg(1));
                break;
            case 19: // comm box, only for a wav that exists
                string commBox = Sound(arg(0));
                // The sound must end in "wav" and exist in the resources; anything else is ignored
                // without a message.
                if (commBox != null && commBox.EndsWith("wav", StringComparison.OrdinalIgnoreCase) && resources.Exists(commBox))
                    radio.Enqueue(commBox, null, CbPriority);
                break;
            case 20:
                radio.Enqueue(Sound(arg(0)), null, arg(1));
                break;
            case 21:
                radio.Enqueue(Sound(arg(0)), carArg(1), arg(2));
                break;
            case 79:
                radio.Enqueue(Sound(arg(0)), carArg(1), CbPriority);
                break;
            case 76: // radio done
                m.Flag = radio.Empty;
                break;
            case 80:
                radio.Flush();
                break;
            case 95:
                radio.Enqueue("STOPCBXX", null, CbPriority);
                break;
            case 75: // objective revealed
                if (Notepad.Reveal(arg(0)))
                    Note();
                break;
            case 51: // movie
                if (Sound(arg(0)) is { Length: > 0 } mv)
                    I76WorldMovie.Queue(mv);
                break;
            case int rec when rec >= 52 && rec <= 61: // script camera
                bool done = m.Flag;
                // With no script camera, only op 61 completes on its own. The other camera ops
                // leave the flag as it was.
                if (Camera != null) Camera.Act(rec, arg, ref done);
                else if (rec == 61) done = true;
                m.Flag = done;
                break;
            case 62:
                m.Flag = PollKey();
                break;
            case 24: // nearest building
                r.SetArg(m, 1, NearestBuilding(ai.EntityCar(arg(0)), ai.EntityPlaced(arg(0))));
                break;
            case 66: // every structure destroyed
                m.Flag = true;
                // An empty structure list counts as every structure destroyed.
                foreach (var (_, _, destroyed) in combat.Structures())
                    if (!destroyed) { m.Flag = false; break; }
                break;
            case 34:
                m.Flag = AmmoLesser(carArg(0), arg(1), arg(2));
                break;
            case 37:
                m.Flag = false;
                break;
            case 88:
                m.Flag = false;
                break;
            case 49:
                Teleport(carArg(0), ai.PathPoints(arg(1)), arg(2), arg(3), 0, 0);
                break;
            case 87:
                Teleport(carArg(0), ai.PathPoints(arg(1)), arg(2), arg(3), arg(4), arg(5));
                break;
            case 50:
                Destroy(arg(0));
                break;
            case 63:
                gates.Trigger(ai.EntityPlaced(arg(0)));
                break;
            case 71:
                Enqueue(carArg(0), arg(1), arg(2), null, null, 0, 0);
                break;
            case 72:
                Enqueue(carArg(0), arg(1), arg(2), arg(3), arg(4), arg(5), arg(6));
                break;
            case 73:
                DriveControl(carArg(0));
                break;
            case 74: // control queue drained
                m.Flag = carArg(0) != null && queues.TryGetValue(carArg(0), out ControlQueue drained) && drained.Done;
                break;
            case 81:
                string salvage = Sound(arg(0));
                if (salvage != null && I76Trip.Active)
                    I76Trip.SalvageAdd(salvage, -1, 1);
                break;
            case 78:
                // The radar setting is ignored while there is no player car.
                if (ai.Player != null)
                    userRadar = arg(0);
                break;
            case 65:
                I76AiDriver flip = ai.DriverOf(carArg(0));
                if (flip == null) break;
                flip.Avoid = !flip.Avoid;
                break;
            case 68:
                SetHeliHeight(arg(0), arg(1));
                break;
            case 82:
                SetSiren(carArg(0), arg(1));
                break;
            case 83:
                I76AiDriver avoid = ai.DriverOf(carArg(0));
                if (avoid == null) break;
                avoid.Avoid = arg(1) != 0;
                break;
            case 90:
                I76Combat gettingUp = carArg(0);
                if (gettingUp != null)
                {
                    StateOf(gettingUp).Started = true;
                    gettingUp.Body.Sim.StartCar();
                }
                break;
            case 91:
                I76Combat lit = carArg(0);
                // The lights only toggle when their state differs from the argument, so arg 1
                // means on and 0 means off. Any other value toggles on every call if the lights
                // are on.
                if (lit != null && (lit.LightsOn ? 1 : 0) != arg(1))
                    lit.ToggleLights();
                break;
            case 93:
                I76Combat gunner = carArg(0);
                if (gunner != null)
                    StateOf(gunner).ArtilleryOn = arg(1);
                break;
            case 94:
                I76Combat rated = carArg(0);
                if (rated != null)
                    StateOf(rated).ArtilleryRate = arg(1);
                break;
            default: return false;
        }
        return true;
    }

    // The nearest standing structure to the car or the placed object, as an entity index;
    // squared distance on the ground plane.
    int NearestBuilding(I76Combat p_car, I76WorldBuilder.Placed p_placed)
    {
        // A car's sim position is preferred. A placed object is converted from scene space to sim
        // space, so both are compared in the same space as the structures.
        Vector3? from = p_car != null ? p_car.Body.Sim.Position : p_placed?.Object != null ? I76Origin.ToSim(p_placed.Object.transform.position) : null;
        I76WorldBuilder.Placed best = null;
        float bestSqr = float.MaxValue;
        if (from != null)
            foreach (var (candidate, position, destroyed) in combat.Structures())
            {
                if (destroyed)
                    continue;
                float dx = position.x - from.Value.x, dz = position.z - from.Value.z;
                float sqr = dx * dx + dz * dz;
                if (sqr < bestSqr) { bestSqr = sqr; best = candidate; }
            }

        if (best == null)
            Debug.LogWarning("I76MissionScript: FSM nearestBlg could not find a building");
        // When nothing is found, best stays null and the warning above is logged; the index comes
        // from whatever EntityIndex returns for null.
        return ai.EntityIndex(best);
    }

    // Whether the weapon on the given hardpoint has less ammo than the amount
    static bool AmmoLesser(I76Combat p_car, int p_hardpoint, int p_amount)
    {
        if (p_car == null)
            return false;
        foreach (I76Weapon slot in p_car.Slots)
            if (slot != null && slot.HardpointId == p_hardpoint)
                return slot.Ammo < p_amount;
        Debug.Log($"I76MissionScript: FSM: could not find matching hardpoint {p_hardpoint}");
        return false;
    }

    // Destroys a car or a structure
    void Destroy(int p_entity)
    {
        I76Combat car = ai.EntityCar(p_entity);
        if (car != null)
        {
            if (car.Destroyed)
            {
                Debug.Log("I76MissionScript: FSM destroy called for a dead car");
                return;
            }
            combat.Kill(car); // a car is killed outright
            // After the kill, full reverse throttle is applied to the wreck.
            car.Body.Sim.Throttle = -1;
            return;
        }
        I76WorldBuilder.Placed placed = ai.EntityPlaced(p_entity);
        if (placed != null && !combat.DestroyObject(placed))
            Debug.Log($"I76MissionScript: FSM destroy: {placed.Part?.Name} dead or not a structure");
    }

    // A helicopter's flying height
    void SetHeliHeight(int p_entity, int p_height)
    {
        I76WorldBuilder.Placed placed = ai.EntityPlaced(p_entity);
        I76Combat machine = ai.EntityCar(p_entity);
        // A helicopter needs both a placed part of the helicopter kind and a car under the same
        // entity index.
        if (placed == null || placed.Kind != I76WorldBuilder.PartKind.Helicopter || machine == null)
        {
            Debug.Log("I76MissionScript: FSM : setHeliHeight has been called on a non helicopter");
            return;
        }
        machine.Body.Sim.SetHeliHeight(p_height);
    }

    // Cheat: every helicopter, team by team, hovers at 25, 35, 45, ...; then a radio line, and
    // the attackers on the player are no longer limited. Once per mission.
    void GetDown()
    {
        if (gotDown || ai == null || ai.Player == null)
            return;

        int height = 25;
        // Teams are scanned in order, so heights rise across teams first and then by driver order
        // within a team.
        for (int team = 0; team < 8; team++)
        {
            foreach (I76AiDriver candidate in ai.Drivers)
            {
                if (candidate.Team != team || !candidate.Heli || candidate.Car == null)
                    continue;
                candidate.Car.Body.Sim.SetHeliHeight(height);
                height += 10;
            }
        }

        radio.Enqueue("gdsgc69.wav", null, 0);
        gotDown = true;
        I76AiDriver.PlayerMaxAttackers = 1000;
    }

    // The car's horn sound, looping as a siren while on
    void SetSiren(I76Combat p_car, int p_on)
    {
        if (p_car == null)
            return;

        CarState state = StateOf(p_car);
        if (p_on == 0)
        {
            if (state.Siren != null)
                state.Siren.Stop();
            return;
        }

        string horn = p_car.Body.Sim.Setup.EngineSound?.Horn;
        if (horn == null)
            return;

        // The clip is cached per horn name, including a failed load, so a missing file is only
        // tried once.
        if (!sirenClips.TryGetValue(horn, out AudioClip shared))
            sirenClips[horn] = shared = I76VehicleSound.Load(resources, horn);
        if (shared == null)
            return;

        if (state.Siren == null)
        {
            // The siren source is created once per car and reused. Turning it off only stops the
            // source.
            state.Siren = p_car.gameObject.AddComponent<AudioSource>();
            state.Siren.clip = shared;
            state.Siren.loop = true;
            I76Effects.Falloff(state.Siren, false);
            state.Siren.playOnAwake = false;
        }

        if (!state.Siren.isPlaying)
            state.Siren.Play();
    }

    // Puts the car on the path's head at the terrain height, facing the angle, moving at the speed
    void Teleport(I76Combat p_car, Vector3[] p_path, int p_speed, int p_angle, int p_dx, int p_dz)
    {
        if (p_car == null || p_path == null || p_path.Length == 0)
            return;
        if (p_angle < 0 || p_angle > 360)
            Debug.LogError($"I76MissionScript: FSM: teleport angle out of bounds {p_angle}");
        // Angles of 180 and above wrap to negative, so 270 becomes -90 before scaling to radians.
        // An out-of-range angle is logged but still used.
        float heading = (p_angle < 180 ? p_angle : p_angle - 360) * Degrees;

        Vector3 head = p_path[0];
        // This writes the terrain height back into the caller's path array, so the path's first
        // point stays on the ground for later users of the same array.
        head.y = world.HeightAt(head.x, head.z); // the path's head sits on the terrain
        p_path[0] = head;

        I76VehicleSim sim = p_car.Body.Sim;
        // The dx and dz nudges are in hundredths of a unit: 150 moves the car 1.5 along x.
        sim.Position = new Vector3(head.x + p_dx * OffsetScale, head.y, head.z + p_dz * OffsetScale); // dx/dz are nudges in cm
        sim.Forward = new Vector3(Mathf.Sin(heading), 0, Mathf.Cos(heading));
        sim.Up = Vector3.up;
        sim.Right = Vector3.Cross(sim.Up, sim.Forward);
        sim.Throttle = sim.Steer = 0;
        sim.Velocity = sim.Forward * p_speed;
        sim.Speed = p_speed;
        // For speeds within ±0.0001 of zero, InvSpeed is float.MaxValue rather than a division by
        // zero. A speed of 4 gives 0.25.
        sim.InvSpeed = p_speed <= -NearZeroSpeed || p_speed > NearZeroSpeed ? 1f / p_speed : float.MaxValue;
        sim.AngularVel = Vector3.zero;  // no spin
        p_car.Body.Teleported = true;
        if (p_car == ai.Player)
            ai.PlayerScripted = true;
    }

    // The car's control queue: accel and steer in hundredths (-100..100), e-brake 0/1, reverse
    // -1/1, two extras below 11. A missing e-brake and reverse repeat the last queued item, or
    // the car's own state when the queue is empty.
    void Enqueue(I76Combat p_car, int p_accel, int p_steer, int? p_ebrake, int? p_reverse, int p_extra1, int p_extra2)
    {
        if (p_car == null)
            return;

        if (!queues.TryGetValue(p_car, out ControlQueue queue))
            queues[p_car] = queue = new ControlQueue();

        I76VehicleSim sim = p_car.Body.Sim;

        if (p_ebrake == null)
        {
            if (queue.Head == queue.Tail)
            {
                p_ebrake = sim.Handbrake ? 1 : 0;
                p_reverse = (int)sim.Direction;
            }
            else
            {
                // The last queued item sits one slot behind Tail. Adding QueueSize first keeps the
                // index non-negative when Tail is 0: (0 + 100 - 1) % 100 = 99.
                Control last = queue.Items[(queue.Tail + QueueSize - 1) % QueueSize];
                p_ebrake = last.EBrake;
                p_reverse = (int)last.Reverse;
            }
        }

        Control control = new Control();

        // An illegal value leaves the field unset
        if (p_accel < -100 || p_accel > 100)
            Debug.Log($"I76MissionScript: FSM enqueue braccel {p_accel} illegal value");
        else
            control.Accel = p_accel * ControlScale;

        if (p_steer < -100 || p_steer > 100)
            Debug.Log($"I76MissionScript: FSM enqueue steer {p_steer} illegal value");
        else
            control.Steer = p_steer * ControlScale;

        // When the e-brake was given, the reverse is given with it. The fallback of 1 only applies
        // if the reverse was left null on its own.
        int brake = p_ebrake.Value, direction = p_reverse ?? 1;
        if (brake is 0 or 1)
            control.EBrake = brake;
        else
            Debug.Log($"I76MissionScript: FSM enqueue e_brake {brake} illegal value");

        if (direction is -1 or 1)
            control.Reverse = direction;
        else
        {
            Debug.Log($"I76MissionScript: FSM enqueue reverse {direction} illegal value");
            // An illegal reverse value falls back to forward (1), unlike accel and steer, which
            // stay at 0.
            control.Reverse = 1;
        }

        if (p_extra1 is >= 0 and < 11) control.Extra1 = p_extra1;
        if (p_extra2 is >= 0 and < 11) control.Extra2 = p_extra2;

        // A full queue drops the new entry
        int next = (queue.Tail + 1) % QueueSize;
        if (next == queue.Head)
        {
            Debug.LogError("I76MissionScript: control queue overflow; entry dropped");
            return;
        }
        queue.Items[queue.Tail] = control;
        queue.Tail = next;
        // Any new entry re-arms Done, so op 74 waits again until this entry is consumed.
        queue.Done = false;
    }

    // One queued control per call onto the car unless its flag 32 is set; an empty queue idles it
    void DriveControl(I76Combat p_car)
    {
        if (p_car == null)
            return;

        I76VehicleSim sim = p_car.Body.Sim;
        // When flag 32 is set, the queue is neither read nor reset, but the player is still marked
        // scripted below.
        if ((sim.Flags & 32u) == 0)
        {
            queues.TryGetValue(p_car, out ControlQueue queue);
            if (queue != null && queue.Head != queue.Tail)
            {
                Control control = queue.Items[queue.Head];
                queue.Head = (queue.Head + 1) % QueueSize;
                // Done turns true only when the last item is dequeued. A queue that was never
                // filled, or is already empty, never sets it.
                if (queue.Head == queue.Tail)
                    queue.Done = true;

                sim.Throttle = control.Accel;
                sim.Steer = control.Steer;
                sim.Handbrake = control.EBrake != 0;
                sim.Direction = control.Reverse;
            }
            else
            {
                if (queue != null)
                    Debug.Log("I76MissionScript: Dequeued control from empty queue");
                sim.Throttle = sim.Steer = 0;
                sim.Handbrake = false;
                sim.Direction = 1;
                // An empty or missing queue puts the car back in neutral controls and gear mode 3
                // every call.
                sim.GearMode = 3;
            }
        }
        if (p_car == ai.Player)
            ai.PlayerScripted = true;
    }

    void Update()
    {
        if (ai == null)
            return;

        // Nothing more once the outcome is decided
        if (outcome != 0)
            return;

        // Space latches for wait_key polls; DispatchKeys clears it after each dispatch
        Keyboard keyboard = Keyboard.current;
        if (keyboard != null && keyboard.spaceKey.wasPressedThisFrame)
            spaceSeen = true;

        // The map and Notepad overlays and the commentary, not while an overlay, a movie, the dev
        // console or the end prompt is open
        if (input == null || I76Overlay.Holding || I76WorldMovie.Playing || DevConsole.Open || EndDialogOpen)
            return;
        if (input.PressedNow("show_map"))
            ShowMap();
        else if (input.PressedNow("show_notepad"))
            ShowNotepad();
        else if (input.PressedNow("poetry"))
            Poetry();
    }

    // A wait_key poll: marks the frame as polled and returns the latched key, which stays
    // latched until DispatchKeys clears it.
    bool PollKey()
    {
        keyPolled = true;
        // A press since the last poll sets the latch. It then stays true on every poll until
        // DispatchKeys runs without a poll in the same frame.
        if (spaceSeen) keyLatch = true;
        spaceSeen = false;
        return keyLatch;
    }

    // After a dispatch: false while a poll this frame or a scripted player keeps the keys;
    // otherwise the latched key is cleared.
    public bool DispatchKeys()
    {
        // A poll this frame, or a scripted player, keeps the latch for the next dispatch and
        // clears only the polled mark.
        if (keyPolled || (ai != null && ai.PlayerScripted))
        {
            keyPolled = false;
            return false;
        }
        spaceSeen = false;
        keyLatch = false;
        return true;
    }

    // Per frame: radio, gates, artillery and the mission's end timers
    public void Step()
    {
        if (ai == null)
            return;

        radio.Update();
        gates.Step(I76SimClock.FrameDt);
        // The radio and gates keep running after the outcome so that queued lines and gate motion
        // can finish.
        if (outcome != 0)
            return;
        StepArtillery();

        // A scripted mission ends only by its EndAt timer. The melee rule below applies only when
        // there is no script runner.
        if (ai.Runner != null)
        {
            // A failure is cancelled in god mode
            if (ai.Now >= endAt)
            {
                if (!endWon && I76Cheats.God)
                    endAt = float.MaxValue;
                else
                    End(endWon ? Won : Failed);
            }
            return;
        }

        I76Combat player = ai.Player;
        // In a melee with no script, the player's death counts as Won. The mission then ends five
        // seconds later.
        if (meleeResult == -1 && player != null && player.Dead)
        {
            meleeResult = Won;
            meleeEndAt = ai.Now + MeleeEndDelay;
        }

        if (ai.Now > meleeEndAt)
            End(meleeResult);
    }

    void End(int p_outcome)
    {
        outcome = p_outcome;
        // The AI stops and the radio is flushed before the result is reported, so nothing more
        // plays behind the end prompt.
        ai.enabled = false;
        radio.Flush();

        // The end prompt opens on failure or after a cheat; otherwise the outcome is reported directly
        bool cheated = I76Settings.CheatUsed;
        // A cheated win still goes through the prompt instead of being reported straight away.
        if (p_outcome == Failed || cheated)
            I76GameMenu.OpenEnd(world, resources, p_outcome == Won, Notepad.FailureText ?? "", state => Finished?.Invoke(state));
        else
            Finished?.Invoke(p_outcome);
    }

    // Commentary subtitles
    void OnGUI()
    {
        if (Notepad == null)
            return;

        string current = radio?.Current;
        if (current != null)
            GUI.Label(new Rect(10, Screen.height - 40, Screen.width - 20, 30), "CB: " + current);
    }

    sealed class Control
    {
        public float Accel;
        public float Steer;
        public float Reverse;
        public int EBrake;
        public int Extra1;
        public int Extra2;
    }

    sealed class ControlQueue
    {
        public int Head;
        public int Tail;
        public bool Done;
        public readonly Control[] Items = new Control[QueueSize];
    }

    sealed class CarState
    {
        public int ArtilleryOn;
        public int ArtilleryRate;
        public bool Started;
        public AudioSource Siren;
    }
}

// Floating origin: the world root shifts in grid steps to keep the camera near the scene origin
public static class I76Origin
{
    /// <summary>
    /// For example, a camera at x = 1100 against an offset of 0 is more than 1024 away, so the
    /// offset snaps to 1024.
    /// </summary>
    public const float Range = 1024;      // meters from the shifted origin before a recentre
    public const float Grid = 512;        // meters: shifts land on a fixed grid, preserving float phase

    static Transform root;
    static bool enabled;
    static Vector3 last;

    public static Vector3 Offset { get; private set; }
    public static bool On => enabled;
    public static event Action<Vector3> Shifted;

    /// <summary>
    /// Height is never shifted. Only x and z snap to the nearest multiple of 512.
    /// </summary>
    static Vector3 Snap(Vector3 p_sim) =>
        new Vector3(Mathf.Round(p_sim.x / Grid) * Grid, 0, Mathf.Round(p_sim.z / Grid) * Grid);

    public static void Begin(Transform p_root, Vector3 p_player)
    {
        root = p_root;
        enabled = true;
        last = p_player;
        // The first Move from a zero offset fires Shifted with the full snapped offset, unless
        // that snap is zero.
        Move(Snap(p_player));
    }

    public static void Set(bool p_on)
    {
        if (root == null)
            return;

        enabled = p_on;
        // Turning the origin off moves it back to zero, and listeners get the reverse delta.
        Move(p_on ? Snap(last) : Vector3.zero);
    }

    // Recentres once the camera strays more than Range from the offset
    public static void Recenter(Vector3 p_camera)
    {
        // The camera position is recorded even while disabled, so Set(true) recentres on the
        // latest camera position.
        last = p_camera;
        if (!enabled || root == null)
            return;

        if (Mathf.Abs(p_camera.x - Offset.x) > Range || Mathf.Abs(p_camera.z - Offset.z) > Range)
            Move(Snap(p_camera));
    }

    // The root follows the shift; listeners of Shifted get the delta
    static void Move(Vector3 p_offset)
    {
        Vector3 delta = p_offset - Offset;
        Offset = p_offset;
        // The root moves opposite to the offset, so a sim point p appears at scene position p -
        // Offset, which matches ToScene.
        root.position = -Offset;
        if (delta != Vector3.zero)
            Shifted?.Invoke(delta);
    }

    public static void End()
    {
        Offset = Vector3.zero;
        root = null;
        enabled = false;
        // End also drops every Shifted listener, so subscribers must register again for the next
        // mission.
        Shifted = null;
    }

    public static Vector3 ToScene(Vector3 p_sim) => p_sim - Offset;
    public static Vector3 ToSim(Vector3 p_scene) => p_scene + Offset;
}
