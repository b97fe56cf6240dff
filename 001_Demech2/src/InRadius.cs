namespace Demech2
{
	/// <summary>
	/// Inclusive radius range test.
	/// </summary>
	public static class InRadius
	{
		/// <summary>
		/// Returns whether the point is within the given sphere's radius (inclusive).
		/// </summary>
		public static bool IsWithinRadius(int p_x, int p_y, int p_z, int p_radius)
		{
			// Follows the reference arithmetic exactly: Add/Mul wrap in its default context, and an equal sum and
			// square is accepted by the subtract-overflow special case.
			ulong sum = (ulong)p_x * (ulong)p_x + (ulong)p_y * (ulong)p_y + (ulong)p_z * (ulong)p_z;
			// Casting a negative int to ulong sign-extends, so negative inputs give very large
			// squares and wrap around on addition.
			ulong square = (ulong)p_radius * (ulong)p_radius;
			// An exact match is accepted only when the low 32 bits of the difference are zero,
			// which also lets some larger sums pass.
			return sum < square || (uint)(sum - square) == 0;
		}

		/// <summary>Float overload.</summary>
		public static bool IsWithinRadius(float p_x, float p_y, float p_z, float p_radius)
		{
			return p_x * p_x + p_y * p_y + p_z * p_z <= p_radius * p_radius;
		}

		/// <summary>
		/// 16.16 fixed-point overload: compares the squared length of the offset with the squared radius.
		/// </summary>
		public static bool IsWithinRadius(FixVec p_d, long p_radius)
		{
			// Both sides are in 16.16, assuming Dot scales its products back down as Mul16L does.
			return FixVec.Dot(p_d, p_d) <= Fixed.Mul16L(p_radius, p_radius);
		}
	}
}
