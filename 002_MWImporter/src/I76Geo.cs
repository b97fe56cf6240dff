using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

// GEO files: an "OEG." header with the model name and the vertex and face
// counts, then all vertex positions, all normals, and the faces.
public sealed class I76Geo
{
    public string Name;
    public Vector3[] Vertices;
    public Vector3[] Normals;
    public readonly List<Face> Faces = new List<Face>();

    public sealed class Face
    {
        public Color32 Color;
        public byte Flags0;
        public byte Flags1;
        public byte Flags2;
        public string Texture;
        public int[] Vertices, Normals;
        public Vector2[] Uvs;
        public Vector4 Plane;
    }

    // p_exists: whether a name is in the archives - bare texture references
    // carry no extension, and which one it gets is decided by what the
    // archive holds, not by the name alone.
    public static I76Geo Read(byte[] data, Func<string, bool> p_exists = null)
    {
        // The 36-byte header holds the model name in 16 bytes at 8, the vertex count at 24 and the
        // face count at 28.
        if (data == null || data.Length < 36 || Encoding.ASCII.GetString(data, 0, 4) != "OEG.") return null;
        I76Geo geo = new I76Geo { Name = I76Chunks.Text(data, 8, 16) };
        int vertices = BitConverter.ToInt32(data, 24), faces = BitConverter.ToInt32(data, 28);
        // Each vertex takes 24 bytes: a 12-byte position plus a 12-byte normal. For example, 100
        // vertices need 2400 bytes after the header. The long multiply keeps a huge count from
        // overflowing.
        if (vertices < 0 || (long)vertices * 24 > data.Length - 36) return null;
        int at = 36;
        geo.Vertices = new Vector3[vertices];
        geo.Normals = new Vector3[vertices];
        // All positions come first, then all normals, so these two loops must stay in this order.
        for (int i = 0; i < vertices; i++) { geo.Vertices[i] = Vec(data, at); at += 12; }
        for (int i = 0; i < vertices; i++) { geo.Normals[i] = Vec(data, at); at += 12; }
        // A face header is 55 bytes. A truncated file ends the loop early, so Faces can hold fewer
        // faces than the header's count.
        for (int f = 0; f < faces && at + 55 <= data.Length; f++)
        {
            int n = BitConverter.ToInt32(data, at + 4);
            // The check ensures the n 16-byte corners fit after this header. Dividing instead of
            // multiplying avoids overflow. A bad count drops this face and every face after it.
            if (n < 0 || n > (data.Length - at - 55) / 16) break;
            // Header layout: the corner count is at 4, RGB at 8, the plane's four floats at 11,
            // flags at 31 to 33, and a 15-byte texture name at 34.
            Face face = new Face
            {
                Color = new Color32(data[at + 8], data[at + 9], data[at + 10], 0xff),
                Plane = new Vector4(
                    BitConverter.ToSingle(data, at + 11),
                    BitConverter.ToSingle(data, at + 15),
                    BitConverter.ToSingle(data, at + 19),
                    BitConverter.ToSingle(data, at + 23)),
                Flags0 = data[at + 31],
                Flags1 = data[at + 32],
                Flags2 = data[at + 33],
                Texture = I76Chunks.Text(data, at + 34, 15),
                Vertices = new int[n],
                Normals = new int[n],
                Uvs = new Vector2[n],
            };
            // an added extension: .tmt if the archive holds one, else .map
            if (!string.IsNullOrEmpty(face.Texture) && face.Texture.IndexOf('.') < 0)
                face.Texture += p_exists != null && p_exists(face.Texture + ".tmt") ? ".tmt" : ".map";
            int v = at + 55;
            // Each corner holds a vertex index, a normal index, u and v. The indices are taken as
            // read and not checked against Vertices.
            for (int i = 0; i < n && v + 16 <= data.Length; i++, v += 16)
            {
                face.Vertices[i] = BitConverter.ToInt32(data, v);
                face.Normals[i] = BitConverter.ToInt32(data, v + 4);
                face.Uvs[i] = new Vector2(BitConverter.ToSingle(data, v + 8), BitConverter.ToSingle(data, v + 12));
            }
            geo.Faces.Add(face);
            // For example, a triangle advances 55 + 48 = 103 bytes.
            at += 55 + 16 * n;   // the vertex block directly follows the header
        }
        return geo;
    }

    public static Vector3 Vec(byte[] data, int at)
    {
        return new Vector3(BitConverter.ToSingle(data, at), BitConverter.ToSingle(data, at + 4), BitConverter.ToSingle(data, at + 8));
    }
}

// The at-rest placement of a part: a position and a 3×3 basis.
public sealed class I76Part
{
    public string Name;
    public string Parent;
    public Vector3 Position;
    public int Type;
    public int Flags;
    public int Health;
    public float[] Rotation = new float[9];
    public Vector3 ClassData;
    public Vector3 BoundCenter;
    public Vector3 BoundHalf;
    public float BoundRadius;
    public ulong Id;

