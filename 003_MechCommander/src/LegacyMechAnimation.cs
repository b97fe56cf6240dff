using Demech2;
using MWImporter;
using UnityEngine;

/// <summary>
/// Walks a mech model built from its chassis .bwd: at Start it gives the model the chassis's
/// motion player and reels, the parts found by their object number.
/// </summary>
public sealed class LegacyMechAnimation : MonoBehaviour
{
    /// <summary>A mech model is named this followed by its chassis .bwd.</summary>
    public const string ModelPrefix = "player ";

    private MechModel model;

    public MotionPlayer Player => model != null ? model.Player : null;

    private void Start()
    {
        PrjFile prj = MWArchive.Instance.Prj;
        string name = gameObject.name.StartsWith(ModelPrefix) ? gameObject.name.Substring(ModelPrefix.Length) : gameObject.name;
        int bwd = prj != null ? MechModel.FindBwd(prj, name) : -1;
        if (bwd < 0)
        {
            Debug.LogWarning("LegacyMechAnimation: no chassis " + name);
            return;
        }
        model = MechModel.AnimateExisting(gameObject, prj, bwd, FindPart);
    }

    private Transform FindPart(int p_id)
    {
        foreach (ObjectParams part in GetComponentsInChildren<ObjectParams>(true))
            if (part.transform != transform && part.objID == p_id)
                return part.transform;
        return null;
    }
}
