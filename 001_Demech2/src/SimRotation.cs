using UnityEngine;
namespace Demech2
{
	/// <summary>
	/// 3x3 row-major rotation matrices in Q30, where One is 2^30.
	/// </summary>
	public static class SimRotation
	{
		const long One = 1073741824L;
		public static long[] Identity
		{
			get
			{
				return new long[] { One, 0L, 0L, 0L, One, 0L, 0L, 0L, One };
			}
		}
		static long Q(long p_sin16)
		{
			// Turns a 16.16 sine into Q30.
			return p_sin16 << 14;
		}
		static long M(long a, long b)
		{
			// The Q30 product needs |a*b| below 2^63. Rotation entries at most 1.0 stay well
			// inside that.
			return (a * b) >> 30;
		}
		public static long[] Euler(long p_x, long p_y, long p_z)
		{
			long num = Q(Fixed.Sin(p_x));
			long num2 = Q(Fixed.Cos(p_x));
			long num3 = Q(Fixed.Sin(p_y));
			long num4 = Q(Fixed.Cos(p_y));
			long num5 = Q(Fixed.Sin(p_z));
			long num6 = Q(Fixed.Cos(p_z));
			long[] array = new long[]
			{
				num4, 0L, num3, 0L, One, 0L, -num3, 0L, num4
			};
			long[] b = new long[]
			{
				One, 0L, 0L,
				0L, num2, -num,
				0L, num, num2
			};
			long[] b2 = new long[]
			{
				num6, -num5, 0L,
				num5, num6, 0L,
				0L, 0L, One
			};
			// The product is Y * X * Z, the same order Fixed.Rotation uses.
			return Multiply(Multiply(array, b), b2);
		}
		public static long[] Multiply(long[] a, long[] b)
		{
			long[] array = new long[9];
			for (int i = 0; i < 3; i++)
			{
				for (int j = 0; j < 3; j++)
				{
					array[i * 3 + j] = M(a[i * 3], b[j]) + M(a[i * 3 + 1], b[3 + j]) + M(a[i * 3 + 2], b[6 + j]);
				}
			}
			return array;
		}
		public static long[] Transpose(long[] a)
		{
			return new long[] { a[0], a[3], a[6], a[1], a[4], a[7], a[2], a[5], a[8] };
		}
		public static long[] FromQuaternion(Quaternion p_q)
		{
			double num = p_q.x;
			double num2 = p_q.y;
			double num3 = p_q.z;
			double num4 = p_q.w;
			double num5 = num * num + num2 * num2 + num3 * num3 + num4 * num4;
			// A zero quaternion gives s = 0 and so the identity matrix.
			double num6 = ((num5 > 0.0) ? (2.0 / num5) : 0.0);
			double[] array = new double[]
			{
				1.0 - num6 * (num2 * num2 + num3 * num3), num6 * (num * num2 - num3 * num4), num6 * (num * num3 + num2 * num4), num6 * (num * num2 + num3 * num4), 1.0 - num6 * (num * num + num3 * num3), num6 * (num2 * num3 - num * num4), num6 * (num * num3 - num2 * num4), num6 * (num2 * num3 + num * num4), 1.0 - num6 * (num * num + num2 * num2)
			};
			long[] array2 = new long[9];
			for (int i = 0; i < 9; i++)
			{
				array2[i] = (long)global::System.Math.Round(array[i] * 1073741824.0);
			}
			return array2;
		}
		public static Quaternion ToQuaternion(long[] p_r)
		{
			// Column 2 is taken as forward and column 1 as up. A zero forward column gives
			// identity.
			Vector3 p_forward = new Vector3(p_r[2], p_r[5], p_r[8]) / 1.0737418E+09f;
			Vector3 p_upwards = new Vector3(p_r[1], p_r[4], p_r[7]) / 1.0737418E+09f;
			if (!(p_forward == Vector3.zero))
			{
				return Quaternion.LookRotation(p_forward, p_upwards);
			}
			return Quaternion.identity;
		}
	}
}
