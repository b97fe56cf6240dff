using UnityEngine;

/// <summary>Which source a built object's assets come from: marked on an object, found from any
/// object below it; the world's where nothing is marked.</summary>
public static class AssetScope
{
	public sealed class Marker : MonoBehaviour
	{
		public AssetSource Source;
	}

	public static void Mark(GameObject p_object, AssetSource p_source)
	{
		Marker marker = p_object.GetComponent<Marker>();
		if (marker == null)
			marker = p_object.AddComponent<Marker>();
		marker.Source = p_source;
	}

	public static AssetSource For(Transform p_transform)
	{
		for (Transform t = p_transform; t != null; t = t.parent)
		{
			Marker marker = t.GetComponent<Marker>();
			if (marker != null && marker.Source != null)
				return marker.Source;
		}
		return AssetSource.World;
	}
}
