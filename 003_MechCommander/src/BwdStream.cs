using System;
using System.Collections.Generic;
using System.Text;
using MWImporter;

/// <summary>A BWD file as a flat list of its chunks: past the 12-byte header ("BWD", file
/// length, largest chunk), each chunk stepped over by its size on a 4-byte boundary. Blocks
/// (BLK ... ENDB) stay in line, not nested.</summary>
public static class BwdStream
{
	public const int BwdTable = 14;

	/// <summary>The chunks of a BWD file's bytes; none for null or a short file.</summary>
	public static List<BwdRecord> Read(byte[] p_bwd)
	{
		List<BwdRecord> records = new List<BwdRecord>();
		if (p_bwd == null || p_bwd.Length < 12)
			return records;
		int end = Math.Min(BitConverter.ToInt32(p_bwd, 4), p_bwd.Length);
		int pos = 12;
		while (pos + 8 <= end)
		{
			int size = BitConverter.ToInt32(p_bwd, pos + 4);
			// A size below the header's ends the walk instead of looping on the spot.
			if (size < 8)
				break;
			records.Add(new BwdRecord { Tag = Encoding.ASCII.GetString(p_bwd, pos, 4).TrimEnd('\0'), Data = p_bwd, Offset = pos, Size = size });
			pos += size & ~3;
		}
		return records;
	}

	/// <summary>The chunks of the catalog's BWD resource p_id.</summary>
	public static List<BwdRecord> Read(PrjFile p_prj, int p_id)
	{
		return Read(PrjCache.Resource(p_prj, "BWD", p_id));
	}

	/// <summary>The include tree of a BWD: p_root first, then what its INCL records name, depth
	/// first, each id once.</summary>
	public static List<int> Includes(PrjFile p_prj, int p_root)
	{
		List<int> order = new List<int>();
		AddIncludes(p_prj, p_root, order);
		return order;
	}

	private static void AddIncludes(PrjFile p_prj, int p_id, List<int> p_order)
	{
		// Visiting an id once also ends include cycles.
		if (p_id < 1 || p_order.Contains(p_id))
			return;
		p_order.Add(p_id);
		foreach (BwdRecord record in Read(p_prj, p_id))
			if (record.Tag == "INCL")
				AddIncludes(p_prj, record.Ref(8).Resolve(p_prj, BwdTable), p_order);
	}
}
