using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Drives the two gun lamps in the cockpit. Each is a 12-frame animated texture
/// whose frames are swapped in as materials. A lamp rises while the pilot looks
/// toward it, drops when the look leaves, and plays a descent when its gun fires.
/// </summary>
public sealed class I76GunLamps : MonoBehaviour
{
    /// <summary>One animated lamp surface and its frame materials.</summary>
    private sealed class Lamp
    {
        public Renderer Renderer;
        public int Slot;
        public Material[] Frames;

        /// <summary>1 while a shot's descent is running.</summary>
        public int Firing;

        /// <summary>The step within the row; -1 just after a shot.</summary>
        public int Frame;

        /// <summary>The step the frame walks toward.</summary>
        public int Target;

        /// <summary>0 for the resting row, 1 while a shot's row plays.</summary>
        public int Row;

        /// <summary>The frame last shown, so a surface only changes material when its frame does.</summary>
        public int Shown = -1;

        /// <summary>When the next step lands.</summary>
        public float Next;
    }

    private readonly Lamp[] lamps = new Lamp[2];
    private I76CockpitLook look;
    private I76WorldBuilder builder;
    private I76Combat player;

    /// <summary>Seconds per animation step.</summary>
    private const float StepTime = 0.1f;

    /// <summary>Frames per row: twelve frames in two rows.</summary>
    private const int Columns = 6;

