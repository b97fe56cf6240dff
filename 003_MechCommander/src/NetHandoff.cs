using System;
using System.Collections.Generic;
using System.IO;
using MWImporter;
using static SceneModel;
using UnityEngine;

/// <summary>A match's .bwd files, laid for the engine's own stars.</summary>
public static class NetHandoff
{
	private static readonly Dictionary<string /* EN00STAR */, List<GpSpec>> stars = new Dictionary<string, List<GpSpec>>(StringComparer.OrdinalIgnoreCase);
	private static List<GpSpec> current;


	/// <summary>
	/// Lays the match's slots out as the engine's eight stars. Returns the code
	/// it is given with the scene suffix appended.
	/// </summary>
	public static string Write(IList<NetLobby.MatchSlot> p_slots, int p_local, string p_code, bool p_teamMode)
	{
		var prj = ShellMain.Instance != null ? ShellMain.Instance.Prj : MWImporter.MWArchive.Instance?.Prj;
		// eight stars whatever the mode; a slot the match did not fill leaves its
		// star empty
		if (!p_teamMode)
			for (int i = 0; i < 8; i++)
			{
				Begin();
				if (i < p_slots.Count)
					AddGpSpec(prj, p_slots[i], i, true, i != p_local);
				End(i);
			}
		else
		{
			// lobby team 0 flies as team 1 in star 1, lobby team 1 as team 0 in star 0
			WriteTeam(prj, p_slots, p_local, 0, 1, 1);
			// Lobby team 1 must be written into star 0; swapping the team and star arguments would
			// fly each side from the other's star.
			WriteTeam(prj, p_slots, p_local, 1, 0, 0);
			// Stars 2 to 7 are filed as empty lists so Star returns empty rather than null for
			// them, which keeps the campaign contents out of a team match.
			for (int i = 2; i < 8; i++)
			{
				Begin();
				End(i);
			}
		}
		return p_code + "SCN1";
	}


	private static void WriteTeam(MWImporter.PrjFile p_prj, IList<NetLobby.MatchSlot> p_slots, int p_local, int p_lobbyTeam, int p_team, int p_star)
	{
		Begin();
		// Only the first slot found on the lobby team leads; every later one is a follower.
		bool isLeader = true;
		for (int i = 0; i < p_slots.Count; i++)
			if (p_slots[i].Team == p_lobbyTeam)
			{
				AddGpSpec(p_prj, p_slots[i], p_team, isLeader, i != p_local);
				isLeader = false;
			}
		End(p_star);
	}


	private static void AddGpSpec(MWImporter.PrjFile p_prj, NetLobby.MatchSlot p_slot, int p_team, bool p_leader, bool p_remote)
	{
		var chassis = LocalChassis(p_slot.ChassisKey);
		string prefix = chassis?.Prefix ?? "";
		// A chassis the game knows wins over the slot's own .bwd; with neither, the slot adds no
		// mech and its star may be shorter than the lobby.
		string file = chassis?.BwdChassis ?? (!string.IsNullOrEmpty(p_slot.Bwd) ? p_slot.Bwd : null);
		if (file == null)
		{
			Debug.LogWarning("NetHandoff: " + p_slot.Name + "'s chassis " + p_slot.ChassisKey + " isn't known; no mech");
			return;
		}
		string config = Variant(p_prj, p_slot, prefix, out int mekId);
		current.Add(new GpSpec {
			MekId = mekId, ChassisId = p_prj == null ? -1 : p_prj.FindResourceIdByName(14, file),
			Team = p_team, Leader = p_leader, Ai = p_remote ? 1 : 0,
			EventFlags = 6,
			Options = 1024,
			Chassis = Truncate(file, 8), Config = Truncate(config, 8),
			Name = Truncate(p_slot.Name, 21)
		});
	}


	/// <summary>The .bwd a key names, under the selected game.</summary>
	public static string ChassisFile(string p_key)
	{
		var chassis = LocalChassis(p_key);
		return chassis?.BwdChassis;
	}


