using UnityEngine;

/// <summary>
/// Keeps a template object and its children hidden every frame, since renderers added or re-enabled
/// later must be suppressed too.
/// </summary>
public class ClassTemplate : MonoBehaviour
{
	private WorldEntities entities;

	private void LateUpdate()
	{
		Renderer[] componentsInChildren = GetComponentsInChildren<Renderer>(includeInactive: true);
		foreach (Renderer renderer in componentsInChildren)
		{
			renderer.forceRenderingOff = true;
		}
		ShapeBands[] componentsInChildren2 = GetComponentsInChildren<ShapeBands>(includeInactive: true);
		foreach (ShapeBands shapeBands in componentsInChildren2)
		{
			shapeBands.Suppressed = true;
		}
		if (entities == null)
		{
			entities = GetComponentInParent<WorldEntities>();
		}
		// Once the parent's entities are converted the template is no longer needed, so the
		// per-frame work stops.
		if (entities != null && entities.Converted)
		{
			base.enabled = false;
		}
	}
}
