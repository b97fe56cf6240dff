using MWImporter;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Demech2;
using UnityEngine;

/// <summary>
/// Builds the playable world of a mission: scenery textures from the included scenarios, the world
/// itself with its mission on, day/night and weather.
/// </summary>
public static class WorldBuilder
{
	/// <summary>
	/// Builds a mission synchronously, draining <see cref="BuildSteps"/>.
	/// </summary>
	public static SceneModel Build(string p_mission, int p_phase, SceneLoad p_textures, WorldEnvironment p_environment,
		string p_playerFormation = null, string p_otherFormation = null)
	{
		SceneModel world = null;
		LoadSteps.Drain(BuildSteps(p_mission, p_phase, p_textures, p_environment,
			p_w => { world = p_w; }, null, p_playerFormation, p_otherFormation));
		return world;
	}

	/// <summary>
	/// <see cref="Build"/> in pieces a coroutine yields in between. Off the main thread only the
	/// mission's include tree is read; should that fail, it is read again on the main thread.
	/// </summary>
	public static IEnumerator BuildSteps(string p_mission, int p_phase, SceneLoad p_textures, WorldEnvironment p_environment,
		Action<SceneModel> p_built, Action<string> p_status,
		string p_playerFormation = null, string p_otherFormation = null)
	{
		p_status?.Invoke("Reading mission");
		if (MWArchive.Instance.Prj == null)
			MWArchive.Instance.Open(GameFiles.Prj);
		MechViewer.ResetLegacyState(p_textures);
		AssetSource source = AssetSource.World;
		PrjFile prj = source.Prj;
		yield return Resources.UnloadUnusedAssets();
		FaceColorCycler.Cycled.Clear();
		SimLoop.Ensure();
		SimLoop.DetachedTasks.Clear();
		string name = StripExtension(p_mission);
		bool mercs = source.Game == MechWarriorGame.Mercenaries;
		int phase = p_phase;
		Func<List<int>> readTree = () =>
		{
			// A name that starts with a digit and parses as a number is taken as a resource id;
			// anything else, such as "12ab", is looked up by name.
			int id = name.Length > 0 && char.IsDigit(name[0]) && int.TryParse(name, out int parsed) ? parsed : PrjCache.FindResourceIdByName(prj, 14, name);
			List<int> list = mercs ? MercsIncludes(prj, name)
				: id >= 0 ? BwdStream.Includes(prj, id) : new List<int>();
			// Writes the captured phase from the worker thread; if the read faults, phase goes
			// back to p_phase below.
			if (phase < 0) phase = FindTimeOfDay(prj, list);
			return list;
		};
		Task<List<int>> reading = Task.Run(readTree);
		// The continuation swallows the task's exception, so the fault is checked through
		// IsFaulted and not rethrown across the yield.
		yield return reading.ContinueWith(_ => { });
		if (reading.IsFaulted)
		{
			Debug.LogWarning("WorldBuilder: " + name + "'s tree read on the main thread: "
				+ reading.Exception.GetBaseException().Message);
			phase = p_phase;
		}
		List<int> tree = reading.IsFaulted ? readTree() : reading.Result;
		string prefix = name.Length >= 4 ? name.Substring(0, 4) : name;
		// With the simulated sun, phases 0 to 3 all share palette slot 1.
		int paletteSlot = GraphicsConfig.Current.simulateSun && phase < 4 ? 1 : phase;
		p_status?.Invoke("Loading textures");
		yield return LoadSteps.NextFrame;
		yield return ScenarioTextures.Load(prj, tree, prefix, p_textures, WorldEnvironment.PhasePalettes[paletteSlot], null);
		MWImporter.PrjFile cockpitPrj = prj;
		List<int> cockpitTree = tree;
		if (AssetSource.Split)
		{
			p_status?.Invoke("Loading mech textures");
			yield return LoadSteps.NextFrame;
			AssetSource local = AssetSource.Local;
			cockpitPrj = local.Prj;
			string cockpitName = LocalScenario(cockpitPrj, prefix);
			cockpitTree = cockpitName != null ? LocalTree(cockpitPrj, cockpitName) : new List<int>();
			local.Textures = LocalHolder();
			yield return ScenarioTextures.Load(cockpitPrj, cockpitTree,
				cockpitName != null ? (cockpitName.Length >= 4 ? cockpitName.Substring(0, 4) : cockpitName) : prefix,
				local.Textures, WorldEnvironment.PhasePalettes[paletteSlot], local);
		}
		HudArt.LoadPalette(cockpitPrj, cockpitTree, (int)WorldEnvironment.PhasePalettes[paletteSlot]);
		FlashPlane.SetPalettes(cockpitPrj, cockpitTree, (int)WorldEnvironment.PhasePalettes[paletteSlot]);
		p_status?.Invoke("Building world");
		yield return LoadSteps.NextFrame;
		GameObject root = new GameObject("World " + name);
		// Has to run before the world loads, so that shape and effect state from an earlier world
		// is cleared and the generation moves on.
		WorldEntities.Prepare();
		SceneModel world = null;
		yield return SceneModel.LoadWorldSteps(prj, name, root, w => { world = w; }, () =>
		{
			p_status?.Invoke("Placing structures");
		}, p_playerFormation, p_otherFormation);
		p_status?.Invoke("Setting up environment");
		yield return LoadSteps.NextFrame;
		WorldEntities.Attach(world).DoubleSided = UnderwaterCaustics.IsUnderwaterStrike(prefix);
		SoccerArena.Prepare(world, prefix);
		// A gravity of zero in the settings means the default, 65536.
		Demech2.Debris.SetGravity(world.Settings.Gravity != 0 ? world.Settings.Gravity : 65536);
		if (p_environment != null)
			p_environment.Apply(world, phase, p_textures, prefix);
		foreach (string p in world.Problems)
			Debug.LogWarning("WorldBuilder: " + name + ": " + p);
		p_built(world);
	}

