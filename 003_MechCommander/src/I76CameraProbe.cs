/*
 * Begin attaches a probe to the scene's camera and records starting values: the camera position,
 * the cockpit's pose relative to the camera, the camera-space positions of the cockpit parts named
 * in PartNames, and the simulation step counter. After that, each LateUpdate appends one sample to
 * every list: camera travel and frame time, the motion of each part against the camera, the
 * cockpit's move and turn against the camera, and the number of simulation steps that ran since
 * the previous frame. Once the unscaled clock passes the deadline, Report prints summary
 * statistics through the stored callback and the component destroys itself. Audit runs on its own
 * and only prints which transforms SimInterpolation tracks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Console diagnostic for camera shake while driving. For a few seconds it
/// records, every frame, how far the camera moved, how the cockpit and its
/// named parts moved against the camera, and how many simulation steps ran.
/// </summary>
public sealed class I76CameraProbe : MonoBehaviour
{
    /// <summary>
    /// Keyed by part name and filled only in Begin, for transforms under the cockpit whose names
    /// appear in PartNames.
    /// </summary>
    private Dictionary<string, Transform> parts = new Dictionary<string, Transform>();
    /// <summary>
    /// Each part's camera-space position at the previous frame; LateUpdate subtracts it to get the
    /// per-frame delta stored in partDeltas.
    /// </summary>
    private Dictionary<string, Vector3> lastPart = new Dictionary<string, Vector3>();
    private Dictionary<string, List<Vector3>> partDeltas = new Dictionary<string, List<Vector3>>();
    /// <summary>
    /// The cockpit's per-frame distance and angle against the camera. These lists stay empty when
    /// no cockpit was found, and they grow together so Report can index both with the same i.
    /// </summary>
    private List<float> cabinMoved = new List<float>();
    private List<float> cabinTurned = new List<float>();
    /// <summary>
    /// The probe length in unscaled seconds, so a paused or slowed time scale does not stretch it.
    /// </summary>
    private const float Duration = 4f;
    /// <summary>
    /// Report sends its output to this console callback, which hides MonoBehaviour's static print
    /// inside this class.
    /// </summary>
    private Action<string> print;
    private Camera view;
    private Transform cabin;
    private Vector3 lastLocal;
    private Quaternion lastLocalRotation;
    private float until;
    private Vector3 last;
    private List<float> moved = new List<float>();
    private List<float> times = new List<float>();
    /// <summary>
    /// The value of I76SimClock.Frames at the previous sample; the difference from the current
    /// value is the number of simulation steps that ran during the frame.
    /// </summary>
    private int lastSteps;
    /// <summary>
    /// A histogram of steps per frame mapped to the number of frames with that count; for example,
    /// frames that see 1, 1, 2 and 0 steps give 1:2, 2:1 and 0:1.
    /// </summary>
    private Dictionary<int, int> stepCounts = new Dictionary<int, int>();

    private static readonly string[] PartNames =
        new string[] { "PP51DASH", "PP51BDYM", "PP51RADR", "PP51WEP6", "PP51SYS6", "PP51MIRI", "PP51SWHL" };

    /// <summary>Prints the parent chains of the camera and the cockpit, and
    /// which of their transforms the simulation interpolator tracks.</summary>
    public static void Audit(Action<string> p_print)
    {
        // Unlike Begin, Audit does not fall back to Camera.main; without a scene camera it prints
        // a message and stops.
        I76WorldScene scene = UnityEngine.Object.FindAnyObjectByType<I76WorldScene>();
        Camera camera = scene != null ? scene.View : null;

        if (camera == null)
        {
            p_print("No camera");
            return;
        }

        p_print("Camera chain (tracked by SimInterpolation?):");

        // Walks from the camera up to the root, printing one line per ancestor with its tracking
        // state and local pose.
        for (Transform step = camera.transform; step != null; step = step.parent)
        {
            p_print(
                "  " +
                step.name +
                ": " +
                (SimInterpolation.IsTracked(step) ? "TRACKED" : "not tracked") +
                ", local " +
                step.localPosition.ToString("0.000") +
                " " + step.localEulerAngles.ToString("0.0"));
        }

        Transform cockpit = scene.CockpitSet != null ? scene.CockpitSet.transform : null;

        if (cockpit != null)
        {
            p_print("Cockpit chain:");

            for (Transform step = cockpit; step != null; step = step.parent)
            {
                p_print("  " + step.name + ": " + (SimInterpolation.IsTracked(step) ? "TRACKED" : "not tracked"));
            }
        }

        int trackedCar = 0;
        // The cockpit's parent is taken as the car root, and every transform below it is counted,
        // inactive ones included.
        Transform carRoot = cockpit != null ? cockpit.parent : null;

        if (carRoot != null)
        {
            foreach (Transform child in
                     carRoot.GetComponentsInChildren<Transform>(true))
            {
                if (SimInterpolation.IsTracked(child))
                {
                    trackedCar++;

                    // Only the first 12 tracked names are printed, but the total includes all of
                    // them.
                    if (trackedCar <= 12)
                    {
                        p_print("  tracked under the car: " + child.name);
                    }
                }
            }
        }

        p_print(
            string.Format(
                "{0} transforms tracked under the car. SimLoop alive: {1}",
                trackedCar,
                UnityEngine.Object.FindAnyObjectByType<SimLoop>() != null));
    }

    /// <summary>Starts the probe on the scene's camera.</summary>
    public static void Begin(Action<string> p_print)
    {
        I76WorldScene scene = UnityEngine.Object.FindAnyObjectByType<I76WorldScene>();
        Camera camera = scene != null ? scene.View : Camera.main;

        if (camera == null)
        {
            p_print("No camera");
            return;
        }

        // Because the probe sits on the camera's GameObject, its first sample comes from that
        // camera's next LateUpdate.
        I76CameraProbe probe = camera.gameObject.AddComponent<I76CameraProbe>();
        probe.print = p_print;
        p_print("camera: " + Chain(camera.transform));
        probe.view = camera;
        probe.cabin = scene != null && scene.CockpitSet != null ? scene.CockpitSet.transform : null;

        if (probe.cabin != null)
        {
            // The baselines are taken here so that the first sample measures one frame of relative
            // motion rather than the offset from zero.
            probe.lastLocal = camera.transform.InverseTransformPoint(probe.cabin.position);
            probe.lastLocalRotation = Quaternion.Inverse(camera.transform.rotation) * probe.cabin.rotation;
        }

        probe.until = Time.unscaledTime + Duration;
        probe.last = camera.transform.position;
        probe.lastSteps = I76SimClock.Frames;

        if (probe.cabin != null)
        {
            foreach (Transform t in
                     probe.cabin.GetComponentsInChildren<Transform>(true))
            {
                // Only the first transform found with a given name is probed; later transforms
                // with the same name are skipped.
                if (Array.IndexOf(PartNames, t.name) >= 0 && !probe.parts.ContainsKey(t.name))
                {
                    probe.parts[t.name] = t;
                    probe.lastPart[t.name] = camera.transform.InverseTransformPoint(t.position);
                    probe.partDeltas[t.name] = new List<Vector3>();
                    p_print(t.name + ": " + Chain(t));
                }
            }
        }

        p_print(string.Format("Probing '{0}' for {1:0} s: close the console and drive", camera.name, Duration));
    }

    /// <summary>
    /// Builds the slash-separated path from the root down to t; for example, Cockpit under Car
    /// under Root gives Root/Car/Cockpit.
    /// </summary>
    private static string Chain(Transform t)
    {
        string s = t.name;
        for (Transform p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
        return s;
    }

    private void LateUpdate()
    {
        // Camera travel since the previous frame, paired by index with the frame time in times.
        moved.Add((view.transform.position - last).magnitude);
        times.Add(Time.unscaledDeltaTime);
        last = view.transform.position;

        foreach (KeyValuePair <string, Transform> p in parts)
        {
            // Working in camera space cancels the motion the part shares with the camera, leaving
            // only their relative movement.
            Vector3 here = view.transform.InverseTransformPoint(p.Value.position);
            partDeltas[p.Key].Add(here - lastPart[p.Key]);
            lastPart[p.Key] = here;
        }
        if (cabin != null)
        {
            Vector3 here = view.transform.InverseTransformPoint(cabin.position);
            // The cockpit's rotation relative to the camera; Quaternion.Angle between successive
            // values gives the per-frame relative turn in degrees.
            Quaternion turned = Quaternion.Inverse(view.transform.rotation) * cabin.rotation;
            cabinMoved.Add((here - lastLocal).magnitude);
            cabinTurned.Add(Quaternion.Angle(turned, lastLocalRotation));
            lastLocal = here;
            lastLocalRotation = turned;
        }

        int steps = I76SimClock.Frames - lastSteps;
        lastSteps = I76SimClock.Frames;
        int seen;
        stepCounts[steps] = stepCounts.TryGetValue(steps, out seen) ? seen + 1 : 1;

        // The final frame is still sampled before Report runs; Destroy removes the component only
        // after the current frame.
        if (Time.unscaledTime < until) return;

        Report();
        UnityEngine.Object.Destroy(this);
    }

    private void Report()
    {
        int n = moved.Count;
        // With fewer than ten samples, no statistics are printed.
        if (n < 10) { print("Too few frames"); return; }

        double total = 0;
        double worst = 0;
        double speed = 0;
        int stillFrames = 0;

        for (int i = 0; i < n; i++)
        {
            total += times[i];
            worst = Math.Max(worst, times[i]);
            // Speed is distance divided by frame time, with the time floored at 0.1 ms so that a
            // zero delta cannot divide by zero.
            speed += moved[i] / Math.Max(times[i], 0.0001f);
            if (moved[i] < 0.00001f) stillFrames++;
        }

        // The mean is the average of the per-frame speeds, not total distance over total time;
        // spread then becomes their standard deviation.
        double mean = speed / n;
        double spread = 0;

        for (int i = 0; i < n; i++)
        {
            double v = moved[i] / Math.Max(times[i], 0.0001f) - mean;
            spread += v * v;
        }

        string steps = "";
        foreach (KeyValuePair<int, int> pair in stepCounts)
        {
            steps += string.Format(" {0}:{1}", pair.Key, pair.Value);
        }

        // The frame rate is sample count over summed unscaled time; for example, 240 frames over
        // 4.0 s gives 60.0 fps.
        print(
            string.Format(
                "{0} frames, {1:0.0} fps, worst {2:0} ms; camera speed {3:0.00} m/s, spread {4:0.00}; still frames {5}; sim steps per frame (steps:frames){6}",
                n,
                n / total,
                worst * 1000.0,
                mean,
                Math.Sqrt(spread / n),
                stillFrames,
                steps));

        // The rows cover up to 60 frames starting at the middle of the probe; for example, n = 240
        // gives frames 120 to 179.
        int start = n / 2;
        List<string> rows = new List<string>();

        for (int i = start; i < Math.Min(n, start + 60); i++)
        {
            rows.Add(
                string.Format("{0:0.0}ms/{1:0.0}", times[i] * 1000.0, moved[i] / Math.Max(times[i], 0.0001f)));
        }

        foreach (KeyValuePair<string, List<Vector3>> pair in partDeltas)
        {
            double ax = 0, ay = 0, az = 0, mx = 0, my = 0, mz = 0;

            foreach (Vector3 d in pair.Value)
            {
                ax += Math.Abs(d.x);
                ay += Math.Abs(d.y);
                az += Math.Abs(d.z);
                mx = Math.Max(mx, Math.Abs(d.x));
                my = Math.Max(my, Math.Abs(d.y));
                mz = Math.Max(mz, Math.Abs(d.z));
            }

            // The count is floored at 1 so that an empty list cannot divide by zero; the sums are
            // multiplied by 1000 to match the mm label.
            int c = Math.Max(1, pair.Value.Count);
            print(
                string.Format(
                    "{0}: mean move x {1:0.00} y {2:0.00} z {3:0.00} mm; worst x {4:0.0} y {5:0.0} z {6:0.0}",
                    pair.Key,
                    ax / c * 1000.0,
                    ay / c * 1000.0,
                    az / c * 1000.0,
                    mx * 1000.0,
                    my * 1000.0,
                    mz * 1000.0));
        }

        // This is skipped when no cockpit was found, since the cabin lists are then empty.
        if (cabinMoved.Count > 0)
        {
            double dis = 0, tot = 0, dm = 0, dr = 0;

            for (int i = 0; i < cabinMoved.Count; i++)
            {
                dis += cabinMoved[i];
                tot += cabinTurned[i];
                dm = Math.Max(dm, cabinMoved[i]);
                dr = Math.Max(dr, cabinTurned[i]);
            }

            print(
                string.Format(
                    "Cabin against the camera per frame: moves {0:0.00} mm (worst {1:0.0}), turns {2:0.000} deg (worst {3:0.00})",
                    dis / cabinMoved.Count * 1000.0,
                    dm * 1000.0,
                    tot / cabinTurned.Count,
                    dr));
        }

        // The per-frame rows go to the Unity log rather than to the console callback.
        UnityEngine.Debug.Log("I76CameraProbe frame ms / speed m/s: " + string.Join(" ", rows));
    }
}
