using System;

/// <summary>
/// A POLY resource (.WTB): a shape's corners and faces. Little-endian:
///   int32 vertex count, int32 face count;
///   a vertex: int32 X, Y, Z in centimetres, then U, V in texels, int16 each (int32 each in a
///     Mercenaries shape);
///   a face: uint16 id, uint16 corner count, a uint16 vertex index per corner, uint16 byte count,
///     then that many bytes (a colour face, id high nibble 4, keeps its RGB there).
/// The face id's low byte is its texture slot and its high byte the material id.
/// </summary>
public sealed class WtbShape
{
	public struct Vertex
	{
		public int X, Y, Z;
		public int U, V;
	}

	public sealed class Face
	{
		public ushort Id;
		public ushort[] Indices;
		public byte[] Bytes;
	}

	public Vertex[] Vertices;
	public Face[] Faces;

	/// <summary>The shape, or null when the data is missing, short or points past its
	/// vertices.</summary>
	public static WtbShape Read(byte[] p_data, bool p_mercs)
	{
		if (p_data == null || p_data.Length < 8)
			return null;
		int at = 0;
		int vertexCount = S32(p_data, ref at);
		int faceCount = S32(p_data, ref at);
		int uvSize = p_mercs ? 4 : 2;
		if (vertexCount < 0 || faceCount < 0 || (long)vertexCount * (12 + 2 * uvSize) > p_data.Length - at)
			return null;
		WtbShape shape = new WtbShape { Vertices = new Vertex[vertexCount], Faces = new Face[faceCount] };
		for (int i = 0; i < vertexCount; i++)
		{
			Vertex v;
			v.X = S32(p_data, ref at);
			v.Y = S32(p_data, ref at);
			v.Z = S32(p_data, ref at);
			v.U = p_mercs ? S32(p_data, ref at) : S16(p_data, ref at);
			v.V = p_mercs ? S32(p_data, ref at) : S16(p_data, ref at);
			shape.Vertices[i] = v;
		}
		for (int i = 0; i < faceCount; i++)
		{
			if (at + 4 > p_data.Length)
				return null;
			Face face = new Face { Id = U16(p_data, ref at) };
			int corners = U16(p_data, ref at);
			if (at + corners * 2 + 2 > p_data.Length)
				return null;
			face.Indices = new ushort[corners];
			for (int c = 0; c < corners; c++)
			{
				face.Indices[c] = U16(p_data, ref at);
				if (face.Indices[c] >= vertexCount)
					return null;
			}
			int bytes = U16(p_data, ref at);
			if (at + bytes > p_data.Length)
				return null;
			if (bytes > 0)
			{
				face.Bytes = new byte[bytes];
				Array.Copy(p_data, at, face.Bytes, 0, bytes);
				at += bytes;
			}
			shape.Faces[i] = face;
		}
		return shape;
	}

	private static int S32(byte[] p_data, ref int r_at) { int v = BitConverter.ToInt32(p_data, r_at); r_at += 4; return v; }

	private static short S16(byte[] p_data, ref int r_at) { short v = BitConverter.ToInt16(p_data, r_at); r_at += 2; return v; }

	private static ushort U16(byte[] p_data, ref int r_at) { ushort v = BitConverter.ToUInt16(p_data, r_at); r_at += 2; return v; }
}
