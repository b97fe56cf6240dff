using UnityEngine;

namespace Demech2
{
	/// <summary>
	/// Fast approximate vector length and guarded normalization.
	/// Takes the absolute values of X, Y, Z, moves the largest to the front
	/// and returns (4 * largest + the other two) / 4.
	/// </summary>
	public static class ApproxLen
	{
		public static int ApproximateVectorLength(int p_x, int p_y, int p_z)
		{
			int x = System.Math.Abs(p_x);
			int y = System.Math.Abs(p_y);
			int z = System.Math.Abs(p_z);

			int temp;

			// After the two swaps x holds the largest absolute value; the order of y and z does
			// not matter since both are only added.
			if (x < y)
			{
				temp = x;
				x = y;
				y = temp;
			}

			if (x < z)
			{
				temp = x;
				x = z;
				z = temp;
			}

			// Shifts bind looser than +, so this is (4x + y + z) / 4; for (3, 4, 0) it gives (16 +
			// 3 + 0) >> 2 = 4, while the true length is 5.
			return (x << 2) + y + z >> 2;
		}

		public static float ApproximateVectorLength(float p_x, float p_y, float p_z)
		{
			float x = Mathf.Abs(p_x);
			float y = Mathf.Abs(p_y);
			float z = Mathf.Abs(p_z);

			float temp;

			if (x < y)
			{
				temp = x;
				x = y;
				y = temp;
			}

			if (x < z)
			{
				temp = x;
				x = z;
				z = temp;
			}

			return (x * 4f + y + z) / 4f;
		}

		/// <summary>The float approximation for a Vector3.</summary>
		public static float ApproximateVectorLength(Vector3 p_v)
		{
			return ApproximateVectorLength(p_v.x, p_v.y, p_v.z);
		}

		/// <summary>
		/// Divides by the approximate length; near zero (not above 1e-07) returns the vector
		/// unchanged — no division before the guard, so it is also safe at exactly zero length.
		/// </summary>
		public static Vector3 NormalizeVectorGuarded(Vector3 p_v)
		{
			float magnitude = ApproximateVectorLength(p_v);
			return magnitude > 1.0E-07f ? p_v / magnitude : p_v;
		}

		public static bool IsNegative(float p_value)
		{
			// Reads the sign bit, so -0.0f and negative NaNs also count as negative.
			return System.BitConverter.SingleToInt32Bits(p_value) < 0;
		}
	}
}
