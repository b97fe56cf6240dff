/*
 * Keeps per-part reserves of chunk models, filled through Add before the car explodes, and turns
 * some of them into free debris on Explode. Chunks are keyed case-insensitively by the name of the
 * part they belong to, and Explode matches those keys against the names of the transforms beneath
 * this object. Each thrown chunk is built as its own model through the world builder, placed where
 * it sat on the car, and then moved every frame by I76Debris until it settles or its lifetime
 * ends.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// ─── Runtime vehicle debris ───────────────────────────────────────────────
// Each car part holds a reserve of up to MaxPerPart chunk models. When the
// car explodes, each part that has chunks left throws one of them, picked
// at random, with a one-in-two chance. The thrown chunk is removed from the
// reserve and handed to I76Debris, which gives it a random initial motion.

public sealed class I76VehicleChunks : MonoBehaviour
{
    private const int MaxPerPart = 10;

    private I76WorldBuilder world;
    private Dictionary<string, string> paint;
    private readonly Dictionary<string, List<I76Part>> chunks = new Dictionary<string, List<I76Part>>(StringComparer.OrdinalIgnoreCase);

    public void Init(I76WorldBuilder p_world, Dictionary<string, string> p_paint = null)
    {
        world = p_world;
        paint = p_paint;
    }

    /// <summary>
    /// Chunks beyond the first MaxPerPart for a parent name are dropped silently. Any stays true
    /// once a name has a list, even after Explode has emptied it.
    /// </summary>
    public void Add(string p_parent, I76Part p_chunk)
    {
        List<I76Part> list;
        if (!chunks.TryGetValue(p_parent, out list))
        {
            chunks[p_parent] = list = new List<I76Part>();
        }
        if (list.Count < MaxPerPart)
        {
            list.Add(p_chunk);
        }
    }

    public bool Any => chunks.Count > 0;

    // Every part below the root, except damage overlays and what hangs
    // beneath them.
    private IEnumerable<Transform> Parts()
    {
        // A transform is skipped when it or any ancestor below this root has " damage " in its
        // name, so chunks never spawn from damage overlays.
        foreach (Transform part in GetComponentsInChildren<Transform>())
        {
            bool damage = false;
            for (Transform t = part; t != null && t != transform; t = t.parent)
            {
                if (t.name.Contains(" damage "))
                {
                    damage = true;
                    break;
                }
            }
            if (!damage && part != transform)
            {
                yield return part;
            }
        }
    }

    public void Explode(Transform p_parent)
    {
        foreach (Transform part in Parts())
        {
            List<I76Part> list;
            // Each matching transform gets its own roll, so two parts with the same name can both
            // draw from one reserve.
            if (!chunks.TryGetValue(part.name, out list) || list.Count == 0 || UnityEngine.Random.value >= 0.5f)
            {
                continue;
            }
            int i = UnityEngine.Random.Range(0, list.Count);
            I76Part chunk = list[i];
            list.RemoveAt(i);

            // The chunk is rebuilt as a lone root at the origin with an identity rotation. The
            // offset it had on the car is applied below through the part's world matrix instead.
            I76Part rootPart = new I76Part
            {
                Name = chunk.Name,
                Parent = "WORLD",
                Position = Vector3.zero,
                Rotation = new[] { 1f, 0, 0, 0, 1f, 0, 0, 0, 1f },
            };
            GameObject go = world.BuildModel(new List<I76Part> { rootPart }, chunk.Name + " debris", paint);
            if (go == null)
            {
                continue;
            }

            // The part's world transform times the chunk's local offset gives the chunk's world
            // pose. Column 3 of that matrix holds the translation.
            Matrix4x4 m = part.localToWorldMatrix
                      * Matrix4x4.TRS(chunk.Position, chunk.Orientation(world.Transpose), Vector3.one);
            go.transform.SetParent(p_parent, false);
            go.transform.SetPositionAndRotation(m.GetColumn(3), m.rotation);
            // A null velocity makes Init pick the default random launch.
            go.AddComponent<I76Debris>().Init(world, null);
        }
    }
}

public sealed class I76Debris : MonoBehaviour
{
    private const float Life = 15f;
    private const float Gravity = -9.8f;
    private const float Rebound = 0.25f;
    private const float RestSpeed = 0.1f;
    private const float UpSpeed = 10f;
    private const float VelocityNoise = 10f;
    private const float SpinNoise = 20f;

    private I76WorldBuilder world;
    private Vector3 velocity;                                            // sim space, u/s
    private Vector3 spin;                                                // rad/s about world axes
    private float die;

    public void Init(I76WorldBuilder p_world, Vector3? p_velocity = null, bool p_noise = false)
    {
        world = p_world;
        // The default launch has horizontal components in -10..10 and an upward component in
        // 0..20, centred on 10.
        velocity = p_velocity ?? new Vector3(Noise() * 10f, 10f + Noise() * 10f, Noise() * 10f);
        if (p_velocity.HasValue && p_noise)
        {
            velocity += new Vector3(Noise(), Noise(), Noise()) * 10f;
        }
        spin = new Vector3(Noise(), Noise(), Noise()) * SpinNoise;
        // Expiry is measured on the mission clock, not Time.time.
        die = I76SimClock.MissionClock + Life;
    }

    private static float Noise()
    {
        // Ten uniform samples sum to 0..10, which scaled by 0.2 and shifted gives -1..1. The
        // result clusters near 0; a sum of 5 gives 0.
        float noise = 0f;
        for (int i = 0; i < 10; ++i)
        {
            noise += UnityEngine.Random.value;
        }
        return noise * 0.2f - 1f;
    }

    private void Update()
    {
        if (I76SimClock.MissionClock > die)
        {
            Destroy(gameObject);
            return;
        }

        float dt = Time.deltaTime;
        // The vertical speed from before gravity is kept so the ground test can use the average of
        // the old and new values.
        float vy = velocity.y;
        velocity.y += Gravity * dt;

        Vector3 pos = I76Origin.ToSim(transform.position) + velocity * dt;
        if (spin.sqrMagnitude > 0f)
        {
            transform.rotation = Quaternion.AngleAxis(spin.magnitude * dt * Mathf.Rad2Deg, spin.normalized)
                               * transform.rotation;
        }

        float groundY = world.HeightAt(pos.x, pos.z);
        if (pos.y <= groundY)
        {
            // The ground normal comes from central height differences one unit either side. Flat
            // ground gives (0, 2, 0), which normalizes to straight up.
            Vector3 norm = new Vector3(
                world.HeightAt(pos.x - 1f, pos.z) - world.HeightAt(pos.x + 1f, pos.z),
                2f,
                world.HeightAt(pos.x, pos.z - 1f) - world.HeightAt(pos.x, pos.z + 1f)).normalized;
            if ((velocity.y + vy) * 0.5f > 0f)
            {
                Destroy(gameObject);                                     // still rising where it meets the ground
                return;
            }

            // This reflects the velocity and keeps a quarter of it. Falling straight down at 8 on
            // flat ground, dot is 16, the reflected velocity is (0, 8, 0), and after scaling it is
            // (0, 2, 0).
            float dot = Vector3.Dot(norm, velocity) * -2f;               // reflect along the normal
            velocity = (norm * dot + velocity) * Rebound;
            pos.y = groundY;

            // A bounce weaker than RestSpeed stops both motion and spin, so the chunk comes to
            // rest.
            if (Mathf.Abs(velocity.y) < RestSpeed)
            {
                velocity = spin = Vector3.zero;
            }
        }

        transform.position = I76Origin.ToScene(pos);
    }
}
