/*
 * Keeps ordnance trails and smoke puffs in the scene. Trails are keyed by a caller's object: Add
 * starts one, Update appends cross-sections as the ordnance moves, and Step trims each trail's
 * tail, removes expired trails against the mission clock and draws the rest. Smoke emitters attach
 * either to a car or to a fixed point. Each smoke Step spawns puffs from every emitter, then moves
 * and ages all live puffs, returning expired ones to a free stack for reuse. Each class keeps its
 * own linear congruential random state seeded at 1, so an instance repeats the same sequence.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// Missile and shell tracers: the ribbons drawn behind the ordnance.
//
// Each trail is a ring of triangle cross-sections at mission times, and the mesh is rebuilt
// from the whole ring every frame the trail exists.
public sealed partial class I76Trails {
    /// <summary>
    /// Maps an ordnance type to a trail kind, an index into Kinds. It returns -1 for ordnance with
    /// no trail; types 8 and 20 share kind 2, and types 7 and 22 share kind 4.
    /// </summary>
    public static int TrailType(int p_ordnance) {
        switch (p_ordnance) {
            case 2: return 0;
            case 3: return 1;
            case 4: return 3;
            case 5: return 5;
            case 7: return 4;
            case 8: return 2;
            case 20: return 2;
            case 22: return 4;
        }
        return -1;
    }

    /// <summary>
    /// Returns -1 for ordnance with no tracer; types 1 and 18 share tracer type 2.
    /// </summary>
    public static int TracerType(int p_ordnance) {
        switch (p_ordnance) {
            case 1: case 18: return 2;
            case 6: return 1;
        }
        return -1;
    }

    /// <summary>
    /// Type 2 is 0.03 wide, type 1 is 0.02 × 4 × 2 = 0.16, and any other type is 0.02 × 2 × 2 =
    /// 0.08.
    /// </summary>
    public static float TracerWidth(int p_type) {
        return p_type == 2 ? 0.03f : 0.02f * (p_type == 1 ? 4f : 2f) * 2f;
    }

    public const int RadarTrail = 2;
    public const float TracerLineFrom = 0.35f;

    private sealed class Trail {
        public object Key;
        public int Kind;
        public int Serial;
        /// <summary>
        /// The cross-sections form a ring of Nodes slots, each holding three corners. Live nodes
        /// run from Oldest to Newest, stepping with Next; when Oldest equals Newest, only one node
        /// is left.
        /// </summary>
        public readonly Vector3[,] Points = new Vector3[Nodes, 3];
        public int Oldest;
        public int Newest;
        /// <summary>
        /// Grows by one per added node up to 5, and is the number of RollStep units added to Roll
        /// for the next node, so the twist speeds up from 0 to 5 degrees per node.
        /// </summary>
        public int RollState;
        /// <summary>
        /// Pushed to the clock plus Life on each new node, so a trail lives Life seconds past its
        /// last update.
        /// </summary>
        public float Expiry;
        public float Roll;
        public Vector3 LastForward;
        public Vector3 LastPlace;
        public GameObject Look;
        public Mesh Mesh;
        public MeshRenderer Renderer;
    }

    /// <summary>
    /// With the overwrite rule in AddNode, the ring holds up to 23 nodes at once.
    /// </summary>
    private const int Nodes = 23;
    /// <summary>
    /// The number of tail nodes removed per Step once a trail stops getting new nodes.
    /// </summary>
    private const int Drop = 4;
    private const float Life = 2f;
    private const float Spacing = 2f;
    /// <summary>
    /// Two directions whose dot product is above this, that is within about 5.7 degrees, count as
    /// straight.
    /// </summary>
    private const float Straight = 0.995f;
    private const float RollStep = 0.01745329f; // PI/180.

    /// <summary>
    /// An equilateral triangle in the local XY plane, with each corner 0.2 from the centre (0.1732²
    /// + 0.1² = 0.2²).
    /// </summary>
    private static readonly Vector3[] Triangle = {
        new Vector3(-0.1732f, -0.1f, 0), new Vector3(0.1732f, -0.1f, 0), new Vector3(0, 0.2f, 0),
    };
    /// <summary>
    /// Three corner pairs, (2,1), (1,0) and (0,2), which cover every edge of the triangle.
    /// </summary>
    private static readonly int[] Sides = { 2, 1, 1, 0, 0, 2 };
    /// <summary>
    /// Its length of 7 is the upper bound on the kinds Add accepts, and it matches the first
    /// dimension of materials.
    /// </summary>
    private static readonly string[] Kinds = {
        "xdu1", "xsh1", "xsr1", "xme1", "xmw1", "xmc1", "xxt1",
    };

    private readonly I76WorldBuilder world;
    private readonly Transform root;
    private readonly List<Trail> trails = new List<Trail>();
    private readonly Material[,] materials = new Material[7, 3];
    private readonly Material[] tracerMaterials = new Material[3];
    private uint holdrand = 1;
    /// <summary>
    /// A rising stamp on each trail, so Update can pick the latest trail of a key that has been
    /// added more than once.
    /// </summary>
    private int serial;

    public I76Trails(I76WorldBuilder p_world, Transform p_root) {
        world = p_world;
        root = p_root;
    }

    /// <summary>
    /// Loads each tracer material once and caches it; type 1 uses the cannon map and every other
    /// type uses the gun map, and p_type must lie within 0..2.
    /// </summary>
    public Material TracerMaterial(int p_type) {
        if (tracerMaterials[p_type] == null) {
            tracerMaterials[p_type] = world.SpriteMaterial(p_type == 1 ? "mcannon.map" : "mmgun.map");
        }
        return tracerMaterials[p_type];
    }

    /// <summary>
    /// Steps a linear congruential generator and returns bits 16 to 30, a value from 0 to 32767.
    /// </summary>
    private int Rand() {
        holdrand = holdrand * 214013 + 2531011;
        return (int)(holdrand >> 16) & 0x7FFF;
    }

    /// <summary>
    /// Wraps the last slot, 22, back to 0.
    /// </summary>
    private static int Next(int p_node) {
        return (p_node + 1) % Nodes;
    }

    public void Add(object p_key, int p_kind, Vector3 p_at, Quaternion p_rotation) {
        if (p_kind >= Kinds.Length) {
            return;
        }
        // A new trail has Oldest = Newest = 0, a random starting Roll in 0..2π and an expiry Life
        // seconds ahead; node 0 is placed straight away.
        Trail t = new Trail {
            Key = p_key,
            Kind = p_kind,
            Serial = serial++,
            Roll = Rand() / (float)0x7FFF * (2 * (float)Math.PI),
            LastForward = p_rotation * Vector3.forward,
            LastPlace = p_at,
            Expiry = I76SimClock.MissionClock + Life,
        };
        Place(t, 0, p_at, p_rotation);
        trails.Add(t);
    }

    private void Place(Trail p_t, int p_node, Vector3 p_at, Quaternion p_rotation) {
        // Only kinds below 3 twist their cross-section around the forward axis; Euler takes
        // degrees, hence the conversion from radians.
        Quaternion rotation = p_t.Kind < 3 ? p_rotation * Quaternion.Euler(0, 0, -p_t.Roll * Mathf.Rad2Deg) : p_rotation;
        for (int i = 0; i < 3; i++) {
            p_t.Points[p_node, i] = p_at + rotation * Triangle[i];
        }
    }

    private void AddNode(Trail p_t, Vector3 p_at, Quaternion p_rotation) {
        // When the ring is full, the new Newest lands on Oldest, so Oldest moves on and the oldest
        // node is overwritten.
        p_t.Newest = Next(p_t.Newest);
        if (p_t.Oldest == p_t.Newest) {
            p_t.Oldest = Next(p_t.Oldest);
        }
        p_t.Expiry = I76SimClock.MissionClock + Life;
        // The old RollState is used before it grows, so successive nodes add 0, 1, 2, 3, 4, 5, 5 …
        // degrees.
        p_t.Roll += p_t.RollState * RollStep;
        p_t.RollState = Mathf.Min(p_t.RollState + 1, 5);
        Place(p_t, p_t.Newest, p_at, p_rotation);
    }

    // Only the newest Add of a key keeps stepping.
    public void Update(object p_key, Vector3 p_at, Quaternion p_rotation) {
        // Keys are compared by reference over every trail, and the one with the highest Serial
        // wins; older trails under the same key only age out.
        Trail t = null;
        foreach (Trail i in trails) {
            if (i.Key == p_key) {
                if (t == null || i.Serial > t.Serial) {
                    t = i;
                }
            }
        }
        if (t == null) {
            return;
        }
        Vector3 forward = p_rotation * Vector3.forward;
        float length = (p_at - t.LastPlace).magnitude;
        // A gap of at least Spacing is cut into a power-of-two number of equal pieces no longer
        // than Spacing. For example, length 10 gives half 5, then start 2.5 with 4 splits, then
        // 1.25 with 8 splits.
        if (length >= Spacing) {
            float half = length * 0.5f;
            float start = half;
            int splits = 2;
            while (start > Spacing) {
                start *= 0.5f;
                splits *= 2;
            }
            // When the heading turned more than Straight allows, nodes follow a cubic Hermite
            // curve from the last place to the new one. Its end tangents are the old and new
            // forward directions scaled by half the gap.
            if (Vector3.Dot(t.LastForward, forward) <= Straight) {
                Vector3 p0 = t.LastPlace, p1 = p_at;
                Vector3 v0 = t.LastForward * half, v1 = forward * half;
                for (int i = 1; i <= splits; i++) {
                    float u = i / (float)splits;
                    float u2 = u * u, u3 = u2 * u;
                    // At u = 1 the terms add up to p1, so the last node sits exactly on p_at.
                    Vector3 place = p0 + v0 * u
                        + (3 * (p1 - p0) - 2 * v0 - v1) * u2
                        + (2 * (p0 - p1) + v0 + v1) * u3;
                    // The derivative of the same cubic, normalised, gives the heading at u; each
                    // node is turned from the current forward toward that heading only when the
                    // two differ by more than the threshold.
                    Vector3 derivative = (v0 + 2 * (3 * (p1 - p0) - 2 * v0 - v1) * u
                        + 3 * (2 * (p0 - p1) + v0 + v1) * u2).normalized;
                    Quaternion rotation = p_rotation;
                    if (Vector3.Dot(derivative, forward) <= Straight) {
                        rotation = Quaternion.FromToRotation(forward, derivative) * p_rotation;
                    }
                    AddNode(t, place, rotation);
                }
            } else {
                // Each step equals start, because the gap times start / length is the gap cut into
                // splits pieces. For example, length 10 gives 8 steps of 1.25 that end exactly on
                // p_at.
                Vector3 step = (p_at - t.LastPlace) * (start / length);
                Vector3 place = t.LastPlace;
                for (int i = 0; i < splits; i++) {
                    place += step;
                    AddNode(t, place, p_rotation);
                }
            }
        } else {
            // A move shorter than Spacing still adds one node at the exact position, so nodes can
            // sit closer than Spacing.
            AddNode(t, p_at, p_rotation);
        }
        // Stored so the next call can measure its gap and curve from here.
        t.LastForward = forward;
        t.LastPlace = p_at;
    }

    public void Step() {
        float now = I76SimClock.MissionClock;
        // Walks backwards so RemoveAt does not skip the next trail.
        for (int i = trails.Count - 1; i >= 0; i--) {
            Trail t = trails[i];
            if (t.Expiry < now) {
                if (t.Look != null) {
                    UnityEngine.Object.Destroy(t.Look);
                }
                trails.RemoveAt(i);
            } else {
                // Expiry is the clock plus Life at the last node, so this holds once the clock has
                // moved past that moment. Then up to Drop tail nodes go each step, never the
                // newest, so an idle trail shrinks before it is removed.
                if (t.Expiry < now + Life) {
                    for (int j = 0; j < Drop && t.Oldest != t.Newest; j++) {
                        t.Oldest = Next(t.Oldest);
                    }
                }
                Draw(t);
            }
        }
    }
}

// Smoke puffs.
//
// Two puffs a frame from each emitter, each rising with the car and easing toward the car's
// motion. The puff frames are xxx1_NNN.MAP planes.
public sealed class I76Smoke {
    private const int MaxEmitters = 128;
    private const int MaxPuffs = 256;
    private const int PerFrame = 2;
    private const int Life = 20;
    private const float Spread = 0.5f;
    private const float Lift = 1f;
    private const float Back = 1f;
    private const float Rise = 1.2f;
    private const float Slow = 0.75f;
    private const float Still = 0.1f;
    private const float Ease = 2f;
    private const float Snap = 0.95f;
    private const float Close = 0.005f;
    private const float Half = 0.4f;
    private const float Far = 60f;
    private const int RearType = 67;
    private const float WideHalf = 1.7f;

    /// <summary>
    /// A car emitter has Car set and follows the car's body; a fixed emitter has Car null and uses
    /// At as its base point.
    /// </summary>
    private sealed class Emitter {
        public I76Combat Car;
        public int Level;
        public float RearZ;
        public float Up;
        public object Owner;
        public Vector3 At;
    }

    private sealed class Puff {
        public int Level;
        public int Age;
        public float Speed;
        public float Target;
        public Vector3 Direction;
        public Vector3 Velocity;
        public Vector3 Position;
        public GameObject Look;
        public MeshRenderer Renderer;
    }

    private readonly I76WorldBuilder world;
    private readonly Transform root;
    private readonly List<Emitter> emitters = new List<Emitter>();
    private readonly List<Puff> puffs = new List<Puff>();
    private readonly Stack<Puff> free = new Stack<Puff>();
    private readonly Material[] materials = new Material[Maps.Length];
    private readonly Mesh quad;
    private uint holdrand = 1;
    /// <summary>
    /// Shared by every instance and built once, along with the cursor noiseAt; the table is the
    /// same on every run because MakeNoise uses its own seed.
    /// </summary>
    private static float[] noise;
    private static int noiseAt;

    public I76Smoke(I76WorldBuilder p_world, Transform p_root) {
        world = p_world;
        root = p_root;
        // Every puff shares this one built-in quad mesh.
        quad = Resources.GetBuiltinResource<Mesh>("Quad.fbx");
        if (noise == null) {
            noise = MakeNoise();
        }
    }

    private int Rand() {
        holdrand = holdrand * 214013 + 2531011;
        return (int)(holdrand >> 16) & 0x7FFF;
    }

    // A midpoint-displacement table with its own seed, stored as the step from each slot to
    // the next.
    private static float[] MakeNoise() {
        float[] value = new float[MaxPuffs];
        uint seed = 1;

        int Next() {
            seed = seed * 214013u + 2531011u;
            return (int)(seed >> 16) & 0x7FFF;
        }

        float Draw(int p_span, float p_a, float p_b) {
            float r = p_span * (Next() * 6.103702e-05f - 1f) * 0.01953125f
                + (p_a + p_b) * 0.5f;
            return r > 1f ? 1f : r < -1f ? -1f : r;
        }

        void Fill(int p_lo, float p_a, int p_hi, float p_b) {
            while (true) {
                int middle = (p_lo + p_hi) / 2;
                float r = Draw(p_hi - p_lo, p_a, p_b);
                value[middle] = r;
                if (p_lo == middle) {
                    break;
                }
                Fill(p_lo, p_a, middle, r);
                p_a = r;
                p_lo = middle;
            }
        }

        // Next() × 6.103702e-05 − 1 maps 0..32767 to about −1..1; this one value serves as both
        // outer ends of the table.
        float wild = Next() * 6.103702e-05f - 1f;
        float a = wild;
        {
            int lo = 0, hi = MaxPuffs;
            while (true) {
                int middle = (lo + hi) / 2;
                float r = Draw(MaxPuffs - lo, a, wild);
                value[middle] = r;
                if (lo == middle) {
                    break;
                }
                Fill(lo, a, middle, r);
                a = r;
                lo = middle;
            }
        }
        // Each slot becomes its value minus the previous one, with wild before slot 0, so values
        // 0.2 and 0.5 after a wild of 0.1 give steps 0.1 and 0.3.
        float end = wild;
        for (int i = 0; i < MaxPuffs; i++) {
            float r = value[i];
            value[i] = r - end;
            end = r;
        }
        return value;
    }

    // The back edge of the car's rear part, 0 when there is none.
    public static float RearZ(byte[] p_vdf) {
        if (p_vdf == null) {
            return 0;
        }
        // Each VGEO chunk starts with a part count followed by parts of 100 bytes each; the loop
        // stops before reading past the array. The first part of RearType gives centre z minus
        // half extent, so a centre of −1.5 with half 0.5 gives −2.
        foreach ((string id, int at, int length) in I76Catalog.Chunks(p_vdf)) {
            if (id != "VGEO") {
                continue;
            }
            int parts = BitConverter.ToInt32(p_vdf, at);
            for (int n = 0; n < parts && at + 4 + (n + 1) * 100 <= p_vdf.Length; n++) {
                I76Part p = I76Part.Read(p_vdf, at + 4 + n * 100);
                if (p.Type == RearType) {
                    return p.BoundCenter.z - p.BoundHalf.z;
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// New emitters are silently dropped at MaxEmitters. They go to the front, so when a car has
    /// several, SetLevel's Find reaches the newest first.
    /// </summary>
    public void Start(I76Combat p_car, float p_rearZ, float p_up = 0.2f) {
        if (emitters.Count >= MaxEmitters) {
            return;
        }
        emitters.Insert(0, new Emitter { Car = p_car, Owner = p_car, RearZ = p_rearZ, Up = p_up });
    }

    public void StartAt(object p_owner, Vector3 p_at, int p_level) {
        if (emitters.Count < MaxEmitters) {
            emitters.Insert(0, new Emitter { Owner = p_owner, At = p_at, Level = p_level });
        }
    }

    public void SetLevel(I76Combat p_car, int p_level) {
        Emitter e = emitters.Find(x => x.Owner == (object)p_car);
        if (e != null) {
            e.Level = p_level;
        }
    }

    /// <summary>
    /// Removes every emitter of the owner, matched by reference.
    /// </summary>
    public void Stop(object p_owner) {
        emitters.RemoveAll(x => x.Owner == p_owner);
    }

    public void Step(float p_dt) {
        // Iterates a copy because dead emitters are removed from the list inside the loop.
        foreach (Emitter e in emitters.ToArray()) {
            if (e.Owner == null || (e.Owner is I76Combat && e.Car == null)) {
                emitters.Remove(e);
                continue;
            }

            I76VehicleSim s = e.Car != null ? e.Car.Body.Sim : null;
            for (int n = 0; n < PerFrame; n++) {
                // Offsets in the car's frame: x spans −0.5..0.5, z spans RearZ − 1.5 to RearZ −
                // 0.5 behind the rear, and y spans Up + 1 to Up + 1.5.
                float x = Rand() * (1f / 0x7FFF) - Spread;
                float z = e.RearZ - Back + Rand() * (1f / 0x7FFF) - 0.5f;
                float y = e.Up + Rand() * (1f / 0x7FFF) * 0.5f + Lift;

                Puff puff = Take();
                puff.Level = e.Level;
                puff.Age = 0;
                if (s == null) {
                    // A fixed emitter has no mover: its smoke drifts straight up.
                    puff.Speed = puff.Target = 0;
                    puff.Direction = Vector3.zero;
                    puff.Velocity = Vector3.up * Rise;
                    puff.Position = e.At + new Vector3(x, y, z);
                    puffs.Add(puff);
                    continue;
                }
                // At or below Still the puff gets no easing direction; otherwise it starts at the
                // car's speed along the car's heading and eases toward three quarters of that
                // speed, so it falls behind the car.
                if (s.Speed <= Still) {
                    puff.Speed = puff.Target = 0;
                    puff.Direction = Vector3.zero;
                } else {
                    puff.Direction = s.Velocity * s.InvSpeed;
                    puff.Speed = s.Speed;
                    puff.Target = s.Speed * Slow;
                }
                puff.Velocity = s.Velocity + Vector3.up * Rise;
                // The offsets become world space through the car's right, up and forward axes.
                puff.Position = s.Position + s.Right * x + s.Up * y + s.Forward * z;
                puffs.Add(puff);
            }
        }

        Camera cam = Camera.main;
        // Walks backwards for RemoveAt. Expired puffs are hidden and pushed to the free stack
        // rather than destroyed.
        for (int i = puffs.Count - 1; i >= 0; i--) {
            Puff puff = puffs[i];
            if (puff.Age >= Life) {
                puffs.RemoveAt(i);
                puff.Look.SetActive(false);
                free.Push(puff);
                continue;
            }
            // Drawn before moving, so what shows is the position from before this step.
            Show(puff, cam);
            puff.Position += puff.Velocity * p_dt;

            // The air moves when s is in range and |target - speed| >= 0.005, otherwise it
            // sits at the target.
            float s = p_dt * Ease;
            float speed;
            if (s >= 0 && s <= Snap && Mathf.Abs(puff.Target - puff.Speed) >= Close) {
                // For example, dt 0.02 with speed 20 and target 15 gives 0.02 × (−5) × 2 + 20 =
                // 19.8, a change of −0.2 along Direction. A dt above 0.475 makes s exceed Snap and
                // jumps straight to the target.
                speed = p_dt * (puff.Target - puff.Speed) * Ease + puff.Speed;
            } else {
                speed = puff.Target;
            }
            float move = speed - puff.Speed;
            puff.Speed = speed;

            // The cursor wraps 0..255 and is shared by every puff and instance. The same step is
            // added to all three axes.
            noiseAt = noiseAt + 1 & 0xFF;
            float turbulence = noise[noiseAt];
            puff.Velocity += puff.Direction * move + new Vector3(turbulence, turbulence, turbulence);
            puff.Age++;
        }
    }

    /// <summary>
    /// Reuses a freed puff first, then creates a new one while the total stays under MaxPuffs.
    /// Otherwise it takes the earliest-added live puff, which sits at index 0 because puffs are
    /// appended at the end.
    /// </summary>
    private Puff Take() {
        if (free.Count > 0) {
            return free.Pop();
        }
        if (puffs.Count + free.Count < MaxPuffs) {
            GameObject look = new GameObject("Smoke");
            look.transform.SetParent(root, false);
            look.transform.localScale = Vector3.one * 0.8f;
            look.AddComponent<MeshFilter>().sharedMesh = quad;
            MeshRenderer r = look.AddComponent<MeshRenderer>();
            r.shadowCastingMode = ShadowCastingMode.Off;
            return new Puff { Look = look, Renderer = r };
        }
        Puff f = puffs[0];
        puffs.RemoveAt(0);
        return f;
    }

    private static readonly string[] Maps = {
        "xwp1_101.map", "xwp1_102.map", "xwp1_103.map", "xwp1_104.map",
        "xwp1_201.map", "xwp1_202.map", "xwp1_203.map", "xwp1_204.map",
        "xwp1_301.map", "xwp1_302.map", "xwp1_303.map", "xwp1_304.map",
        "xsg1_101.map", "xsg1_102.map", "xsg1_103.map", "xsg1_104.map",
        "xsg1_201.map", "xsg1_202.map", "xsg1_203.map", "xsg1_204.map",
        "xsg1_301.map", "xsg1_302.map", "xsg1_303.map", "xsg1_304.map",
        "xbp1_101.map", "xbp1_102.map", "xbp1_103.map", "xbp1_104.map",
        "xbp1_201.map", "xbp1_202.map", "xbp1_203.map", "xbp1_204.map",
        "xbp1_301.map", "xbp1_302.map", "xbp1_303.map", "xbp1_304.map",
        "xcp1_101.map", "xcp1_102.map", "xcp1_103.map", "xcp1_104.map",
        "xcp1_201.map", "xcp1_202.map", "xcp1_203.map", "xcp1_204.map",
        "xcp1_301.map", "xcp1_302.map", "xcp1_303.map", "xcp1_304.map",
    };

    /// <summary>
    /// Level × Life + age picks an entry; at 20 entries per level the 80 entries cover levels 0 to
    /// 3. Each entry indexes Maps, and out-of-range indices fall back to frame 0.
    /// </summary>
    private static readonly int[] Frames = {
        0, 1, 2, 3,
        2, 2, 3, 3,
        4, 5, 6, 7,
        4, 5, 6, 7,
        8, 9, 10, 11,
        12, 12, 13, 13,
        14, 14, 15, 15,
        16, 17, 18, 19,
        16, 17, 18, 19,
        20, 21, 22, 23,
        24, 24, 25, 25,
        26, 26, 27, 27,
        28, 29, 30, 31,
        28, 29, 30, 31,
        32, 33, 34, 35,
        36, 37, 38, 39,
        40, 41, 42, 43,
        40, 41, 42, 43,
        40, 44,
        42, 46,
        44, 45,
        46, 47,
    };

    private void Show(Puff p_puff, Camera p_cam) {
        Vector3 at = I76Origin.ToScene(p_puff.Position);
        // Depth along the camera's forward axis. A puff shows only between the near clip plane and
        // Far; with no camera, every puff shows with no rotation.
        float dist = p_cam != null ? Vector3.Dot(at - p_cam.transform.position, p_cam.transform.forward) : 0;
        bool visible = p_cam == null || dist <= Far && dist >= p_cam.nearClipPlane;
        p_puff.Look.SetActive(visible);
        if (!visible) {
            return;
        }

        // For example, level 1 at age 5 gives j = 25, which is Frames[25] = 14, that is Maps[14].
        int j = p_puff.Level * Life + p_puff.Age % Life;
        int frame = j >= 0 && j < Frames.Length ? Frames[j] : 0;
        if (frame < 0 || frame >= Maps.Length) {
            frame = 0;
        }
        // Level 3 draws a wider puff.
        float half = p_puff.Level == 3 ? WideHalf : Half;
        // Only the width widens: level 3 gives a 3.4 by 0.8 quad, and any other level gives 0.8 by
        // 0.8.
        p_puff.Look.transform.localScale = new Vector3(2 * half, 2 * Half, 1);
        if (materials[frame] == null) {
            materials[frame] = world.SpriteMaterial(Maps[frame]);
        }
        p_puff.Renderer.sharedMaterial = materials[frame];
        p_puff.Look.transform.position = at;
        // Copies the camera's rotation so the quad lies parallel to the view plane.
        p_puff.Look.transform.rotation = p_cam != null ? p_cam.transform.rotation : Quaternion.identity;
    }
}
