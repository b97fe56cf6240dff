using System.Collections.Generic;

/// <summary>Groups the faces of a shape by id and texture bytes.</summary>
public static class LegacyMeshGroups
{
  /// <summary>Maps every face to a possibly shared mesh subgroup.</summary>
  public static int[] FaceGroups(WtbShape p_shape, out int p_count)
  {
    List<long> keys = new List<long>();
    int[] result = new int[p_shape.Faces.Length];

    for(int i = 0; i < p_shape.Faces.Length; ++i)
    {
      WtbShape.Face face = p_shape.Faces[i];
      // The two bytes of the id are swapped, so 0x1234 becomes 0x3412.
      int id = ((face.Id & 255) << 8) | (face.Id >> 8);
      // Faces whose high id nibble is 4 and that carry texture bytes are further split by their
      // first three bytes, packed above the 16-bit id; other faces group by id alone.
      long key = ((face.Bytes != null) && ((face.Id >> 12) == 4)) ? (uint)id | (((long)face.Bytes[0] | (long)face.Bytes[1] << 8 | (long)face.Bytes[2] << 16) << 16) : (uint)id;
      // IndexOf is linear, so grouping costs faces times groups; groups are numbered in order of
      // first appearance.
      int index = keys.IndexOf(key);

      if(index < 0)
      {
        index = keys.Count;
        keys.Add(key);
      }

      result[i] = index;
    }

    p_count = keys.Count;
    return result;
  }
}
