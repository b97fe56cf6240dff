/*
 * Lets the Inspector edit caustics settings during play. Whenever the edition changes, Update
 * clones the current settings and installs that clone as CausticsConfig.Current, so later
 * Inspector edits to look change the live settings. OnValidate then reinstalls look and raises the
 * change event.
 */
using UnityEngine;

// Slider editor for the water caustics. It pokes CausticsConfig.Current and fires the change
// event itself.
public sealed class CausticsTuner : MonoBehaviour
{
    // Which configuration the panel is editing: the loaded map's.
    [Tooltip("The edition whose look is being edited: the loaded map's. Each edition saves to its own file.")]
    [SerializeField] private string editing;

    [SerializeField] private CausticsConfig.Settings look = new CausticsConfig.Settings();

    private GameEdition? shown;

    private void Update()
    {
        GameEdition edition = CausticsConfig.Edition;
        if (shown == edition) return;

        shown = edition;
        editing = edition.ToString();
        look = CausticsConfig.Current.Clone();
        CausticsConfig.Current = look;
        CausticsConfig.NotifyChanged();
    }

    private void OnValidate()
    {
        // Edits made outside play mode, or before Update has synced to an edition, leave the live
        // configuration alone.
        if (!Application.isPlaying || !shown.HasValue) return;
        CausticsConfig.Current = look;
        CausticsConfig.NotifyChanged();
    }

    [ContextMenu("Save to this edition's caustics file")]
    private void Save()
    {
        CausticsConfig.Save(look);
        Debug.Log($"CausticsTuner: saved {CausticsConfig.FilePath}");
    }

    [ContextMenu("Reload this edition's caustics file")]
    private void Reload()
    {
        look = CausticsConfig.Load() ?? new CausticsConfig.Settings();
        // Reload and reset both reuse OnValidate to install the new settings and notify listeners.
        OnValidate();
    }

    [ContextMenu("Reset to defaults")]
    private void ResetLook()
    {
        look = new CausticsConfig.Settings();
        OnValidate();
    }
}
