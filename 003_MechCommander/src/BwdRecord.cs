using System;
using System.Text;

/// <summary>One chunk of a BWD stream, left in the file's buffer: a 4-byte tag, an int32 size
/// that counts the 8-byte header, then the fields. Offsets count from the chunk's start.</summary>
public sealed class BwdRecord
{
	public string Tag;
	public byte[] Data;
	public int Offset;
	public int Size;

	// A field past the chunk's end, or past the buffer, reads as 0.
	private bool Holds(int p_at, int p_length) => p_at >= 0 && p_at + p_length <= Size && Offset + p_at + p_length <= Data.Length;

	public short S16(int p_at) => Holds(p_at, 2) ? BitConverter.ToInt16(Data, Offset + p_at) : (short)0;

	public int S32(int p_at) => Holds(p_at, 4) ? BitConverter.ToInt32(Data, Offset + p_at) : 0;

	/// <summary>NUL-terminated ASCII, at most up to the chunk's end.</summary>
	public string Text(int p_at)
	{
		int end = Math.Min(Offset + Size, Data.Length);
		int start = Offset + p_at;
		if (p_at < 0 || start >= end)
			return string.Empty;
		int stop = start;
		while (stop < end && Data[stop] != 0) stop++;
		return Encoding.ASCII.GetString(Data, start, stop - start);
	}

	public BwdResourceRef Ref(int p_at)
	{
		string name = Text(p_at + 2);
		return new BwdResourceRef { Id = S16(p_at), Name = name.Length > 0 ? name : null };
	}
}
