using System;
using System.Collections.Generic;
using System.Text;
using MWImporter;

/// <summary>BWD node queries shared by the database views.</summary>
public static class ShellBwd
{
	public const int TableBwd = 14;
	public const int TagHtxt = 62;

	public static byte[] GetResource(PrjFile prj, string name, int table = TableBwd)
	{
		if (prj == null) { return null; }
		int id = prj.FindResourceIdByName(table, name);
		// Both -1 and -2 mean the name was not found.
		if (id == -1 || id == -2) { return null; }
		return prj.ReadPrjResource("BWD", id);
	}

	private static readonly string[] Tags =
	{
		"BWD","REV","DTBL","PLNT","PALG","TERR","CLIM","LITE","VWSP","VWST",
		"INIT","STBL","MTBL","GTBL","BMPJ","BMID","BSEC","BMEN","FPRJ","HRZM",
		"GNDM","SKYM","PLGO","BLKX","REPR","ENDR","BLK","ELSB","ENDB","OBJ",
		"ANIM","SCRG","THNG","GP","CPTF","PITF","VPTF","HUDF","MGDF","EYEO",
		"GT","OBJL","BTHG","XPLO","NAVP","NAVO","LITO","TSK","POS","ROT",
		"INCL","GRP","GPS","MOFF","MON","GON","GOFF","ANM2","STAR","VIEW",
		"POFO","AFFL","ORDR","MUSI","ASND","LTBL","PTBL","FTBL","HTXT","PDSC",
		"SDSC","SUPS"
	};

	/// <summary>The node walk: from previous the search starts past that node by its
	/// stored size; from -1 it starts at 12, past the tag and the size. Each further
	/// step uses the node's size masked to 4 bytes.</summary>
	public static int FindNextNode(byte[] bwd, int tag, int previous)
	{
		if (bwd == null || bwd.Length < 12 || tag < 0 || tag >= Tags.Length) { return -1; }
		byte[] bytes = new byte[4];
		// The tag is zero-padded to four bytes, so a three-letter tag such as "BWD" also matches a
		// NUL in the fourth byte.
		Encoding.ASCII.GetBytes(Tags[tag]).CopyTo(bytes, 0);
		int end = Math.Min(BitConverter.ToInt32(bwd, 4), bwd.Length);
		// A fresh search starts at 12, past the file header. A resumed one skips the previous node
		// by its stored size, unmasked.
		int pos = previous >= 0 ? previous + BitConverter.ToInt32(bwd, previous + 4) : 12;
		while (pos + 8 <= end)
		{
			if (bwd[pos] == bytes[0] && bwd[pos + 1] == bytes[1]
				&& bwd[pos + 2] == bytes[2] && bwd[pos + 3] == bytes[3]) { return pos; }
			// Later steps clear the low two bits of the size, so nodes sit on 4-byte boundaries. A
			// size of zero or less ends the walk instead of looping.
			int step = BitConverter.ToInt32(bwd, pos + 4) & ~3;
			if (step <= 0) { return -1; }
			pos += step;
		}
		return -1;
	}

	public static int NodeSize(byte[] bwd, int node) => BitConverter.ToInt32(bwd, node + 4);

	public static int ReadS32(byte[] bwd, int at) => BitConverter.ToInt32(bwd, at);

	/// <summary>A NUL-terminated string in a fixed buffer.</summary>
	public static string ReadString(byte[] data, int at, int max)
	{
		int end = at;
		while (end < data.Length && end - at < max && data[end] != 0) { end++; }
		return Encoding.ASCII.GetString(data, at, end - at);
	}
}
