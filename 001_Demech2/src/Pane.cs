/*
 * Inclusive rectangle with corners (X0, Y0) and (X1, Y1).
 */
using UnityEngine;
namespace Demech2
{
	public struct Pane
	{
		public int X0;
		public int Y0;
		public int X1;
		public int Y1;
		public Pane(int p_x0, int p_y0, int p_x1, int p_y1)
		{
			X0 = p_x0;
			Y0 = p_y0;
			X1 = p_x1;
			Y1 = p_y1;
		}
		public int Width
		{
			get
			{
				// Both edges count, so X0 = 0 and X1 = 319 give a width of 320.
				return X1 - X0 + 1;
			}
		}
		public int Height
		{
			get
			{
				return Y1 - Y0 + 1;
			}
		}
		public override string ToString()
		{
			return string.Format("({0},{1})-({2},{3})", new object[] { X0, Y0, X1, Y1 });
		}
	}
}
