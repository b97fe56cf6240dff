/*
 * Builds and converts 3x3 rotation matrices stored row-major in long[9], with 1.0 held as One
 * (2^30). Euler composes Y, X and Z rotations in that order, matching Fixed.Rotation. Multiply and
 * Transpose combine matrices, and FromQuaternion and ToQuaternion convert to and from Unity
 * quaternions.
 */
using UnityEngine;
namespace Demech2
{
	public static class SimRotation
	{
		const long One = 1073741824L;
		public static long[] Identity
		{
			get
			{
				// Returns a new array on each call, so callers may change it.
				return new long[] { One, 0L, 0L, 0L, One, 0L, 0L, 0L, One };
			}
		}
		static long Q(long p_sin16)
		{
			// Fixed.Sin returns 16.16, and shifting by 14 moves the value to the 2^30 scale.
			return p_sin16 << 14;
		}
		static long M(long a, long b)
		{
			return (a * b) >> 30;
		}
		public static long[] Euler(long p_x, long p_y, long p_z)
		{
			long sinX = Q(Fixed.Sin(p_x));
			long cosX = Q(Fixed.Cos(p_x));
			long sinY = Q(Fixed.Sin(p_y));
			long cosY = Q(Fixed.Cos(p_y));
			long sinZ = Q(Fixed.Sin(p_z));
			long cosZ = Q(Fixed.Cos(p_z));
			long[] aboutY = new long[]
			{
				cosY, 0L, sinY, 0L, One, 0L, -sinY, 0L, cosY
			};
			long[] aboutX = new long[]
			{
				One, 0L, 0L,
				0L, cosX, -sinX,
				0L, sinX, cosX
			};
			long[] aboutZ = new long[]
			{
				cosZ, -sinZ, 0L,
				sinZ, cosZ, 0L,
				0L, 0L, One
			};
			return Multiply(Multiply(aboutY, aboutX), aboutZ);
		}
		public static long[] Multiply(long[] a, long[] b)
		{
			long[] product = new long[9];
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					// Row i of a times column j of b, with each product shifted back to the 2^30
					// scale.
					product[i * 3 + j] = M(a[i * 3], b[j]) + M(a[i * 3 + 1], b[3 + j]) + M(a[i * 3 + 2], b[6 + j]);
				}
			}
			return product;
		}
		public static long[] Transpose(long[] a)
		{
			return new long[] { a[0], a[3], a[6], a[1], a[4], a[7], a[2], a[5], a[8] };
		}
		public static long[] FromQuaternion(Quaternion p_q)
		{
			double x = p_q.x;
			double y = p_q.y;
			double z = p_q.z;
			double w = p_q.w;
			double lengthSquared = x * x + y * y + z * z + w * w;
			// Dividing by the squared length still gives a rotation for a non-unit quaternion. A
			// zero quaternion makes s equal 0, which yields the identity.
			double s = ((lengthSquared > 0.0) ? (2.0 / lengthSquared) : 0.0);
			double[] matrix = new double[]
			{
				1.0 - s * (y * y + z * z), s * (x * y - z * w), s * (x * z + y * w), s * (x * y + z * w), 1.0 - s * (x * x + z * z), s * (y * z - x * w), s * (x * z - y * w), s * (y * z + x * w), 1.0 - s * (x * x + y * y)
			};
			long[] rotation = new long[9];
			for (int i = 0; i < 9; i++)
			{
				rotation[i] = (long)global::System.Math.Round(matrix[i] * 1073741824.0);
			}
			return rotation;
		}
		public static Quaternion ToQuaternion(long[] p_r)
		{
			// Uses the third column as forward and the second as up for LookRotation. An all-zero
			// forward gives the identity.
			Vector3 forward = new Vector3(p_r[2], p_r[5], p_r[8]) / 1.0737418E+09f;
			Vector3 upwards = new Vector3(p_r[1], p_r[4], p_r[7]) / 1.0737418E+09f;
			if (!(forward == Vector3.zero))
			{
				return Quaternion.LookRotation(forward, upwards);
			}
			return Quaternion.identity;
		}
	}
}
