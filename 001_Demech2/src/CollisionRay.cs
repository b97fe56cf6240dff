/*
 * A ray held as start, end, deltas, direction and length. m_state records whether direction and
 * length are not yet built (c_rayNone), built with Fixed.ApproxLength (c_rayFixed), or built with
 * Fixed.Length16 (c_rayFloat). A ray made from a segment builds its direction and length only when
 * first needed, through GetRayLength or SetRayLength. A ray made from a direction is complete at
 * once. ClipRaySlab gives the per-axis interval test that the quadtree ray walk combines.
 */
namespace Demech2
{
	public struct CollisionRay
	{
		public const int c_rayNone = 0;
		public const int c_rayFixed = 1;
		public const int c_rayFloat = 2;

		public long m_x0, m_y0, m_z0, m_x1, m_y1, m_z1;
		public long m_dx, m_dy, m_dz, m_dirX, m_dirY, m_dirZ;
		public long m_length;
		public int m_state;

		public FixVec Start { get { return new FixVec(m_x0, m_y0, m_z0); } }
		public FixVec End { get { return new FixVec(m_x1, m_y1, m_z1); } }
		public FixVec Direction { get { return new FixVec(m_dirX, m_dirY, m_dirZ); } }

		public static CollisionRay BuildRayFromSegment(FixVec p_start, FixVec p_end)
		{
			return new CollisionRay {
				m_x0 = p_start.X, m_y0 = p_start.Y, m_z0 = p_start.Z,
				m_x1 = p_end.X, m_y1 = p_end.Y, m_z1 = p_end.Z,
				m_dx = p_end.X - p_start.X, m_dy = p_end.Y - p_start.Y, m_dz = p_end.Z - p_start.Z,
				m_state = c_rayNone
			};
		}

		public static CollisionRay BuildRayFromDirection(FixVec p_start, FixVec p_direction, long p_length)
		{
			CollisionRay result = new CollisionRay {
				m_x0 = p_start.X, m_y0 = p_start.Y, m_z0 = p_start.Z,
				m_dirX = p_direction.X, m_dirY = p_direction.Y, m_dirZ = p_direction.Z,
				m_dx = Fixed.Mul16L(p_length, p_direction.X), m_dy = Fixed.Mul16L(p_length, p_direction.Y), m_dz = Fixed.Mul16L(p_length, p_direction.Z),
				m_length = p_length, m_state = c_rayFixed
			};
			// The end is derived from the scaled deltas, so m_x1 − m_x0 equals m_dx exactly.
			result.m_x1 = result.m_dx + result.m_x0;
			result.m_y1 = result.m_dy + result.m_y0;
			result.m_z1 = result.m_dz + result.m_z0;
			return result;
		}

		public long GetRayLength()
		{
			if (m_state == c_rayNone) BuildRayFixed();
			return m_length;
		}

		public void BuildRayFixed()
		{
			if (m_state != c_rayNone) return;
			m_length = Fixed.ApproxLength(m_dx, m_dy, m_dz);
			// A zero-length segment leaves the state at c_rayNone, so every later GetRayLength
			// recomputes and returns 0, and SetRayLength changes nothing.
			if (m_length > 0)
			{
				m_dirX = Fixed.Div16L(m_dx, m_length);
				m_dirY = Fixed.Div16L(m_dy, m_length);
				m_dirZ = Fixed.Div16L(m_dz, m_length);
				m_state = c_rayFixed;
			}
		}

		public void BuildRayFloat()
		{
			if (m_state == c_rayFloat) return;
			// Recomputes the deltas from the endpoints instead of reading m_dx. Unlike
			// BuildRayFixed, it marks the ray built even at zero length, and the previous
			// direction is kept in that case.
			long dx = m_x1 - m_x0, dy = m_y1 - m_y0, dz = m_z1 - m_z0;
			long length = Fixed.Length16(dx, dy, dz);
			if (length > 0)
			{
				m_dirX = Fixed.Div16L(dx, length); m_dirY = Fixed.Div16L(dy, length); m_dirZ = Fixed.Div16L(dz, length);
			}
			m_length = length;
			m_state = c_rayFloat;
		}

		public void SetRayLength(long p_length)
		{
			if (m_state == c_rayNone) BuildRayFixed();
			if (m_state == c_rayNone) return;
			m_x1 = Fixed.Mul16L(m_dirX, p_length) + m_x0;
			m_y1 = Fixed.Mul16L(m_dirY, p_length) + m_y0;
			m_z1 = Fixed.Mul16L(m_dirZ, p_length) + m_z0;
			m_dx = m_x1 - m_x0; m_dy = m_y1 - m_y0; m_dz = m_z1 - m_z0;
			m_length = p_length;
		}

		public void SetRayEnd(long p_x1, long p_y1, long p_z1)
		{
			m_x1 = p_x1; m_y1 = p_y1; m_z1 = p_z1;
			m_dx = p_x1 - m_x0; m_dy = p_y1 - m_y0; m_dz = p_z1 - m_z0;
			// The old mode is saved and the state cleared so that the matching builder runs again
			// instead of returning early. An unbuilt ray only has its direction and length zeroed
			// and stays lazy.
			int state = m_state;
			m_state = c_rayNone;
			switch (state)
			{
				case c_rayFixed: BuildRayFixed(); break;
				case c_rayFloat: BuildRayFloat(); break;
				default: m_dirX = m_dirY = m_dirZ = m_length = 0; break;
			}
		}

		public void ClipRayToGround(long p_y)
		{
			// A ray with no vertical delta is left unchanged, which avoids dividing by zero.
			// Otherwise the new length comes from the height gap times the current length, divided
			// by m_dy.
			if (m_dy != 0) SetRayLength(Fixed.Div16L(Fixed.Mul16L(p_y - m_y0, GetRayLength()), m_dy));
		}

		/// <summary>
		/// Returns true when the ray misses the slab entirely. Otherwise it returns false, with the
		/// entry and exit parameters ordered so that p_tMin ≤ p_tMax; a negative delta swaps them.
		/// </summary>
		public static bool ClipRaySlab(long p_origin, long p_delta, long p_min, long p_max, out long p_tMin, out long p_tMax)
		{
			long t1, t2;
			if (p_delta == 0)
			{
				if (p_origin < p_min || p_origin > p_max)
				{
					p_tMin = p_tMax = 0;
					return true;
				}
				// A ray parallel to the slab and inside it gets an effectively unbounded interval,
				// so this axis never narrows the others.
				t1 = -2305843009213693951L;
				t2 = 2305843009213693951L;
			}
			else
			{
				t1 = Fixed.Div16L(p_min - p_origin, p_delta);
				t2 = Fixed.Div16L(p_max - p_origin, p_delta);
			}
			if (t2 < t1) { p_tMin = t2; p_tMax = t1; } else { p_tMin = t1; p_tMax = t2; }
			return false;
		}
	}
}
