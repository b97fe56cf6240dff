/*
 * Draws short-lived tracer streaks. Each Tracer holds a position, a per-tick step and a dot
 * spacing in game units, plus its line renderers. Spawn takes a tracer from the spare stack or
 * builds one under the host object. UpdateAll moves live tracers forward and returns expired ones
 * to the stack, and LateUpdate converts their positions to Unity world space and lays out the
 * dots. Clear and OnDestroy empty the lists.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

// Pooled bullet tracers: each tracer is a row of short line segments that advances every sim tick
// and expires after Lifetime ticks.
public sealed class BulletTracers : MonoBehaviour
{
    private const int Lifetime = 46;
    private const int Cap = 1000;
    private const float NearDepth = 10000f;
    private const float DotWidth = 0.04f;
    private const int DotCount = 10;

    private static readonly List<Tracer> s_live = new List<Tracer>();
    private static readonly Stack<Tracer> s_spare = new Stack<Tracer>();
    private static BulletTracers s_instance;
    private static Material s_material;

    // The host component creates itself on first use.
    private static void Ensure()
    {
        if (s_instance == null) s_instance = new GameObject("BulletTracers").AddComponent<BulletTracers>();
    }

    public static void Spawn(Vector3 p_at, Vector3 p_velocity)
    {
        // Spawning stops once 999 tracers are live.
        if (s_live.Count + 1 >= Cap) return;

        Ensure();
        Tracer tracer = s_spare.Count > 0 ? s_spare.Pop() : s_instance.Create();
        // The tracer starts two velocity units ahead of p_at and moves a sixteenth of the velocity
        // per update, with its dots a tenth of the velocity apart.
        tracer.At = p_at + p_velocity * 2f;
        tracer.Step = p_velocity / 16f;
        tracer.Spacing = p_velocity / 10f;
        tracer.Start = SimClock.Current;
        tracer.Root.SetActive(true);
        s_live.Add(tracer);
    }

    // Advance per tick, expire at Lifetime.
    public static void UpdateAll()
    {
        // Walks backwards so RemoveAt does not skip the next tracer.
        for (int i = s_live.Count - 1; i >= 0; i--)
        {
            Tracer tracer = s_live[i];
            // Age is measured in sim ticks since Start, not in frames.
            if (SimClock.Current - tracer.Start >= Lifetime)
            {
                tracer.Root.SetActive(false);
                s_spare.Push(tracer);
                s_live.RemoveAt(i);
                continue;
            }
            tracer.At += tracer.Step;
        }
    }

    public static void Clear()
    {
        foreach (Tracer tracer in s_live)
        {
            // The null check covers tracer objects already destroyed along with their host.
            if (tracer.Root != null) tracer.Root.SetActive(false);
            s_spare.Push(tracer);
        }
        s_live.Clear();
    }

    private Tracer Create()
    {
        var tracer = new Tracer { Root = new GameObject("Tracer") };
        tracer.Root.transform.SetParent(transform, false);
        for (int i = 0; i < DotCount; i++)
        {
            var dot = new GameObject("dot", typeof(LineRenderer)).GetComponent<LineRenderer>();
            dot.transform.SetParent(tracer.Root.transform, false);
            dot.useWorldSpace = true;
            dot.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            dot.receiveShadows = false;
            dot.positionCount = 2;
            dot.widthMultiplier = DotWidth;
            dot.sharedMaterial = MaterialOf();
            tracer.Dots[i] = dot;
        }
        return tracer;
    }

    private void LateUpdate()
    {
        Vector3 eye = WorldSounds.EyeUnits;
        foreach (Tracer tracer in s_live)
        {
            // Beyond NearDepth from the eye only the even-indexed dots are drawn, five of the ten.
            bool near = (tracer.At - eye).magnitude < NearDepth;
            Vector3 nudge = tracer.Spacing * 0.15f;
            for (int i = 0; i < DotCount; i++)
            {
                LineRenderer dot = tracer.Dots[i];
                bool visible = near || (i & 1) == 0;
                dot.enabled = visible;
                if (!visible) continue;
                // Dot i is centred i + 1 spacings ahead of At and spans 0.15 spacing either side,
                // so each segment covers 30% of the gap.
                Vector3 center = tracer.At + tracer.Spacing * (i + 1f);
                dot.SetPosition(0, WorldSounds.ToWorld(center - nudge));
                dot.SetPosition(1, WorldSounds.ToWorld(center + nudge));
            }
        }
    }

    private static Material MaterialOf()
    {
        if (s_material != null) return s_material;
        s_material = new Material(Shader.Find("HDRP/Unlit")) { name = "Bullet tracer" };
        Color32[] palette = WorldTextures.Palette;
        // The colour is fixed when the material is first made: palette entry 3 if the palette has
        // one, yellow otherwise.
        Color colour = palette != null && palette.Length > 3 ? (Color)palette[3] : Color.yellow;
        s_material.SetColor("_UnlitColor", colour);
        return s_material;
    }

    private void OnDestroy()
    {
        // Only the registered host clears the lists. Pooled tracers are children of this object
        // and are destroyed with it.
        if (s_instance == this)
        {
            s_instance = null;
            s_live.Clear();
            s_spare.Clear();
        }
    }

    private sealed class Tracer
    {
        public Vector3 At, Step, Spacing;     // game world units
        public int Start;                     // sim tick when the tracer was spawned
        public GameObject Root;
        public readonly LineRenderer[] Dots = new LineRenderer[DotCount];
    }
}
