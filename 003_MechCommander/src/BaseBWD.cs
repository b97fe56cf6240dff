using UnityEngine;

/// <summary>The mission's outcome on the Manager object: the debrief file's suffix and the
/// objectives' summary.</summary>
public sealed class BaseBWD : MonoBehaviour
{
	public string deBriefSuffix;
	public string missionStatus;
}