    // The 120-byte part record: the name (and 8-byte id) at 0, nine basis
    // floats at 8, the position at 44, the parent's name at 56, then the
    // bounds, type, flags, health and class data where the record has them.
    public static I76Part Read(byte[] data, int at)
    {
        // The name and Id come from the same 8 bytes. The basis and position reads are not
        // bounds-checked, so at least 56 bytes must follow at.
        I76Part part = new I76Part
        {
            Name = I76Resources.AssetName(data, at, 8, ""),
            Id = at + 8 <= data.Length ? BitConverter.ToUInt64(data, at) : 0,
            Position = I76Geo.Vec(data, at + 44),
            Parent = I76Resources.AssetName(data, at + 56, 8, ""),
        };
        for (int i = 0; i < 9; i++) part.Rotation[i] = BitConverter.ToSingle(data, at + 8 + i * 4);

        // Fields from 64 on are read only if the record reaches them; otherwise they stay zero.
        if (at + 92 <= data.Length)
        {
            part.BoundCenter = I76Geo.Vec(data, at + 64);
            part.BoundRadius = BitConverter.ToSingle(data, at + 76);
            part.BoundHalf = I76Geo.Vec(data, at + 80);
        }
        if (at + 96 <= data.Length) part.Type = BitConverter.ToInt32(data, at + 92);
        if (at + 100 <= data.Length) part.Flags = BitConverter.ToInt32(data, at + 96);
        if (at + 104 <= data.Length) part.Health = BitConverter.ToInt32(data, at + 100);
        if (at + 116 <= data.Length) part.ClassData = I76Geo.Vec(data, at + 104);
        return part;
    }

    // The basis is read as rows, or as columns when transpose is set; a
    // degenerate up or forward gives the identity.
    public Quaternion Orientation(bool transpose)
    {
        float[] r = Rotation;
        Vector3 right, up, forward;
        if (!transpose)
        {
            right = new Vector3(r[0], r[1], r[2]);
            up = new Vector3(r[3], r[4], r[5]);
            forward = new Vector3(r[6], r[7], r[8]);
        }
        else
        {
            // columns
            right = new Vector3(r[0], r[3], r[6]);
            up = new Vector3(r[1], r[4], r[7]);
            forward = new Vector3(r[2], r[5], r[8]);
        }

        // LookRotation needs a non-zero forward and up vector. Right is not consulted.
        if (forward.sqrMagnitude > 1e-6f && up.sqrMagnitude > 1e-6f)
            return Quaternion.LookRotation(forward, up);
        return Quaternion.identity;
    }
}

// .SDF part-set container.  SCHK chunks carry a name and their own part
// records; the SGEO chunk starts with a part count followed by
// consecutive sets of that many 120-byte part records.
public static class I76Sdf
{
    public const int PartSize = 120;

    // the set holding the wreckage
    public const int WreckSet = 1;

    public static List<(string Sdf, I76Part Part)> Chunks(byte[] sdf)
    {
        List<(string Sdf, I76Part Part)> parts = new List<(string, I76Part)>();
        foreach (var chunk in I76Chunks.Chunks(sdf))
        {
            // The contents hold the name in 8 bytes, the record count at 8, and the records from
            // 12.
            if (chunk.Tag != "SCHK" || chunk.Size < 20) continue;
            string name = I76Resources.AssetName(sdf, chunk.Offset, 8, "");
            int count = BitConverter.ToInt32(sdf, chunk.Offset + 8);
            // The bound here is the end of the file, not the end of the chunk.
            for (int i = 0; i < count && chunk.Offset + 12 + (i + 1) * PartSize <= sdf.Length; i++)
                parts.Add((name, I76Part.Read(sdf, chunk.Offset + 12 + i * PartSize)));
        }
        return parts;
    }

    // One set of the first SGEO chunk
    public static List<I76Part> Parts(byte[] sdf, int p_set)
    {
        List<I76Part> parts = new List<I76Part>();
        foreach (var chunk in I76Chunks.Chunks(sdf))
        {
            if (chunk.Tag != "SGEO") continue;
            int count = BitConverter.ToInt32(sdf, chunk.Offset);
            // Set p_set begins p_set * count records in: with count 10 and set 1, it starts 4 +
            // 1200 bytes into the contents. Only the first SGEO chunk is used.
            int offset = chunk.Offset + 4 + p_set * count * PartSize;
            for (int i = 0; i < count && offset + (i + 1) * PartSize <= sdf.Length; i++)
                parts.Add(I76Part.Read(sdf, offset + i * PartSize));
            break;
        }
        return parts;
    }

    // the first set: the intact vehicle's own parts
    public static List<I76Part> IntactParts(byte[] sdf)
    {
        List<I76Part> parts = new List<I76Part>();
        foreach (var chunk in I76Chunks.Chunks(sdf))
        {
            if (chunk.Tag != "SGEO") continue;
            int count = BitConverter.ToInt32(sdf, chunk.Offset);
            // This reads the same records as Parts(sdf, 0).
            for (int i = 0; i < count && chunk.Offset + 4 + (i + 1) * PartSize <= sdf.Length; i++)
                parts.Add(I76Part.Read(sdf, chunk.Offset + 4 + i * PartSize));
            break;
        }
        return parts;
    }
}
