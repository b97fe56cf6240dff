/*
 * Init scans the cockpit's renderers for the first material slot whose animated texture has 36
 * frames and a first frame name starting with ZSWLS, caches one material per frame, and shows the
 * frame that matches the simulation's SteeringWheelFrame. After that, LateUpdate clamps that frame
 * to 0 to 35 each frame and swaps the slot's material only when the index changes.
 */
using UnityEngine;

/// <summary>
/// Turns the cockpit steering wheel by swapping in the frame of its 36-frame
/// animated texture that matches the simulation's wheel frame.
/// </summary>
public sealed class I76SteeringWheel : MonoBehaviour
{
    private const int Frames = 36;

    private I76WorldBuilder builder;
    private I76VehicleSim sim;
    private Renderer renderer;
    private int slot;
    private Material first;
    private Material[] frames;
    /// <summary>
    /// The index currently shown; it starts at -1 so the first Show is not skipped as unchanged.
    /// </summary>
    private int shown = -1;

    public void Init(I76WorldBuilder p_builder, GameObject p_cockpit, I76VehicleSim p_sim)
    {
        builder = p_builder;
        sim = p_sim;

        foreach (Renderer r in p_cockpit.GetComponentsInChildren<Renderer>(true))
        {
            Material[] array = r.sharedMaterials;

            for (int i = 0; i < array.Length; i++)
            {
                // The first matching slot wins, and the return below ends the scan.
                if (
                    builder.AnimatedInfo(array[i], out string[] names, out _) &&
                    names.Length == Frames &&
                    names[0].StartsWith("ZSWLS", System.StringComparison.OrdinalIgnoreCase))
                {
                    renderer = r;
                    slot = i;
                    first = array[i];
                    frames = new Material[Frames];

                    for (int f = 0; f < Frames; f++)
                    {
                        frames[f] = builder.TextureFrame(first, f);
                    }

                    // The first frame is clamped like the later ones, since the simulation's frame
                    // may fall outside 0 to 35.
                    Show(Mathf.Clamp(sim.SteeringWheelFrame, 0, Frames - 1));
                    return;
                }
            }
        }
    }

    private void LateUpdate()
    {
        // This does nothing when no wheel slot was found, and skips work while the cockpit is
        // hidden.
        if (renderer == null || sim == null || !renderer.gameObject.activeInHierarchy)
        {
            return;
        }

        Show(Mathf.Clamp(sim.SteeringWheelFrame, 0, Frames - 1));
    }

    private void Show(int p_index)
    {
        // A null frame is skipped, leaving the previous material in place.
        if (p_index == shown || frames[p_index] == null)
        {
            return;
        }

        shown = p_index;

        // The sharedMaterials getter returns a copy, so the slot is changed on that copy and the
        // whole array is assigned back.
        Material[] array = renderer.sharedMaterials;
        array[slot] = frames[p_index];
        renderer.sharedMaterials = array;
    }
}
