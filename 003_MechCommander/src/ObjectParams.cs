using UnityEngine;

/// <summary>The BWD object a built part stands for.</summary>
public sealed class ObjectParams : MonoBehaviour
{
	public string bwdFile;
	public int objID;
	public int parentID;
	public Vector3 objPos;
	public Vector3 blkxPos;
	public Vector3 ownLocalPos;
	public string parentBWD;
	public int scrounge;
}
