using System.Collections.Generic;
using MWImporter.BWD;
using UnityEngine;

/// <summary>Builds a mech model from its loaded BWD: a part for each placed object, under the
/// part its parent id names. The cockpit object (type 160) is left to MechViewer.AddCockpit.</summary>
public sealed class MechLoad : MonoBehaviour
{
	public void Load(string p_bwdName)
	{
		if (!MissionData.bwdContainer.TryGetValue(p_bwdName.ToUpper(), out BWDContainer bwd) || bwd.obj == null)
		{
			Debug.LogWarning("MechLoad: " + p_bwdName + " isn't loaded");
			return;
		}
		GameObject prefab = Resources.Load<GameObject>("Prefabs/MeshLoader");
		List<(BWDObj, Transform)> parts = new List<(BWDObj, Transform)>();
		Dictionary<int, Transform> byId = new Dictionary<int, Transform>();
		foreach (BWDObj o in bwd.obj.Values)
		{
			if ((o.ObjectType & 0xF0) == 160)
				continue;
			GameObject part = Instantiate(prefab);
			part.name = o.Mesh;
			ObjectParams op = part.GetComponent<ObjectParams>();
			op.bwdFile = o.bwdFile;
			op.objID = o.ObjectId;
			op.parentID = o.ParentId;
			op.objPos = o.Position;
			op.blkxPos = Vector3.zero;
			op.parentBWD = "";
			op.scrounge = o.Scrounge;
			parts.Add((o, part.transform));
			byId.TryAdd(o.ObjectId, part.transform);
		}
		// Parents are set once every part exists, since a parent may come after its child.
		foreach ((BWDObj o, Transform part) in parts)
		{
			part.SetParent(o.ParentId > 0 && byId.TryGetValue(o.ParentId, out Transform parent) && parent != part ? parent : transform, false);
			part.localPosition = o.Position;
			part.localEulerAngles = o.Rotation;
			part.GetComponent<ObjectParams>().ownLocalPos = part.localPosition;
		}
	}
}
