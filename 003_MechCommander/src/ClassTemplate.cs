/*
 * Keeps every renderer and ShapeBands below this object hidden each frame until the parent
 * WorldEntities reports Converted, then disables itself.
 */
using UnityEngine;

public class ClassTemplate : MonoBehaviour
{
	private WorldEntities entities;

	private void LateUpdate()
	{
		foreach (Renderer renderer in GetComponentsInChildren<Renderer>(includeInactive: true))
		{
			renderer.forceRenderingOff = true;
		}
		foreach (ShapeBands shapeBands in GetComponentsInChildren<ShapeBands>(includeInactive: true))
		{
			shapeBands.Suppressed = true;
		}
		if (entities == null)
		{
			entities = GetComponentInParent<WorldEntities>();
		}
		if (entities != null && entities.Converted)
		{
			// Disabling ends the per-frame hiding but leaves the renderers forced off.
			base.enabled = false;
		}
	}
}
