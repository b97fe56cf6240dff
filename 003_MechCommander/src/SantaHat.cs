/*
 * Places a hat model on a mech model. FindTorso picks the parent transform, Attach instantiates
 * the prefab under it and swaps its materials, and Apply sets local position, rotation and uniform
 * scale from a Placement. FindTorso looks up the BWD container by upper-cased name and, for each
 * part with bodyPart 2, searches the model's ObjectParams, inactive ones included, for a matching
 * objID. The first match wins, and the model root is the fallback.
 */
using MWImporter.BWD;
using UnityEngine;

// Attaches a hat prefab under the torso of a mech model, giving its
// materials HDRP/Lit replacements.
public static class SantaHat
{
    public static Transform FindTorso(GameObject p_model, string p_bwdName)
    {
        if (MissionData.bwdContainer.TryGetValue(p_bwdName.ToUpper(), out BWDContainer container))
        {
            foreach (BWDPofo part in container.pofo.Values)
            {
                if (part.bodyPart != 2)
                {
                    continue;
                }

                foreach (ObjectParams op in p_model.GetComponentsInChildren<ObjectParams>(true))
                {
                    if (op.objID == part.objNum)
                    {
                        return op.transform;
                    }
                }
            }
        }

        return p_model.transform;
    }

    public static Transform Attach(GameObject p_prefab, Transform p_torso, Placement p_placement)
    {
        // Passing false keeps the prefab's local values relative to the torso; Apply overwrites
        // them right after.
        GameObject hat = Object.Instantiate(p_prefab, p_torso, false);
        hat.name = "Santa Hat";

        foreach (Renderer renderer in hat.GetComponentsInChildren<Renderer>(true))
        {
            // sharedMaterials returns a copy of the array, so the edited array is assigned back.
            // Each entry becomes a new HDRP/Lit material that keeps the old name and main texture.
            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                var replacement = new Material(Shader.Find("HDRP/Lit")) { name = materials[i].name };
                replacement.SetTexture("_BaseColorMap", materials[i].mainTexture);
                replacement.SetFloat("_Smoothness", 0.15f);
                materials[i] = replacement;
            }

            renderer.sharedMaterials = materials;
        }

        Apply(hat.transform, p_placement);
        return hat.transform;
    }

    public static void Apply(Transform p_hat, Placement p_placement)
    {
        p_hat.localPosition = p_placement.Position;
        p_hat.localRotation = Quaternion.Euler(p_placement.Euler);
        // Placement.Scale is one float applied to all three axes.
        p_hat.localScale = Vector3.one * p_placement.Scale;
    }

    public readonly struct Placement
    {
        public readonly Vector3 Position;
        public readonly Vector3 Euler;
        public readonly float Scale;

        public Placement(Vector3 p_position, Vector3 p_euler, float p_scale)
        {
            Position = p_position;
            Euler = p_euler;
            Scale = p_scale;
        }
    }
}
