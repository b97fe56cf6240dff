/*
 * Lets a user fit a hat prefab onto the loaded mech and tune where it sits. OnMechLoaded records
 * the model and its name, and Gui, run on each GUI pass, turns the hat on or off. While a hat
 * exists, Gui reads seven sliders into the position, angle and scale fields and reapplies them.
 * Those fields are not reset when a new mech loads, so it starts from the last tuned placement.
 */
using System.Globalization;
using UnityEngine;

/// <summary>
/// The mech viewer's panel for fitting the hat: put it on the loaded mech's torso, move, turn and
/// size it with sliders, and log the placement for the mech.
/// </summary>
public sealed class SantaHatAuthoring
{
    private const string Prefab = "SantaHat";

    private bool wanted;
    private GameObject model;
    private string mech;
    private Transform hat;
    private Vector3 position = new Vector3(0f, 1.5f, 0f);
    private Vector3 euler;
    private float scale = 1f;

    /// <summary>A mech was loaded: the hat goes on it if the panel asks for one.</summary>
    public void OnMechLoaded(GameObject p_model, string p_name)
    {
        model = p_model;
        mech = p_name;
        // The old hat belonged to the previous model. The reference is dropped so that PutOn's hat
        // != null check doesn't skip the new mech.
        hat = null;
        if (wanted)
            PutOn();
    }

    private void PutOn()
    {
        // The hat != null check means toggling on again never attaches a second hat.
        if (model == null || hat != null)
            return;
        GameObject prefab = Resources.Load<GameObject>(Prefab);
        if (prefab == null)
        {
            Debug.LogWarning("SantaHatAuthoring: no Resources/" + Prefab);
            return;
        }
        hat = SantaHat.Attach(prefab, SantaHat.FindTorso(model, mech), Placement());
    }

    private SantaHat.Placement Placement() => new SantaHat.Placement(position, euler, scale);

    public void Gui()
    {
        bool want = GUILayout.Toggle(wanted, "Santa hat");
        if (want != wanted)
        {
            wanted = want;
            if (wanted)
                PutOn();
            else if (hat != null)
            {
                Object.Destroy(hat.gameObject);
                hat = null;
            }
        }
        if (hat == null)
            return;
        position.x = Slider("x", position.x, -5f, 5f);
        position.y = Slider("y", position.y, -5f, 5f);
        position.z = Slider("z", position.z, -5f, 5f);
        euler.x = Slider("pitch", euler.x, -180f, 180f);
        euler.y = Slider("yaw", euler.y, -180f, 180f);
        euler.z = Slider("roll", euler.z, -180f, 180f);
        scale = Slider("scale", scale, 0.1f, 5f);
        // The placement is reapplied on each pass, so slider moves show at once.
        SantaHat.Apply(hat, Placement());
        // Invariant culture keeps '.' as the decimal point, so the logged line reads as C# float
        // literals.
        if (GUILayout.Button("Log placement"))
            Debug.Log(string.Format(CultureInfo.InvariantCulture,
                "SantaHatAuthoring: {0}: new Placement(new Vector3({1}f, {2}f, {3}f), new Vector3({4}f, {5}f, {6}f), {7}f)",
                mech, position.x, position.y, position.z, euler.x, euler.y, euler.z, scale));
    }

    private static float Slider(string p_label, float p_value, float p_min, float p_max)
    {
        GUILayout.Label(string.Format(CultureInfo.InvariantCulture, "{0} {1:0.00}", p_label, p_value));
        return GUILayout.HorizontalSlider(p_value, p_min, p_max);
    }
}