    public void Init(I76WorldBuilder p_builder, GameObject p_cockpit, I76CockpitLook p_look, I76Combat p_player)
    {
        builder = p_builder;
        look = p_look;
        player = p_player;

        var found = new List<(Lamp, float)>();

        foreach (Renderer renderer in p_cockpit.GetComponentsInChildren<Renderer>(true))
        {
            Material[] array = renderer.sharedMaterials;

            for (int slot = 0; slot < array.Length; slot++)
            {
                // Only 12-frame animated textures whose first frame name starts with a lamp prefix
                // are lamps.
                if (!builder.AnimatedInfo(array[slot], out string[] names, out bool loop) || names.Length != 12)
                {
                    continue;
                }

                if (!(names[0].StartsWith("ZHL45", System.StringComparison.OrdinalIgnoreCase) || names[0].StartsWith("ZHR45", System.StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var lamp = new Lamp { Renderer = renderer, Slot = slot, Frames = new Material[names.Length] };

                for (int i = 0; i < names.Length; i++)
                {
                    lamp.Frames[i] = builder.TextureFrame(array[slot], i);
                }

                // By default lamps are ordered by their sideways position in the cockpit.
                float offset = p_cockpit.transform.InverseTransformPoint(renderer.bounds.center).x;

                for (Transform t = renderer.transform; t != null && t != p_cockpit.transform; t = t.parent)
                {
                    if (t.name.EndsWith("GUNR", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // A parent named for a gun side overrides the position, putting GUNR first
                        // and GUNL last.
                        offset = float.MaxValue;
                        break;
                    }

                    if (t.name.EndsWith("GUNL", System.StringComparison.OrdinalIgnoreCase))
                    {
                        offset = float.MinValue;
                        break;
                    }
                }

                found.Add((lamp, offset));
            }
        }

        // Anything other than exactly two lamps leaves both slots empty, and Update then does
        // nothing.
        if (found.Count != 2)
        {
            return;
        }

        // Highest offset first: a lamp under GUNR leads.
        found.Sort((a, b) => b.Item2.CompareTo(a.Item2));
        lamps[0] = found[0].Item1;
        lamps[1] = found[1].Item1;

        foreach (Lamp lamp in lamps)
        {
            lamp.Next = Time.time;
        }

        Show(lamps[0]);
        Show(lamps[1]);

        if (player != null)
        {
            // Unhooked in OnDestroy so a destroyed cockpit no longer receives shots.
            player.HandgunFired += Fire;
        }
    }

    private void OnDestroy()
    {
        if (player != null)
        {
            player.HandgunFired -= Fire;
        }
    }

    /// <summary>
    /// Starts a fired lamp's descent: sub-weapon 1 fires the first lamp, any
    /// other the second.
    /// </summary>
    private void Fire(int p_sub)
    {
        // Fire can arrive before lamps are found, so an empty slot is ignored.
        Lamp lamp = lamps[p_sub == 1 ? 0 : 1];

        if (lamp == null || lamp.Firing != 0)
        {
            return;
        }

        // A fire while one is already running does nothing.
        lamp.Firing = 1;
        lamp.Row = 1;
        // Starting at -1 with target 2 gives three steps; Show clamps -1 to the row's first frame.
        lamp.Frame = -1;
        lamp.Target = 2;

        // The first step is immediate.
        lamp.Next = Time.time - StepTime;
        Show(lamp);
    }

    private static bool Down(Lamp p_lamp)
    {
        return p_lamp.Firing != 1 && p_lamp.Row == 0 && p_lamp.Frame == 0 && p_lamp.Target == 0;
    }

    private static bool Ready(Lamp p_lamp)
    {
        // Ready is the resting row at its last frame with nothing pending.
        return p_lamp.Firing != 1 && p_lamp.Row == 0 && p_lamp.Frame == Columns - 1 && p_lamp.Target == Columns - 1;
    }

    public bool BothDown
    {
        get
        {
            return lamps[0] != null && lamps[1] != null && Down(lamps[0]) && Down(lamps[1]);
        }
    }

    private void Update()
    {
        // Without the cockpit there are no lamps.
        if (lamps[0] == null || lamps[0].Renderer == null)
        {
            return;
        }

        // Yaw is in radians: about 58 degrees to one side and 53 degrees to the other.
        Look(lamps[0], look.State == 4 && look.Yaw > 1.0122f);
        Look(lamps[1], look.State == 0 && look.Yaw < -0.925f);

        foreach (Lamp lamp in lamps)
        {
            Step(lamp);
        }
    }

    /// <summary>
    /// Raises a lamp that is not firing while it is looked at, and lowers a
    /// ready lamp once the look leaves.
    /// </summary>
    private static void Look(Lamp p_lamp, bool p_raised)
    {
        if (p_raised)
        {
            if (!Ready(p_lamp) && p_lamp.Firing == 0)
            {
                p_lamp.Target = Columns - 1;
                p_lamp.Row = 0;
            }
        }
        else if (Ready(p_lamp))
        {
            p_lamp.Target = 0;
        }
    }

    private void Step(Lamp p_lamp)
    {
        // Step times are kept on a fixed 0.1 s grid, so several steps can land in one long frame.
        if (Time.time <= p_lamp.Next)
        {
            return;
        }

        // A stall does not replay the backlog.
        if (p_lamp.Next < Time.time - 1f)
        {
            p_lamp.Next = Time.time - StepTime;
        }

        for (; p_lamp.Next <= Time.time; p_lamp.Next += StepTime)
        {
            if (p_lamp.Target < p_lamp.Frame)
            {
                if (p_lamp.Frame > 0)
                {
                    p_lamp.Frame--;
                }
            }
            else if (p_lamp.Target > p_lamp.Frame && p_lamp.Frame < Columns)
            {
                p_lamp.Frame++;
            }
        }

        // The resting row ends on its last frame.
        if (p_lamp.Row == 0 && p_lamp.Frame > Columns - 1)
        {
            p_lamp.Frame = Columns - 1;
        }

        // A shot's row is done once it reaches its target: back to the ready lamp.
        if (p_lamp.Row == 1 && p_lamp.Target <= p_lamp.Frame)
        {
            p_lamp.Row = 0;
            p_lamp.Firing = 0;
            p_lamp.Frame = Columns - 1;
            p_lamp.Target = Columns - 1;
        }

        Show(p_lamp);
    }

    private void Show(Lamp p_lamp)
    {
        // Row 1 starts at frame 6; the index is kept inside the twelve frames whatever Frame
        // holds.
        int index = Mathf.Clamp(p_lamp.Row * Columns + Mathf.Max(0, p_lamp.Frame), 0, 11);

        if (index == p_lamp.Shown || p_lamp.Frames[index] == null)
        {
            return;
        }

        p_lamp.Shown = index;

        // The material array is a copy, so it must be assigned back for the change to show.
        Material[] array = p_lamp.Renderer.sharedMaterials;
        array[p_lamp.Slot] = p_lamp.Frames[index];
        p_lamp.Renderer.sharedMaterials = array;
    }
}
