/*
 * Exposes the BWD load state through static properties. Each getter and setter forwards to
 * whichever BwdLoadState is current at the moment of access. Shell code that stages mission data
 * and gameplay code that reads it therefore share one object without either holding a reference to
 * it.
 */
using System.Collections.Generic;
using UnityEngine;
using MWImporter.BWD;

/// <summary>
/// Mission data staged by the shell and consumed by gameplay: a view onto the
/// current BWD load state.
/// </summary>
public static class MissionData
{
	/// <summary>
	/// Evaluated on every access and never cached. If BwdLoadState.Current is replaced, every
	/// property below reads and writes the new state, while a dictionary fetched before the swap
	/// still refers to the old one.
	/// </summary>
	private static BwdLoadState State => BwdLoadState.Current;

	/// <summary>
	/// Each setter assigns to the current state's member of the same name, replacing what it held
	/// rather than merging into it.
	/// </summary>
	public static Color[] pal { get => State.pal; set => State.pal = value; }
	public static Dictionary<string, BWDContainer> bwdContainer { get => State.bwdContainer; set => State.bwdContainer = value; }
	public static BWDBlockTransform transform { get => State.transform; set => State.transform = value; }
	public static Dictionary<int, BWDBlockTransform> transforms { get => State.transforms; set => State.transforms = value; }
	public static Dictionary<int, BWDBlk> blocks { get => State.blocks; set => State.blocks = value; }
	public static Dictionary<int, BWDObj> objects { get => State.objects; set => State.objects = value; }
	public static Dictionary<int, BWDGt> gameThings { get => State.gameThings; set => State.gameThings = value; }
	public static Dictionary<int, BWDGp> gamePieces { get => State.gamePieces; set => State.gamePieces = value; }
	public static Dictionary<int, BWDGPS> GPSs { get => State.GPSs; set => State.GPSs = value; }
	public static Dictionary<int, BWDMtbl> missionTables { get => State.missionTables; set => State.missionTables = value; }
	public static Dictionary<int, BWDMtbl.MissionObjective> objectives { get => State.objectives; set => State.objectives = value; }
	public static Dictionary<int, BWDNavP> navPs { get => State.navPs; set => State.navPs = value; }
	public static Dictionary<int, BWDStar> stars { get => State.stars; set => State.stars = value; }
	public static Dictionary<int, BWDPtbl> paths { get => State.paths; set => State.paths = value; }
	public static Dictionary<int, BWDTsk> tasks { get => State.tasks; set => State.tasks = value; }
	public static bool active { get => State.active; set => State.active = value; }
	public static int index { get => State.index; set => State.index = value; }
	public static string parentBWD { get => State.parentBWD; set => State.parentBWD = value; }
	public static string palette { get => State.palette; set => State.palette = value; }

	/// <summary>
	/// Forwards to the current state; what gets cleared is decided by BwdLoadState.Reset, not here.
	/// </summary>
	public static void Reset() => State.Reset();
}