	/// <summary>
	/// The chassis a match names, looked up in the selected game first and then
	/// in the others.
	/// </summary>
	public static StarState.Chassis? LocalChassis(string p_key)
	{
		if (string.IsNullOrEmpty(p_key))
			return null;
		// a key of three colon-separated fields carries the chassis name in the
		// middle one; compare in the spaceless form the mechs carry
		string[] parts = p_key.Split(':');
		// Both sides go through ChassisKey so names differing only in spacing still match.
		string name = NetCatalog.ChassisKey(parts.Length == 3 ? parts[1] : p_key);
		// The current game may appear again in this list; the repeat only costs a second scan.
		var order = new[] { MechWarriorGames.Current, MechWarriorGame.MW1, MechWarriorGame.MW2, MechWarriorGame.MW3 };
		foreach (var game in order)
			foreach (var chassis in StarState.ChassisOf(game))
				if (NetCatalog.ChassisKey(chassis.Name) == name)
					return chassis;
		return null;
	}

	/// <summary>
	/// The variant the slot names, when its prefix is the mech's own and the game
	/// carries it, as a .mek file or as a project resource. Failing that, the
	/// first stock variant of the prefix the project holds.
	/// </summary>
	private static string Variant(MWImporter.PrjFile p_prj, NetLobby.MatchSlot p_slot, string p_prefix, out int p_id)
	{
		string config = p_slot.Variant ?? "";
		// A variant whose first three letters are not the chassis prefix belongs to another mech
		// and is dropped, so the stock fallback applies.
		if (config.Length < 3 || !string.Equals(config.Substring(0, 3), p_prefix, StringComparison.OrdinalIgnoreCase))
			config = "";
		if (config.Length > 0 && !MechLab.IsStandard(config))
		{
			// A non-standard variant found as a .mek file carries id -2; that id also stands when
			// the file is missing, until the fallback below resets it.
			p_id = -2;
			try
			{
				if (GameFs.FileExists(Path.Combine(GameFiles.MekFolder, Truncate(config, 8) + ".mek")))
					return config;
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
		}
		// a standard variant is taken by its resource id when the project holds it
		else if (config.Length > 0 && p_prj != null)
		{
			if ((p_id = p_prj.FindResourceIdByName(6, config)) >= 0)
				return config;
		}
		p_id = -1;
		// Stock names run prefix plus two digits plus "std", so a prefix "abc" tries abc00std up
		// to abc99std and takes the first the project holds.
		for (int n = 0; n < 100 && p_prj != null; n++)
		{
			string name = $"{p_prefix.ToLowerInvariant()}{n:00}std";
			int id = p_prj.FindResourceIdByName(6, name);
			if (id >= 0)
			{
				p_id = id;
				UnityEngine.Debug.Log("NetHandoff: " + p_slot.Name + "'s variant " + config + " isn't here; " + name + " instead");
				return name;
			}
		}
		UnityEngine.Debug.LogWarning("NetHandoff: no stock variant of " + p_prefix + " for " + p_slot.Name);
		// With no stock variant found the id stays -1 and the checked variant, possibly empty, is
		// returned.
		return config;
	}


	/// <summary>Starts the list of a star.</summary>
	private static void Begin()
	{
		current = new List<GpSpec>();
	}
	/// <summary>Files the current list under the star's name.</summary>
	private static void End(int p_star)
	{
		// Overwrites any list filed for this star before, so a second Write replaces the last
		// match's stars instead of adding to them.
		stars[$"EN{p_star:00}STAR"] = current;
	}


	/// <summary>
	/// The upper-cased EN##STAR name a level file carries, or null when it is
	/// not a star.
	/// </summary>
	public static string StarName(string p_name)
	{
		if (string.IsNullOrEmpty(p_name)) return null;
		string name = Path.GetFileNameWithoutExtension(p_name).ToUpperInvariant();
		return name.Length == 8 && name.StartsWith("EN") && Char.IsDigit(name[2]) && Char.IsDigit(name[3])
			&& name.EndsWith("STAR") ? name : null;
	}

	/// <summary>
	/// What was laid for a star, or empty when nothing was. Outside a match or a
	/// match's replay, or for a file that is not a star, returns null, so a solo
	/// campaign keeps its own contents.
	/// </summary>
	public static IReadOnlyList<GpSpec> Star(string p_name)
	{
		if (!NetMatch.Active && !Lockstep.ReplayNetRules) return null;
		string name = StarName(p_name);
		if (name == null) return null;
		// A star name with no list gives an empty list, not null, so a match never falls back to
		// the campaign's contents.
		return stars.TryGetValue(name, out var specs) ? specs : Array.Empty<GpSpec>();
	}

	/// <summary>The first p_length characters of p_text, for a field that narrow.</summary>
	private static string Truncate(string p_text, int p_length)
	{
		return p_text.Length <= p_length ? p_text : p_text.Substring(0, p_length);
	}
}
