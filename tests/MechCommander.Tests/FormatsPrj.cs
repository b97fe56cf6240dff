/*
 * Lays a catalog out in a memory stream, writes it to a new temporary file and opens it with
 * PrjFile.Open, so the format tests can read their files from it by type and entry. Every offset
 * is known before any entry is written: the type records follow the 16-byte header, each type's
 * directory follows the one before it, and the contents follow all directories in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MWImporter;

/// <summary>Writes a small catalog for the format tests: "PRJ\0", version, type count, 0; a type
/// (tag, table, count, directory offset) each; 24-byte entries (name, offset, size).</summary>
internal static class FormatsPrj
{
	public static PrjFile Write(int p_version, params (string Tag, int Table, (string Name, byte[] Data)[] Files)[] p_types)
	{
		using MemoryStream file = new MemoryStream();
		using BinaryWriter w = new BinaryWriter(file);
		w.Write(Encoding.ASCII.GetBytes("PRJ\0"));
		w.Write(p_version);
		w.Write(p_types.Length);
		w.Write(0);
		// With two types of 3 and 1 files, the directories start at 16 + 2 * 16 = 48 and the data
		// at 48 + 4 * 24 = 144.
		int directory = 16 + p_types.Length * 16;
		int data = directory;
		foreach (var type in p_types)
			data += type.Files.Length * 24;
		foreach (var type in p_types)
		{
			w.Write(Field(type.Tag, 4));
			w.Write(type.Table);
			w.Write(type.Files.Length);
			w.Write(directory);
			directory += type.Files.Length * 24;
		}
		List<byte[]> contents = new List<byte[]>();
		foreach (var type in p_types)
			foreach (var entry in type.Files)
			{
				w.Write(Field(entry.Name, 16));
				// The offset is absolute in the file, and it advances by each entry's size in the
				// order the contents are written below.
				w.Write(data);
				w.Write(entry.Data.Length);
				data += entry.Data.Length;
				contents.Add(entry.Data);
			}
		foreach (byte[] bytes in contents)
			w.Write(bytes);
		string path = Path.Combine(Path.GetTempPath(), "formats-" + Guid.NewGuid().ToString("N") + ".PRJ");
		File.WriteAllBytes(path, file.ToArray());
		return PrjFile.Open(path);
	}

	private static byte[] Field(string p_text, int p_length)
	{
		byte[] field = new byte[p_length];
		// A shorter text is left zero-padded, and a longer one makes CopyTo throw an
		// ArgumentException.
		Encoding.ASCII.GetBytes(p_text).CopyTo(field, 0);
		return field;
	}
}
