/*
 * Builds three BWD files in memory, packs them into one catalog with FormatsPrj and checks that
 * BwdStream reads a file's chunks as tagged records and follows include chunks into other files.
 * The root includes the child, and the child includes the leaf and names the root back. The test
 * reads fields at byte offsets within a record and checks which catalog entries are reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MWImporter;
using Xunit;

public class FormatsBwdTests
{
	// A BWD file: the 12-byte header, then the chunks.
	private static byte[] Bwd(params byte[][] p_chunks)
	{
		using MemoryStream file = new MemoryStream();
		using BinaryWriter w = new BinaryWriter(file);
		w.Write(Encoding.ASCII.GetBytes("BWD\0"));
		w.Write(12 + p_chunks.Sum(c => c.Length));
		w.Write(p_chunks.Max(c => c.Length));
		foreach (byte[] chunk in p_chunks)
			w.Write(chunk);
		return file.ToArray();
	}

	private static byte[] Chunk(string p_tag, Action<BinaryWriter> p_fields)
	{
		using MemoryStream body = new MemoryStream();
		using (BinaryWriter b = new BinaryWriter(body, Encoding.ASCII, true))
			p_fields(b);
		// The size counts the 8-byte tag and size header and rounds up to a multiple of 4, with
		// padding left zero: a 6-byte body gives (8 + 6 + 3) & ~3 = 16.
		int size = (8 + (int)body.Length + 3) & ~3;
		byte[] chunk = new byte[size];
		Encoding.ASCII.GetBytes(p_tag).CopyTo(chunk, 0);
		BitConverter.GetBytes(size).CopyTo(chunk, 4);
		body.ToArray().CopyTo(chunk, 8);
		return chunk;
	}

	private static byte[] Include(short p_id, string p_name) => Chunk("INCL", b => { b.Write(p_id); b.Write(Encoding.ASCII.GetBytes(p_name + "\0")); });

	[Fact]
	public void ReadsNestedRecordsAndFollowsTheirIncludes()
	{
		byte[] root = Bwd(
			Chunk("BLK", b => { for (int i = 0; i < 6; i++) b.Write(i); }),
			Chunk("OBJ", b => { b.Write((short)7); b.Write((short)-1); b.Write((short)0); for (int i = 0; i < 9; i++) b.Write(i * 100); b.Write((short)3); b.Write(160); b.Write(2); }),
			Chunk("ENDB", b => { }),
			Include(-1, "CHILD"),
			Include(3, "ignored"));
		byte[] child = Bwd(Include(-1, "LEAF"), Include(1, "ROOT"));
		byte[] leaf = Bwd(Chunk("INIT", b => { b.Write(new byte[8]); b.Write(2); }));
		PrjFile prj = FormatsPrj.Write(0, ("BWD", 14, new[] { ("ROOT.BWD", root), ("CHILD.BWD", child), ("LEAF.BWD", leaf) }));

		List<BwdRecord> records = BwdStream.Read(prj, 1);
		Assert.Equal(new[] { "BLK", "OBJ", "ENDB", "INCL", "INCL" }, records.Select(r => r.Tag));
		// Record offsets count from the chunk's start: the body begins at 8, so the shorts 7, -1
		// and 0 and the nine ints fill bytes 8 to 49, 3 sits at 50, 160 at 52 and 2 at 56.
		Assert.Equal(7, records[1].S16(8));
		Assert.Equal(160, records[1].S32(52));
		Assert.Equal(2, records[1].S32(56));
		Assert.Equal("CHILD", records[3].Ref(8).Name);
		Assert.Equal(2, records[3].Ref(8).Resolve(prj, 14));
		// Entries 1 to 3 are reached once each, so neither "ignored" nor the child's include back
		// to ROOT adds an entry.
		Assert.Equal(new[] { 1, 2, 3 }, BwdStream.Includes(prj, 1));
		Assert.Equal(2, BwdStream.Read(prj, 3).Single().S32(16));
	}
}
