using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The electric arcs of an ImpactFx: a few jagged lines from the struck point, jumping to a new
/// path every frame until they die out. A mech that is struck carries them as long as they last.
/// </summary>
public static class ImpactArcs
{
    private const int Joints = 6;

    private sealed class Arc
    {
        public ImpactFx Fx;
        public Vector3 At;
        /// <summary>The struck mech's player, -1 for anything else.</summary>
        public int Player;
        public float Ends;
        public LineRenderer[] Lines;
    }

    private static readonly List<Arc> s_arcs = new List<Arc>();
    private static Runner s_runner;
    private static Material s_material;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_arcs.Clear();
        s_runner = null;
        s_material = null;
    }

    /// <summary>Makes the object that moves and ends the arcs, once per world.</summary>
    public static void Ensure()
    {
        if (s_runner == null)
            s_runner = new GameObject("Impact arcs").AddComponent<Runner>();
    }

    /// <summary>Arcs from p_at (world space), on the mech p_hit belongs to if any.</summary>
    public static void Add(ImpactFx p_fx, Vector3 p_at, CollisionShape p_hit)
    {
        if (p_fx == null)
            return;
        Ensure();
        s_material ??= new Material(Shader.Find("HDRP/Unlit")) { name = "Impact arcs" };
        Arc arc = new Arc { Fx = p_fx, At = p_at, Player = PlayerOf(p_hit), Ends = Time.time + p_fx.Seconds };
        arc.Lines = new LineRenderer[p_fx.Arcs];
        for (int i = 0; i < arc.Lines.Length; i++)
        {
            LineRenderer line = new GameObject("Arc").AddComponent<LineRenderer>();
            line.transform.SetParent(s_runner.transform, false);
            line.sharedMaterial = s_material;
            line.widthMultiplier = 0.05f;
            line.positionCount = Joints + 1;
            arc.Lines[i] = line;
        }
        s_arcs.Add(arc);
        Jump(arc);
    }

    /// <summary>Whether arcs crawl over the player's mech now.</summary>
    public static bool OnMech(int p_player)
    {
        foreach (Arc arc in s_arcs)
            if (arc.Player == p_player && p_player >= 0)
                return true;
        return false;
    }

    private static int PlayerOf(CollisionShape p_hit)
    {
        if (p_hit == null || p_hit.Mesh == null)
            return -1;
        foreach (MechPilot pilot in CombatSession.Mechs)
        {
            Transform model = pilot != null && pilot.Sim.m_player?.m_model != null ? pilot.Sim.m_player.m_model.transform : null;
            if (model != null && p_hit.Mesh.IsChildOf(model))
                return pilot.Sim.m_player.m_index;
        }
        return -1;
    }

    /// <summary>Each line takes a new jagged path out from the struck point.</summary>
    private static void Jump(Arc p_arc)
    {
        foreach (LineRenderer line in p_arc.Lines)
        {
            Vector3 reach = Scatter().normalized * p_arc.Fx.Length;
            Vector3 point = p_arc.At;
            line.SetPosition(0, point);
            for (int joint = 1; joint <= Joints; joint++)
            {
                point = p_arc.At + reach * joint / Joints + Scatter() * (p_arc.Fx.Length * 0.15f);
                line.SetPosition(joint, point);
            }
        }
    }

    /// <summary>A random offset within the unit cube, never zero.</summary>
    private static Vector3 Scatter()
    {
        Vector3 offset = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f));
        return offset.sqrMagnitude > 1e-6f ? offset : Vector3.up;
    }

    private sealed class Runner : MonoBehaviour
    {
        private void Update()
        {
            for (int i = s_arcs.Count - 1; i >= 0; i--)
            {
                Arc arc = s_arcs[i];
                if (Time.time < arc.Ends)
                {
                    Jump(arc);
                    continue;
                }
                foreach (LineRenderer line in arc.Lines)
                    if (line != null)
                        Destroy(line.gameObject);
                s_arcs.RemoveAt(i);
            }
        }

        private void OnDestroy()
        {
            // The arcs' lines went with the world.
            s_arcs.Clear();
            if (s_runner == this)
                s_runner = null;
        }
    }
}
