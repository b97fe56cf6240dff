/*
 * A 3×3 matrix plus a translation that places points in the world; poses compare field by field
 * exactly.
 */
namespace Demech2
{
	public struct WorldPose
	{
		public long M00, M01, M02, M10, M11, M12, M20, M21, M22;
		public FixVec Translation;

		public FixVec TransformPoint(FixVec p_v)
		{
			// Each result component is one matrix row times the point through Fixed.Mul16L, and
			// then the translation is added.
			return new FixVec(
				Fixed.Mul16L(M00, p_v.X) + Fixed.Mul16L(M01, p_v.Y) + Fixed.Mul16L(M02, p_v.Z),
				Fixed.Mul16L(M10, p_v.X) + Fixed.Mul16L(M11, p_v.Y) + Fixed.Mul16L(M12, p_v.Z),
				Fixed.Mul16L(M20, p_v.X) + Fixed.Mul16L(M21, p_v.Y) + Fixed.Mul16L(M22, p_v.Z)) + Translation;
		}

		public bool Equals(WorldPose p_other)
		{
			return M00 == p_other.M00 && M01 == p_other.M01 && M02 == p_other.M02 &&
				M10 == p_other.M10 && M11 == p_other.M11 && M12 == p_other.M12 &&
				M20 == p_other.M20 && M21 == p_other.M21 && M22 == p_other.M22 &&
				Translation == p_other.Translation;
		}
	}
}
