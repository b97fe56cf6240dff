/*
 * Float counterpart of Fixed.Heading: returns degrees measured from +z toward +x, with the same
 * axis and zero-vector cases.
 */
using UnityEngine;
namespace Demech2
{
	public static class FloatMath
	{
		public static float FixedAtan2(float p_x, float p_z)
		{
			if (global::System.Math.Abs(p_x) < 1E-07f)
			{
				if (global::System.Math.Abs(p_z) < 1E-07f)
				{
					return 45f;
				}
				if (!(p_z < 0f))
				{
					return 0f;
				}
				return 180f;
			}
			if (global::System.Math.Abs(p_z) < 1E-07f)
			{
				if (!(p_x < 0f))
				{
					return 90f;
				}
				return -90f;
			}
			// 57.29578 converts radians to degrees.
			return Mathf.Atan2(p_x, p_z) * 57.29578f;
		}
	}
}
