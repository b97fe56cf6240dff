using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

// The equipped weapons' models at their hardpoints, each optionally tied to
// the weapon that aims it.
public sealed class I76WeaponModels : MonoBehaviour
{
    private readonly List<(GameObject model, I76Weapon weapon)> models =
        new List<(GameObject, I76Weapon)>();

    public void Add(GameObject p_model, I76Weapon p_weapon = null)
    {
        models.Add((p_model, p_weapon));
    }

    public void Hide(bool p_hidden)
    {
        foreach ((GameObject model, I76Weapon _) in models)
        {
            if (model != null)
            {
                model.SetActive(!p_hidden);
            }
        }
    }

    // One of the not-yet-taken models, chosen by uniform random; null once
    // none remain. The taken entry is cleared from the list.
    public GameObject TakeRandom()
    {
        var candidates = new List<int>();
        for (int i = 0; i < models.Count; i++)
        {
            if (models[i].model != null)
            {
                candidates.Add(i);
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        int which = candidates[Random.Range(0, candidates.Count)];
        GameObject chosen = models[which].model;
        models[which] = (null, null);

        return chosen;
    }

    // Turret models follow their weapon's pose.
    private void LateUpdate()
    {
        foreach ((GameObject model, I76Weapon weapon) in models)
        {
            // Only turret-mounted models are re-posed. Others keep the rotation they were given
            // when mounted.
            if (model != null && weapon != null && weapon.MountClass == I76Weapon.TurretMount)
            {
                model.transform.localRotation = weapon.Pose;
            }
        }
    }
}
