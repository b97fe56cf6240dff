using UnityEngine;

/// <summary>A game thing placed by a GT record, and whether it has been inspected.</summary>
public sealed class GameThingParams : MonoBehaviour
{
	public bool inspected;
}
