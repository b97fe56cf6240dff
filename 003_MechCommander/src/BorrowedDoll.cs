/*
 * Supplies a Titanium-edition game with HUD doll art taken from the "MW2.PRJ" of another saved
 * install of the same game. For walks those installs nearest-first and opens each archive only
 * once through Open. Read then follows the chassis BWD through include records (FindHud) to its
 * HUD record, which gives a base shape id and fifteen pane rectangles, and Decode turns "SHP"
 * resources into shapes. Archives and results, failures included as null, are cached in static
 * dictionaries that ResetStatics empties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Demech2;
using UnityEngine;

public static class BorrowedDoll
{
	public sealed class Doll
	{
		public HudArt.Shape Base;

		public HudArt.Shape Art;

		public Pane[] Parts;
	}

	/// <summary>
	/// Opened archives by path, case-insensitive; a path that failed to open is stored as null so
	/// it is not retried.
	/// </summary>
	private static readonly Dictionary<string, MWImporter.PrjFile> s_prjs = new Dictionary<string, MWImporter.PrjFile>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Doll per (archive path, chassis, art resolution); null entries record misses, and a change
	/// of resolution makes a new key, so that case is read again.
	/// </summary>
	private static readonly Dictionary<(string, string, int), Doll> s_dolls = new Dictionary<(string, string, int), Doll>();

	/// <summary>
	/// Counter behind the negative ids Decode gives shapes: -1, -2, and so on.
	/// </summary>
	private static int s_lastId;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		// Runs before the first scene loads, so caches and ids left over from an earlier play
		// session are cleared.
		s_prjs.Clear();
		s_dolls.Clear();
		s_lastId = 0;
	}

	/// <summary>True when the chosen edition is a Titanium one and the current game
	/// may borrow costumes from its other editions.</summary>
	public static bool Applies
	{
		get
		{
			if (GameEditions.IsTitanium(GameFiles.Edition) || GameFiles.Edition == GameEdition.Mw2MwiiTitaniumEdition)
			{
				return MechWarriorGames.Current != MechWarriorGame.Mw2;
			}
			return false;
		}
	}

	/// <summary>Whether any saved install of another edition holds a "MW2.PRJ".</summary>
	public static bool Available => Installs().Count > 0;

	/// <summary>Saved non-Titanium installs of the current game - each paired with
	/// the location of its "MW2.PRJ" - nearest the chosen edition first.</summary>
	private static List<(GameEdition Edition, string Prj)> Installs()
	{
		List<(GameEdition, string)> list = new List<(GameEdition, string)>();
		// Outside a Titanium edition, or in MW2 itself, there is nothing to borrow, so the list
		// stays empty and Available is false.
		if (!Applies)
		{
			return list;
		}
		foreach (var (mechWarriorGame, gameEdition, folder) in GameFiles.SavedInstalls())
		{
			if (mechWarriorGame == MechWarriorGames.Current && !GameEditions.IsTitanium(gameEdition) && gameEdition != GameEdition.Mw2MwiiTitaniumEdition)
			{
				string prj = GameFiles.LocateIn(folder, gameEdition, "MW2.PRJ");
				if (prj != null)
				{
					list.Add((gameEdition, prj));
				}
			}
		}
		GameEdition chosen = GameFiles.Edition;
		// Sorts by closeness to the chosen edition, ascending; equal closeness falls back to enum
		// order so the result does not depend on install order.
		list.Sort(((GameEdition Edition, string Prj) a, (GameEdition Edition, string Prj) b) => GameEditions.Closeness(chosen, a.Edition).CompareTo(GameEditions.Closeness(chosen, b.Edition)) switch
		{
			0 => a.Edition.CompareTo(b.Edition), 
			var num => num, 
		});
		return list;
	}

	/// <summary>The other-edition costume for the mech with that BWD chassis id, or
	/// null when the option is off, no other edition is installed, that
	/// edition's chassis is not found, or the costume does not decode at the loaded art
	/// resolution.</summary>
	public static Doll For(string p_chassis)
	{
		if (!GameplayOptions.BorrowedDolls || string.IsNullOrEmpty(p_chassis))
		{
			return null;
		}
		foreach (var item in Installs())
		{
			string prj = item.Prj;
			var key = (prj, p_chassis, HudArt.ArtResolution);
			// A miss is cached too (value null), so later calls go straight on to the next
			// install.
			if (!s_dolls.TryGetValue(key, out var value))
			{
				MWImporter.PrjFile prjFile = Open(prj);
				value = ((prjFile != null) ? Read(prjFile, p_chassis) : null);
				s_dolls[key] = value;
			}
			// The first install that yields a doll wins; otherwise the next-nearest install is
			// tried.
			if (value != null)
			{
				return value;
			}
		}
		return null;
	}

	private static MWImporter.PrjFile Open(string p_path)
	{
		if (s_prjs.TryGetValue(p_path, out var value))
		{
			return value;
		}
		// Only IO, access and archive-format failures are logged and cached as null; any other
		// exception propagates and nothing is cached.
		try
		{
			value = MWImporter.PrjFile.Open(p_path);
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is MWImporter.MWArchiveLoadException)
		{
			Debug.LogWarning("BorrowedDoll: could not open " + p_path + ": " + ex.Message);
			value = null;
		}
		s_prjs[p_path] = value;
		return value;
	}

	private static Doll Read(MWImporter.PrjFile p_prj, string p_chassis)
	{
		int bwd = MechModel.FindBwd(p_prj, p_chassis);
		byte[] hud = ((bwd >= 0) ? FindHud(p_prj, bwd, 0) : null);
		// The HUD record must hold at least 292 bytes: the last pane read below starts at (13 +
		// 14*4)*4 = 276 and ends at 292.
		if (hud == null || hud.Length < 292)
		{
			return null;
		}
		// Base shape id, read from byte offset 40; the art variants are looked up at baseId +
		// 0..2.
		int baseId = BitConverter.ToInt32(hud, 40);
		Pane[] panes = new Pane[16];
		for (int i = 0; i < 15; i++)
		{
			// Pane i is four ints starting at int index 13 + 4i, e.g. i = 0 reads bytes 52..67 and
			// i = 1 reads bytes 68..83.
			int at = (13 + i * 4) * 4;
			int x0 = BitConverter.ToInt32(hud, at);
			int y0 = BitConverter.ToInt32(hud, at + 4);
			int x1 = BitConverter.ToInt32(hud, at + 8);
			int y1 = BitConverter.ToInt32(hud, at + 12);
			// Any coordinate outside 0..100 zeroes the whole pane rather than clamping it.
			if (x0 < 0 || x0 > 100 || y0 < 0 || y0 > 100 || x1 < 0 || x1 > 100 || y1 < 0 || y1 > 100)
			{
				x0 = y0 = x1 = y1 = 0;
			}
			panes[i] = new Pane(x0, y0, x1, y1);
		}
		HudArt.Shape baseShape = Decode(p_prj, baseId);
		if (baseShape == null)
		{
			return null;
		}
		HudArt.Shape art = null;
		int artResolution = HudArt.ArtResolution;
		// Tries the loaded resolution first, then steps outward within 0..2, higher before lower;
		// with resolution 1 the order is baseId+1, baseId+2, baseId+0.
		for (int j = 0; j <= 2 && art == null; j++)
		{
			if (artResolution + j <= 2)
			{
				art = Decode(p_prj, baseId + artResolution + j);
			}
			if (art == null && artResolution - j >= 0)
			{
				art = Decode(p_prj, baseId + artResolution - j);
			}
		}
		if (art == null)
		{
			return null;
		}
		return new Doll
		{
			Base = baseShape,
			Art = art,
			Parts = panes
		};
	}

	private static byte[] FindHud(MWImporter.PrjFile p_prj, int p_bwd, int p_depth)
	{
		// Caps include nesting at depth 8, so include chains that loop still end.
		if (p_depth > 8)
		{
			return null;
		}
		foreach (BwdRecord item in BwdStream.Read(p_prj.ReadPrjResource("BWD", p_bwd)))
		{
			switch (item.Tag)
			{
			// Include records name another BWD through table 14; the first HUD found down that
			// branch wins, and a branch without one falls through to the next record.
			case "PITF":
			case "VPTF":
			case "INCL":
			{
				int included = Resolve(p_prj, item.Ref(8), 14, "BWD");
				if (included < 0)
				{
					continue;
				}
				byte[] hud = FindHud(p_prj, included, p_depth + 1);
				if (hud != null)
				{
					return hud;
				}
				break;
			}
			// A HUD reference ends the search of this stream whether or not it resolves.
			case "HUDF":
			{
				int hudId = Resolve(p_prj, item.Ref(8), 4, "HUD");
				if (hudId >= 0)
				{
					return p_prj.ReadPrjResource("HUD", hudId);
				}
				return null;
			}
			}
		}
		return null;
	}

	private static int Resolve(MWImporter.PrjFile p_prj, BwdResourceRef p_ref, int p_table, string p_tag)
	{
		// A numeric id, when present, is used as is; -1 marks a reference given only by name.
		if (p_ref.Id != -1)
		{
			return p_ref.Id;
		}
		if (p_ref.Name == null)
		{
			return -1;
		}
		// Name lookup first checks the archive's name table, case-insensitively.
		List<KeyValuePair<string, int>> list = p_prj.ReadTable(p_table);
		if (list != null)
		{
			foreach (KeyValuePair<string, int> item in list)
			{
				if (string.Equals(item.Key, p_ref.Name, StringComparison.OrdinalIgnoreCase))
				{
					return item.Value;
				}
			}
		}
		// Then falls back to resource names with everything from the first dot dropped, so
		// "ARM.SHP" matches the name "arm".
		foreach (int resourceId in p_prj.GetResourceIds(p_tag))
		{
			string resourceName = p_prj.GetResourceName(p_tag, resourceId);
			if (resourceName != null)
			{
				int num = resourceName.IndexOf('.');
				if (string.Equals((num < 0) ? resourceName : resourceName.Substring(0, num), p_ref.Name, StringComparison.OrdinalIgnoreCase))
				{
					return resourceId;
				}
			}
		}
		return -1;
	}

	private static HudArt.Shape Decode(MWImporter.PrjFile p_prj, int p_id)
	{
		// Ids below 1 are rejected, so a base id of 0 gives no doll.
		if (p_id < 1)
		{
			return null;
		}
		byte[] array = p_prj.ReadPrjResource("SHP", p_id);
		if (array == null || array.Length < 16)
		{
			return null;
		}
		int num = BitConverter.ToInt32(array, 4);
		// The frame count at offset 4 must be positive, and its 8-byte entries after an 8-byte
		// header must fit: 3 frames need at least 32 bytes.
		if (num <= 0 || 8 + num * 8 > array.Length)
		{
			return null;
		}
		// Frames is only allocated here, not filled; Data keeps the raw resource bytes.
		return new HudArt.Shape
		{
			Id = -(++s_lastId),
			Data = array,
			Frames = new HudArt.Frame[num]
		};
	}
}