	private static string LocalScenario(PrjFile p_prj, string p_prefix)
	{
		// The local archive is tried first with the mission's own four-character prefix, then with
		// each net map code, and finally with its first listed scenario.
		if (PrjCache.FindResourceIdByName(p_prj, 14, p_prefix + "SCN1") >= 0)
			return p_prefix + "SCN1";
		foreach (NetMaps.Map map in NetMaps.Load(p_prj))
			if (PrjCache.FindResourceIdByName(p_prj, 14, map.Code + "SCN1") >= 0)
				return map.Code + "SCN1";
		List<KeyValuePair<string, int>> scenarios = SceneModel.ListScenarios(p_prj);
		return scenarios.Count > 0 ? StripExtension(scenarios[0].Key) : null;
	}

	private static List<int> LocalTree(PrjFile p_prj, string p_name)
	{
		return Tree(p_prj, p_name, MechWarriorGames.Current);
	}

	/// <summary>A scenario's include tree by game and file name: Mercenaries follows its
	/// includes by name, the other games by resource id.</summary>
	public static List<int> Tree(PrjFile p_prj, string p_name, MechWarriorGame p_game)
	{
		if (p_game == MechWarriorGame.Mercenaries)
			return MercsIncludes(p_prj, p_name);
		int id = PrjCache.FindResourceIdByName(p_prj, 14, p_name);
		return id < 0 ? new List<int>() : BwdStream.Includes(p_prj, id);
	}

	private static SceneLoad LocalHolder()
	{
		GameObject go = new GameObject("LocalTextures");
		// Left inactive so the holder only carries textures and does nothing itself.
		go.SetActive(false);
		return go.AddComponent<SceneLoad>();
	}

