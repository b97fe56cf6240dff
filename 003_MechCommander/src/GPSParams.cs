using MWImporter.BWD;
using UnityEngine;

/// <summary>A unit placed by a GPS record: its faction, and whether it has been inspected.</summary>
public sealed class GPSParams : MonoBehaviour
{
	public BWDStar.Star.Faction faction;
	public bool inspected;
}
