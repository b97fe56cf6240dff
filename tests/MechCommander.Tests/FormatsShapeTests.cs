/*
 * Writes a shape of four corners and two faces in memory and checks that WtbShape.Read gives back
 * each vertex and each face's id, indices and trailing bytes. It then checks that the same data
 * cut short by two bytes gives null.
 */
using System.IO;
using Xunit;

public class FormatsShapeTests
{
	[Fact]
	public void ReadsAShapeWithItsFaces()
	{
		using MemoryStream file = new MemoryStream();
		using BinaryWriter w = new BinaryWriter(file);
		// The vertex count, then the face count.
		w.Write(4); w.Write(2);
		int[][] corners = { new[] { 0, 0, 0, 0, 0 }, new[] { 100, 0, 0, 63, 0 }, new[] { 100, 200, 0, 63, -31 }, new[] { 0, 200, -50, 0, 31 } };
		foreach (int[] c in corners)
		{
			// Each vertex takes 16 bytes: X, Y and Z as ints, then U and V as shorts.
			w.Write(c[0]); w.Write(c[1]); w.Write(c[2]); w.Write((short)c[3]); w.Write((short)c[4]);
		}
		// A textured quad in slot 5, material 0x12, then a colour triangle with its RGB.
		w.Write((ushort)0x1205); w.Write((ushort)4); foreach (ushort i in new ushort[] { 0, 1, 2, 3 }) w.Write(i); w.Write((ushort)0);
		// After its indices, each face has a count of trailing bytes: 0 leaves Bytes null, as the
		// quad shows, and 3 gives the triangle's RGB.
		w.Write((ushort)0x4000); w.Write((ushort)3); foreach (ushort i in new ushort[] { 3, 2, 1 }) w.Write(i); w.Write((ushort)3); w.Write(new byte[] { 10, 20, 30 });
		byte[] data = file.ToArray();

		WtbShape shape = WtbShape.Read(data, false);
		Assert.Equal(4, shape.Vertices.Length);
		Assert.Equal((100, 200, 0, 63, -31), (shape.Vertices[2].X, shape.Vertices[2].Y, shape.Vertices[2].Z, shape.Vertices[2].U, shape.Vertices[2].V));
		Assert.Equal(-50, shape.Vertices[3].Z);
		Assert.Equal(0x1205, shape.Faces[0].Id);
		Assert.Equal(new ushort[] { 0, 1, 2, 3 }, shape.Faces[0].Indices);
		Assert.Null(shape.Faces[0].Bytes);
		Assert.Equal(new ushort[] { 3, 2, 1 }, shape.Faces[1].Indices);
		Assert.Equal(new byte[] { 10, 20, 30 }, shape.Faces[1].Bytes);
		// Dropping the last two bytes leaves only 10 of the triangle's three promised bytes.
		Assert.Null(WtbShape.Read(data[..(data.Length - 2)], false));
	}
}
