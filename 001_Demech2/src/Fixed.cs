/*
 * Provides 16.16 fixed-point arithmetic and trigonometry: One is 65536, and angles are degrees in
 * 16.16, so Deg360 is a full turn. Sin and Cos interpolate a sine table built on first use. Atan2
 * finds angles by rotating the vector step by step over s_atan, and Heading and Asin build on
 * Atan2.
 */
using UnityEngine;
namespace Demech2
{
	public static class Fixed
	{
		public const int One = 65536;
		public const int Half = 32768;
		public const int Deg180 = 11796480;
		public const int Deg360 = 23592960;
		static readonly int[] s_sin = BuildSine();
		static readonly int[] s_atan = new int[]
		{
			754974720, 445687602, 235489088, 119537938, 60000934, 30029717, 15018523, 7509720,
			3754917, 1877466, 938734, 469367, 234684, 117342, 58671, 29335,
			14668, 7334, 3667, 1833, 917, 458, 229, 115, 57, 29
		};
		const int TableSteps = 4096;
		const long PiQ30 = 3373259426L;
		public static int Mul16(long p_a, long p_b)
		{
			return (int)((p_a * p_b) >> 16);
		}
		public static int Div16(long p_a, long p_b)
		{
			if (p_b != 0L)
			{
				return (int)((p_a << 16) / p_b);
			}
			return 0;
		}
		public static int MulDiv64(long p_a, long p_b, long p_c)
		{
			if (p_c != 0L)
			{
				return (int)(p_a * p_b / p_c);
			}
			return 0;
		}
		public static long Mul16L(long p_a, long p_b)
		{
			// Splitting p_a avoids forming the full p_a * p_b product. For example, 1.5 (98304)
			// times 2.0 (131072) gives 1 * 131072 + (32768 * 131072 >> 16) = 196608, which is 3.0.
			long whole = p_a >> 16;
			long fraction = p_a & 0xFFFF;
			return whole * p_b + (fraction * p_b >> 16);
		}
		public static long Div16L(long p_a, long p_b)
		{
			if (p_b == 0L)
			{
				return 0L;
			}
			// Beyond this bound, p_a << 16 would leave the long range, so the code divides first
			// and shifts after, dropping the fraction.
			if (p_a > 70368744177663L || p_a < -70368744177664L)
			{
				return p_a / p_b << 16;
			}
			return (p_a << 16) / p_b;
		}
		public static long FromInt(long p_value)
		{
			return p_value << 16;
		}
		public static long Floor(long p_value)
		{
			return p_value >> 16;
		}
		public static int FromFloat(float p_value)
		{
			return (int)global::System.Math.Round(p_value * 65536.0);
		}
		public static long FromFloatL(double p_value)
		{
			return (long)global::System.Math.Round(p_value * 65536.0);
		}
		public static float ToFloat(long p_value)
		{
			return (float)p_value / 65536f;
		}
		public static long Sqrt(long p_value)
		{
			if (p_value <= 0L)
			{
				return 0L;
			}
			// The double estimate can be off by one for large inputs. The loops settle on the
			// largest root whose square does not exceed p_value.
			long root = (long)global::System.Math.Sqrt(p_value);
			while (root * root > p_value)
			{
				root--;
			}
			while ((root + 1) * (root + 1) <= p_value)
			{
				root++;
			}
			return root;
		}
		public static long Sqrt16(long p_value)
		{
			// A 16.16 input of 4.0 (262144) has root 512, and shifting by 8 gives 131072, which is
			// 2.0.
			return Sqrt(p_value) << 8;
		}
		public static long ApproxLength(long p_x, long p_y, long p_z)
		{
			long x = global::System.Math.Abs(p_x);
			long y = global::System.Math.Abs(p_y);
			long z = global::System.Math.Abs(p_z);
			// The swaps move the largest magnitude into x. For (3, 4, 0) the result is (16 + 3) /
			// 4 = 4, against a true length of 5.
			if (x < y)
			{
				long swap = y;
				y = x;
				x = swap;
			}
			if (x < z)
			{
				long swap = z;
				z = x;
				x = swap;
			}
			return (x * 4 + y + z) / 4;
		}
		public static long Length16(long p_x, long p_y, long p_z)
		{
			return Sqrt16(Mul16L(p_x, p_x) + Mul16L(p_y, p_y) + Mul16L(p_z, p_z));
		}
		static int[] BuildSine()
		{
			int[] table = new int[4097];
			// Sums the sine Taylor series in Q30 for the first quarter, with angles rising to
			// 1686629713 (half of PiQ30). Each entry is clamped at 1073741824.
			for (int i = 0; i <= 1024; i++)
			{
				long angle = 1686629713L * i / 1024;
				long angleSquared = angle * angle >> 30;
				long term = angle;
				long sum = angle;
				for (int j = 1; j < 12; j++)
				{
					term = -(term * angleSquared >> 30) / (2 * j * (2 * j + 1));
					sum += term;
				}
				if (sum > 1073741824L)
				{
					sum = 1073741824L;
				}
				table[i] = (int)sum;
			}
			// Mirrors the quarter about index 1024, then negates the first half into the second.
			// Entry 0 is repeated at the end so Sin can always read index + 1.
			for (int k = 1; k < 1024; k++)
			{
				table[1024 + k] = table[1024 - k];
			}
			for (int l = 0; l < 2048; l++)
			{
				table[2048 + l] = -table[l];
			}
			table[TableSteps] = table[0];
			return table;
		}
		public static int Sin(long p_angle)
		{
			long angle = p_angle % Deg360;
			if (angle < 0L)
			{
				angle += Deg360;
			}
			// Splits the angle into one of 4096 steps plus a remainder and interpolates between
			// Q30 entries. It then rounds down to 16.16, so 5898240 lands on index 1024 and gives
			// about One.
			long scaled = angle * TableSteps;
			int index = (int)(scaled / Deg360);
			long fraction = scaled % Deg360;
			long low = s_sin[index];
			long high = s_sin[index + 1];
			return (int)(low + (high - low) * fraction / Deg360 + 8192 >> 14);
		}
		public static int Cos(long p_angle)
		{
			// 5898240 is Deg180 / 2, so Cos reads the sine a quarter turn ahead.
			return Sin(p_angle + 5898240);
		}
		public static int Atan2(long p_y, long p_x)
		{
			if (p_x == 0L && p_y == 0L)
			{
				return 0;
			}
			long result = 0L;
			if (p_x < 0L)
			{
				p_x = -p_x;
				p_y = -p_y;
				result = 3019898880L;
			}
			// Scales both parts until the larger magnitude lies in [2^29, 2^30) before the
			// shift-and-add steps.
			while (global::System.Math.Abs(p_x) >= 1073741824L || global::System.Math.Abs(p_y) >= 1073741824L)
			{
				p_x >>= 1;
				p_y >>= 1;
			}
			while (global::System.Math.Abs(p_x) < 536870912L && global::System.Math.Abs(p_y) < 536870912L)
			{
				p_x <<= 1;
				p_y <<= 1;
			}
			long turned = 0L;
			// Each step rotates the vector toward y = 0 by a shift of i and adds or subtracts the
			// matching s_atan entry. The sum is 256 times finer than the 16.16 result, hence the
			// final rounded shift by 8.
			for (int i = 0; i < s_atan.Length; i++)
			{
				long previousX = p_x;
				if (p_y > 0L)
				{
					p_x += p_y >> i;
					p_y -= previousX >> i;
					turned += s_atan[i];
				}
				else
				{
					p_x -= p_y >> i;
					p_y += previousX >> i;
					turned -= s_atan[i];
				}
			}
			result += turned;
			if (result > 3019898880L)
			{
				result -= 6039797760L;
			}
			return (int)(result + 128 >> 8);
		}
		public static int Heading(long p_x, long p_z)
		{
			if (p_x == 0L)
			{
				if (p_z == 0L)
				{
					return 2949120;
				}
				if (p_z < 0L)
				{
					return Deg180;
				}
				return 0;
			}
			if (p_z == 0L)
			{
				if (p_x < 0L)
				{
					return -5898240;
				}
				return 5898240;
			}
			// x is passed as Atan2's first argument, so headings run from +z toward +x. The
			// branches above return exact values on the axes.
			return Atan2(p_x, p_z);
		}
		public static int Asin(long p_ratio)
		{
			if (p_ratio >= One)
			{
				return 5898240;
			}
			if (p_ratio <= -One)
			{
				return -5898240;
			}
			long cosine = Sqrt(4294967296L - p_ratio * p_ratio);
			return Atan2(p_ratio, cosine);
		}
		public static Quaternion Rotation(long p_x, long p_y, long p_z)
		{
			Quaternion aboutX = new Quaternion((float)Sin(p_x / 2) / 65536f, 0f, 0f, (float)Cos(p_x / 2) / 65536f);
			Quaternion aboutY = new Quaternion(0f, (float)Sin(p_y / 2) / 65536f, 0f, (float)Cos(p_y / 2) / 65536f);
			Quaternion aboutZ = new Quaternion(0f, 0f, (float)Sin(p_z / 2) / 65536f, (float)Cos(p_z / 2) / 65536f);
			return (aboutY * aboutX * aboutZ).normalized;
		}
		public static int Wrap180(long p_angle)
		{
			// C# % keeps the dividend's sign, so the angle is folded into [-Deg180, Deg180]. For
			// example, 270 degrees (17694720) becomes -90.
			long angle = p_angle % Deg360;
			if (angle > Deg180)
			{
				angle -= Deg360;
			}
			else if (angle < -Deg180)
			{
				angle += Deg360;
			}
			return (int)angle;
		}
	}
}
