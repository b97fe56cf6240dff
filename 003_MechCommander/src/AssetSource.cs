using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MWImporter;
using UnityEngine;

/// <summary>
/// Where assets come from: the player's own install (Local), and the world's, which is a map the
/// host of a network match sent (UseMap) or else the own install too. Any other catalog gets a
/// source of its own, read from its folder.
/// </summary>
public sealed class AssetSource
{
	private static AssetSource s_local;
	private static AssetSource s_map;
	private static readonly Dictionary<PrjFile, AssetSource> s_others = new Dictionary<PrjFile, AssetSource>();

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		s_local = null;
		s_map = null;
		s_others.Clear();
	}

	private MWArchive m_archive;
	private PrjFile m_prj;

	public bool IsLocal { get; private set; }

	public SceneLoad Textures { get; set; }

	/// <summary>The colours the source's textures were decoded with.</summary>
	public Color[] Palette { get; set; }

	public static AssetSource Local => s_local ??= new AssetSource { IsLocal = true };

	public static AssetSource World => s_map ?? Local;

	/// <summary>Whether the world comes from another catalog than the player's own.</summary>
	public static bool Split => World != Local;

	/// <summary>The world from the map catalog at p_prjPath; null or empty goes back to the own
	/// install.</summary>
	public static void UseMap(string p_prjPath)
	{
		s_map = null;
		if (string.IsNullOrEmpty(p_prjPath))
			return;
		MWArchive archive = new MWArchive();
		archive.Open(p_prjPath);
		s_map = new AssetSource { m_archive = archive, m_prj = archive.Prj };
	}

	/// <summary>The source that p_prj belongs to; the own install for null.</summary>
	public static AssetSource Of(PrjFile p_prj)
	{
		if (p_prj == null || p_prj == Local.Prj)
			return Local;
		if (s_map != null && p_prj == s_map.Prj)
			return s_map;
		if (!s_others.TryGetValue(p_prj, out AssetSource other))
			s_others[p_prj] = other = new AssetSource { m_prj = p_prj, m_archive = MWArchive.Loading?.Prj == p_prj ? MWArchive.Loading : null };
		return other;
	}

	public MWArchive Archive
	{
		get
		{
			if (IsLocal)
				return MWArchive.Instance;
			// A catalog met on its own gets an archive only when one is asked for.
			if (m_archive == null)
			{
				m_archive = new MWArchive();
				m_archive.Open(m_prj.Path);
			}
			return m_archive;
		}
	}

	public PrjFile Prj => IsLocal ? MWArchive.Instance.Prj : m_prj;

	/// <summary>Another catalog is taken for the same edition and game as the own install.</summary>
	public GameEdition Edition => GameFiles.Edition;

	public MechWarriorGame Game => MechWarriorGames.Current;

	public MWArchive.ArchiveVersion Version => Archive.Version;

	/// <summary>A loose file beside the catalog (the own install also looks in its packs); null
	/// when there is none.</summary>
	public byte[] ReadFile(string p_name)
	{
		PrjFile prj = Prj;
		List<string> folders = prj == null ? new List<string>()
			: IsLocal ? GameFiles.LooseFolders(prj.Path) : new List<string> { Path.GetDirectoryName(Path.GetFullPath(prj.Path)) };
		foreach (string folder in folders)
		{
			string path = Path.Combine(folder, p_name);
			if (GameFs.FileExists(path))
				return GameFs.ReadAllBytes(path);
		}
		return IsLocal ? MwmArchive.Read(p_name) : null;
	}

	/// <summary>A loose text file's lines; null when there is none.</summary>
	public string[] ReadLines(string p_name)
	{
		byte[] data = ReadFile(p_name);
		return data == null ? null
			: Encoding.ASCII.GetString(data).Replace("\r\n", "\n").Split(new[] { '\n', '\r' });
	}
}
