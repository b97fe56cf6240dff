/*
 * Tracks which square grid cell an object's X/Z position falls in and reports when that cell
 * changes; SetGridObject must set the cell size first.
 */
using System;

namespace Demech2
{
	public sealed class GridObject
	{
		private const int Unit = 16384;
		private int m_cell;
		private int m_snapDist;
		private bool m_snaps;
		public int m_anchorX;
		public int m_anchorZ;
		private int m_cellX;
		private int m_cellZ;

		public void SetGridObject(int p_span, bool p_hasChildren)
		{
			if (p_hasChildren)
			{ m_cell = ((p_span / Unit) + 1) * Unit; m_snaps = true; }
			else
			{ m_cell = (((p_span / 3) / Unit) + 1) * Unit; m_snaps = false; }
			// The snap distance is 9/16 of a cell. A span of 40000 with children gives a cell of
			// 49152 and a snap distance of 27648.
			m_snapDist = ((m_cell >> 3) + m_cell) >> 1;
			m_anchorX = m_anchorZ = m_cellX = m_cellZ = 0;
		}

		public bool UpdateGridObject(int p_x, int p_z)
		{
			if (m_cell == 0) return false;
			int nx = p_x;
			int nz = p_z;
			int cellX = m_cellX;
			int cellZ = m_cellZ;
			if (m_snaps)
			{
				if (Math.Abs(nx - m_anchorX) > m_snapDist
					|| Math.Abs(nz - m_anchorZ) > m_snapDist)
				{
					// Snapping rounds to the nearest cell, away from zero at the half. It is
					// recomputed only once the position strays past the snap distance from the
					// anchor.
					cellX = (nx + (nx >= 0 ? m_cell >> 1 : -(m_cell >> 1))) / m_cell;
					cellZ = (nz + (nz >= 0 ? m_cell >> 1 : -(m_cell >> 1))) / m_cell;
				}
			}
			else
			{ cellX = nx / m_cell; cellZ = nz / m_cell; }
			if (cellX == m_cellX && cellZ == m_cellZ) return false;
			m_cellX = cellX;
			m_cellZ = cellZ;
			m_anchorX = m_cellX * m_cell;
			m_anchorZ = m_cellZ * m_cell;
			return true;
		}
	}
}
