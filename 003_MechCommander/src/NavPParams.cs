/// <summary>
/// Defines properties for a NavPoint, used as part of a level objective.
/// </summary>
public class NavPParams : UnityEngine.MonoBehaviour
{
    public UnityEngine.Vector3 coords = UnityEngine.Vector3.zero;
    public int index;
    /// <summary>
    /// -1 means no group is assigned.
    /// </summary>
    public int groupID = -1;
    public int unk0;
    public float startAngle;
    public bool enableTargetByGroup;
    public string targetText = "ERROR Invalid Target Text";
    public int flags;
    public int key;
    /// <summary>
    /// Distance used for the reach and leave checks on the matching nav point.
    /// </summary>
    public float radius;
    public int actionFlags;
    public int unk1;
    public string bwdFile;
}