	private static List<int> MercsIncludes(PrjFile p_prj, string p_root)
	{
		List<int> order = new List<int>();
		AddMercsInclude(p_prj, -1, p_root, order, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
		return order;
	}

	// Walks the INCL records depth first; an include the archive lacks is read as a loose file.
	private static void AddMercsInclude(MWImporter.PrjFile p_prj, int p_id, string p_name,
		List<int> p_order, HashSet<string> p_loose)
	{
		if (NetHandoff.StarName(p_name) != null)
			return;
		// An id of -1 or -2 means a name-based reference. -2 keeps its id when the name is not in
		// the archive; -1 takes on the lookup result even when that is -1.
		if (p_id == -1 || p_id == -2)
			if (!string.IsNullOrEmpty(p_name))
			{
				int byName = PrjCache.FindResourceIdByName(p_prj, 14, p_name);
				if (byName != -1 || p_id == -1)
					p_id = byName;
			}
		List<BwdRecord> records;
		if (p_id >= 0)
		{
			// Visiting an id only once keeps the tree free of duplicates and stops include cycles;
			// loose files are guarded by p_loose in the same way.
			if (p_order.Contains(p_id))
				return;
			p_order.Add(p_id);
			records = BwdStream.Read(p_prj, p_id);
		}
		else
		{
			if (string.IsNullOrEmpty(p_name) || !p_loose.Add(p_name))
				return;
			records = BwdStream.Read(SceneModel.ReadLooseBwd(p_name, AssetSource.Of(p_prj)));
		}
		foreach (BwdRecord record in records)
			if (record.Tag == "INCL")
			{
				BwdResourceRef include = record.Ref(8);
				AddMercsInclude(p_prj, include.Id, include.Name, p_order, p_loose);
			}
	}

	/// <summary>
	/// The phase from the first INIT record in the tree, its value at offset 16; day (1) when none.
	/// </summary>
	private static int FindTimeOfDay(PrjFile p_prj, List<int> p_tree)
	{
		foreach (int id in p_tree)
			foreach (BwdRecord record in BwdStream.Read(p_prj, id))
				if (record.Tag == "INIT")
					return PhaseOf(record.S32(16));
		return 1;
	}

	public static int ClockSeconds(int p_now)
	{
		// Values 0 to 3 are phase numbers already; other values go through SunSimulation.Seconds.
		return p_now >= 0 && p_now <= 3 ? SunSimulation.PhaseStart(p_now) : SunSimulation.Seconds(p_now);
	}

	public static int PhaseOf(int p_now)
	{
		int s = ClockSeconds(p_now);
		int[] starts = { 5 * 3600, 7 * 3600, 17 * 3600, 19 * 3600 };
		// Times before 05:00 wrap to phase 3, the last one. Example: 06:00 is phase 0, 12:00 is
		// phase 1.
		int phase = 3;
		for (int i = 0; i <= 3; i++)
			if (starts[i] <= s)
				phase = i;
		return phase;
	}

	/// <summary>
	/// The mission file name followed by options: <c>/B=name</c> for the backdrop, <c>/G=</c>
	/// for the shape, <c>/OF=</c> and <c>/OE=</c> for the two formations. Defaults to <c>s.$</c>.
	/// </summary>
	public static void ParseCommandLine(string p_cmdLine, out string p_mission, out string p_playerFormation, out string p_otherFormation)
	{
		ParseCommandLine(p_cmdLine, out p_mission, out p_playerFormation, out p_otherFormation, out _, out _);
	}

	/// <summary>
	/// Parses the command line; tokens split on spaces and commas, options start with / or -.
	/// </summary>
	public static void ParseCommandLine(string p_cmdLine, out string p_mission, out string p_playerFormation, out string p_otherFormation,
		out string p_backdrop, out string p_shape)
	{
		p_mission = "s.$";
		p_playerFormation = p_otherFormation = p_backdrop = p_shape = null;
		foreach (string token in (p_cmdLine ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
		{
			if (token[0] == '/' || token[0] == '-')
			{
				char mark = token.Length > 1 ? char.ToUpper(token[1]) : '\0';
				int eq = token.IndexOf('=');
				if (mark == 'B' && eq >= 0)
					p_backdrop = token.Substring(eq + 1);
				else if (mark == 'G' && eq >= 0)
					p_shape = token.Substring(eq + 1);
				else if (token.Length > 3 && mark == 'O' && token[3] == '=')
				{
					char side = char.ToUpper(token[2]);
					if (side == 'F') p_playerFormation = token.Substring(4);
					else if (side == 'E') p_otherFormation = token.Substring(4);
				}
				continue;
			}
			p_mission = token;
		}
	}

	private static string StripExtension(string p_name)
	{
		// Cuts at the first dot, so "a.b.c" becomes "a".
		int dot = p_name.IndexOf('.');
		return dot >= 0 ? p_name.Substring(0, dot) : p_name;
	}
}
