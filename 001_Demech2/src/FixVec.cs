/*
 * Holds 3D positions and directions as 16.16 fixed-point longs, where 65536 is one whole unit, and
 * converts them to and from Unity integer and float vectors. Scaling, dot products and lengths go
 * through the Fixed helpers so the math stays in fixed point. Equality compares the raw components
 * exactly.
 */
using System;
using UnityEngine;
namespace Demech2
{
	public struct FixVec : IEquatable<FixVec>
	{
		public long X;
		public long Y;
		public long Z;
		/// <summary>
		/// Left at its default, so all three components are zero.
		/// </summary>
		public static readonly FixVec Zero;
		public FixVec(long p_x, long p_y, long p_z)
		{
			X = p_x;
			Y = p_y;
			Z = p_z;
		}
		public static FixVec FromUnits(long p_x, long p_y, long p_z)
		{
			return new FixVec(p_x << 16, p_y << 16, p_z << 16);
		}
		public static FixVec FromUnits(Vector3Int p_v)
		{
			return FromUnits(p_v.x, p_v.y, p_v.z);
		}
		/// <summary>
		/// The arithmetic shift floors, so -0.5 units (-32768) becomes -1, and the result is
		/// narrowed to int.
		/// </summary>
		public Vector3Int ToUnits()
		{
			return new Vector3Int((int)(X >> 16), (int)(Y >> 16), (int)(Z >> 16));
		}
		public static FixVec FromFloat(Vector3 p_v)
		{
			return new FixVec(Fixed.FromFloatL(p_v.x), Fixed.FromFloatL(p_v.y), Fixed.FromFloatL(p_v.z));
		}
		public Vector3 ToFloat()
		{
			return new Vector3((float)X / 65536f, (float)Y / 65536f, (float)Z / 65536f);
		}
		public long UnitX
		{
			get
			{
				return X >> 16;
			}
		}
		public long UnitY
		{
			get
			{
				return Y >> 16;
			}
		}
		public long UnitZ
		{
			get
			{
				return Z >> 16;
			}
		}
		public static FixVec operator +(FixVec p_a, FixVec p_b)
		{
			return new FixVec(p_a.X + p_b.X, p_a.Y + p_b.Y, p_a.Z + p_b.Z);
		}
		public static FixVec operator -(FixVec p_a, FixVec p_b)
		{
			return new FixVec(p_a.X - p_b.X, p_a.Y - p_b.Y, p_a.Z - p_b.Z);
		}
		public static FixVec operator -(FixVec p_a)
		{
			return new FixVec(-p_a.X, -p_a.Y, -p_a.Z);
		}
		/// <summary>
		/// p_scale is itself 16.16, so Mul(131072) doubles the vector.
		/// </summary>
		public FixVec Mul(long p_scale)
		{
			return new FixVec(Fixed.Mul16L(X, p_scale), Fixed.Mul16L(Y, p_scale), Fixed.Mul16L(Z, p_scale));
		}
		public FixVec Div(long p_scale)
		{
			return new FixVec(Fixed.Div16L(X, p_scale), Fixed.Div16L(Y, p_scale), Fixed.Div16L(Z, p_scale));
		}
		public static long Dot(FixVec p_a, FixVec p_b)
		{
			return Fixed.Mul16L(p_a.X, p_b.X) + Fixed.Mul16L(p_a.Y, p_b.Y) + Fixed.Mul16L(p_a.Z, p_b.Z);
		}
		public long ApproxLength
		{
			get
			{
				return Fixed.ApproxLength(X, Y, Z);
			}
		}
		public long Length
		{
			get
			{
				return Fixed.Length16(X, Y, Z);
			}
		}
		/// <summary>
		/// Divides by ApproxLength rather than Length, so the result is only near unit length: (3,
		/// 4, 0) units comes out with length 1.25. A zero vector is returned as it is.
		/// </summary>
		public FixVec NormalizeGuarded()
		{
			long approxLength = ApproxLength;
			if (approxLength <= 0L)
			{
				return this;
			}
			return Div(approxLength);
		}
		/// <summary>
		/// Any axis other than 0 or 1 reads Z.
		/// </summary>
		public long this[int p_axis]
		{
			get
			{
				switch (p_axis)
				{
				case 0:
					return X;
				case 1:
					return Y;
				default:
					return Z;
				}
			}
		}
		public bool Equals(FixVec p_other)
		{
			return X == p_other.X && Y == p_other.Y && Z == p_other.Z;
		}
		public override bool Equals(object p_obj)
		{
			if (p_obj is FixVec)
			{
				FixVec other = (FixVec)p_obj;
				return Equals(other);
			}
			return false;
		}
		public override int GetHashCode()
		{
			return HashCode.Combine(X, Y, Z);
		}
		public static bool operator ==(FixVec p_a, FixVec p_b)
		{
			return p_a.Equals(p_b);
		}
		public static bool operator !=(FixVec p_a, FixVec p_b)
		{
			return !p_a.Equals(p_b);
		}
	}
}
