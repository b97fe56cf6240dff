using UnityEngine;

/// <summary>The loader prefabs: what Resources gives for them, with the components that make them
/// work added when it lacks them (MechLoader: MechLoad; MeshLoader: ObjectParams and UseMesh).</summary>
public static class LoaderPrefabs
{
	public const string MechLoader = "Prefabs/MechLoader";
	public const string MeshLoader = "Prefabs/MeshLoader";

	public static GameObject Load(string p_path)
	{
		GameObject prefab = Resources.Load<GameObject>(p_path);
		if (prefab == null)
			return null;
		if (p_path == MechLoader && prefab.GetComponent<MechLoad>() == null)
			prefab.AddComponent<MechLoad>();
		if (p_path == MeshLoader && prefab.GetComponent<ObjectParams>() == null)
			prefab.AddComponent<ObjectParams>();
		if (p_path == MeshLoader && prefab.GetComponent<UseMesh>() == null)
			prefab.AddComponent<UseMesh>();
		return prefab;
	}
}
