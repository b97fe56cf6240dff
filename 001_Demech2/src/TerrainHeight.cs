using System;
using System.Collections.Generic;
using UnityEngine;

namespace Demech2
{
	/// <summary>
	/// Determines terrain Y for a 2D point —
	/// the highest upward-facing surface at most ten units above it.
	/// </summary>
	public abstract class TerrainHeight
	{
		const long RayLift = 655360L;

		protected FixVec hitNormal;

		protected readonly List<GroundShape> shapes = new List<GroundShape>();

		/// <summary>Normal of the surface found by the last height query.</summary>
		public FixVec GroundNormal { get; protected set; }

		public int ShapeCount
		{
			get { return shapes.Count; }
		}

		/// <summary>Lets a subclass supply the height itself; returns false to query the shapes.</summary>
		protected virtual bool OwnTerrainHeight(FixVec p_at, out long p_height)
		{
			p_height = 0L;
			return false;
		}

		protected void AddShape(GroundShape p_shape)
		{
			shapes.Add(p_shape);
		}

		// World pose and scale of a node component.
		protected abstract WorldPose GetNodePose(object p_node);

		static FixVec Min(FixVec p_a, FixVec p_b)
		{
			return new FixVec(Math.Min(p_a.X, p_b.X), Math.Min(p_a.Y, p_b.Y), Math.Min(p_a.Z, p_b.Z));
		}

		static FixVec Max(FixVec p_a, FixVec p_b)
		{
			return new FixVec(Math.Max(p_a.X, p_b.X), Math.Max(p_a.Y, p_b.Y), Math.Max(p_a.Z, p_b.Z));
		}

		/// <summary>
		/// Recomputes one shape's world bounding box from its nodes' local corners; skipped while
		/// the first node's pose is unchanged since the last build.
		/// </summary>
		protected void UpdateBox(GroundShape p_shape)
		{
			WorldPose pose = GetNodePose(p_shape.Nodes[0]);
			// Only the first node's pose is compared, so a shape whose other nodes move while the
			// first stays still keeps its old box.
			if (p_shape.BoxBuilt && pose.Equals(p_shape.Pose)) // node not moved since the last build
			{
				return;
			}

			p_shape.Pose = pose;
			p_shape.BoxBuilt = true;
			// Start from the extreme values so the first transformed corner replaces both bounds.
			FixVec min = new FixVec(long.MaxValue, long.MaxValue, long.MaxValue);
			FixVec max = new FixVec(long.MinValue, long.MinValue, long.MinValue);
			for (int p = 0; p < p_shape.Nodes.Length; p++)
			{
				WorldPose nodePose = GetNodePose(p_shape.Nodes[p]);
				foreach (FixVec corner in p_shape.Local[p])
				{
					FixVec world = nodePose.TransformPoint(corner);
					min = Min(min, world);
					max = Max(max, world);
				}
			}

			p_shape.BoxMin = min;
			p_shape.BoxMax = max;
		}

		// ---------------------------------------------------------------------
		// Induced quadtree over the shape's own extent (XZ cells).
		// ---------------------------------------------------------------------

		const int LeafFaces = 25;

		protected sealed class Node
		{
			public long MinX;
			public long MaxX;
			public long MinY;
			public long MaxY;
			public long MinZ;
			public long MaxZ;
			public int[] Faces; // face indices (leaf only)
			public Node[] Children = new Node[4]; // sw, se, nw, ne (null when collapsed)
		}

		protected sealed class GroundShape
		{
			public int Kind; // 0: box only, otherwise a mesh with a quadtree
			public object[] Nodes;
			public WorldPose Pose;
			public FixVec[][] Local;
			public FixVec BoxMin;
			public FixVec BoxMax;
			public FixVec[] Vertices;
			public int[] Triangles;
			public FixVec[] Normals;
			public int[] PolygonFirst;
			public Node Root;
			public int[][] LocalTriangles;
			public bool[] LocalMirrored;
			public WorldPose FacesPose;
			public bool BoxBuilt;
		}

		/// <summary>Terrain height in world units at a Unity position; leaves the stored normals untouched.</summary>
		public float GetTerrainHeight(Vector3 p_at)
		{
			// The fixed-point query overwrites GroundNormal and hitNormal; both are saved here and
			// restored afterwards.
			FixVec groundNormal = GroundNormal;
			FixVec lastHitNormal = hitNormal;
			long height = GetTerrainHeight(FixVec.FromFloat(p_at));
			GroundNormal = groundNormal;
			hitNormal = lastHitNormal;
			// 16.16 to float: 65536 raw equals 1.0f.
			return height / 65536f;
		}

		/// <summary>Highest surface at or below ten units above the point (16.16), never below zero.</summary>
		public long GetTerrainHeight(FixVec p_at)
		{
			long own;
			if (OwnTerrainHeight(p_at, out own))
			{
				return own;
			}

			// The query starts ten units above the point (655360 = 10 << 16), so surfaces up to
			// ten units higher still count as ground.
			long start = p_at.Y + RayLift;
			// Best starts at zero, so heights at or below zero are never chosen and the result is
			// never negative.
			long best = 0L;
			GroundNormal = Up;
			foreach (GroundShape shape in shapes)
			{
				if (shape.Kind == 0)
				{
					UpdateBox(shape);
					if (p_at.X >= shape.BoxMin.X && p_at.X <= shape.BoxMax.X && p_at.Z >= shape.BoxMin.Z && p_at.Z <= shape.BoxMax.Z)
					{
						// A box shape reports its top face as the ground and always gives the
						// normal Up.
						long top = shape.BoxMax.Y;
						if (top <= start && top > best)
						{
							best = top;
							GroundNormal = Up;
						}
					}
				}
				else
				{
					// Mesh shapes are searched through their quadtree, which may raise best and
					// set GroundNormal.
					RayQuadtree(shape, shape.Root, p_at.X, p_at.Z, start, ref best);
				}
			}

			return best;
		}

		/// <summary>Builds the full induced tree of one mesh into p_shape.Root.</summary>
		protected static void BuildQuadtreeFrom(GroundShape p_shape, List<FixVec> vertices, List<int> triangles)
		{
			// An empty mesh leaves Root null, and a null root is skipped by the ray search.
			if (vertices.Count == 0)
			{
				return;
			}

			p_shape.Vertices = vertices.ToArray();
			p_shape.Triangles = triangles.ToArray();
			p_shape.Normals = new FixVec[p_shape.Triangles.Length / 3];
			for (int t = 0; t < p_shape.Normals.Length; t++)
			{
				FixVec v0 = p_shape.Vertices[p_shape.Triangles[t * 3]];
				FixVec v1 = p_shape.Vertices[p_shape.Triangles[t * 3 + 1]];
				FixVec v2 = p_shape.Vertices[p_shape.Triangles[t * 3 + 2]];
				p_shape.Normals[t] = UnitCross(v1 - v0, v2 - v0);
			}

			// Consecutive triangles sharing their first vertex form one polygon (a fan);
			// PolygonFirst holds each polygon's first triangle plus a closing entry.
			List<int> breaks = new List<int>();
			for (int t = 0; t < p_shape.Normals.Length; t++)
			{
				// A new polygon starts wherever a triangle's first vertex differs from the
				// previous triangle's; for first vertices 5,5,9 the breaks are 0 and 2.
				if (t == 0 || p_shape.Triangles[t * 3] != p_shape.Triangles[(t - 1) * 3])
				{
					breaks.Add(t);
				}
			}

			// The closing entry lets polygon f run from PolygonFirst[f] to PolygonFirst[f + 1]
			// without a bounds check.
			breaks.Add(p_shape.Normals.Length);
			p_shape.PolygonFirst = breaks.ToArray();

			FixVec boundsMin = p_shape.Vertices[0];
			FixVec boundsMax = p_shape.Vertices[0];
			// Bounds of the mesh, the root cell's extent.
			foreach (FixVec v in p_shape.Vertices)
			{
				boundsMin = Min(boundsMin, v);
				boundsMax = Max(boundsMax, v);
			}

			Node root = new Node { MinX = boundsMin.X, MaxX = boundsMax.X, MinY = boundsMin.Y, MaxY = boundsMax.Y, MinZ = boundsMin.Z, MaxZ = boundsMax.Z };
			for (int i = 0; i < 4; i++)
			{
				root.Children[i] = BuildQuadtreeChild(p_shape, root, i, 0);
			}

			p_shape.Root = root;
		}

		static FixVec UnitCross(FixVec p_u, FixVec p_v)
		{
			// Scales the cross product down until its square fits, then normalizes it to unit length.
			long cx = Fixed.Mul16L(p_u.Y, p_v.Z) - Fixed.Mul16L(p_u.Z, p_v.Y);
			long cy = Fixed.Mul16L(p_u.Z, p_v.X) - Fixed.Mul16L(p_u.X, p_v.Z);
			long cz = Fixed.Mul16L(p_u.X, p_v.Y) - Fixed.Mul16L(p_u.Y, p_v.X);
			// Halving all three components keeps the direction and stops cx*cx + cy*cy + cz*cz
			// from overflowing a long; each square stays below 2^60.
			while (Math.Abs(cx) >= 1073741824 || Math.Abs(cy) >= 1073741824 || Math.Abs(cz) >= 1073741824)
			{
				cx >>= 1;
				cy >>= 1;
				cz >>= 1;
			}

			long length = Fixed.Sqrt(cx * cx + cy * cy + cz * cz);
			// A degenerate triangle gives a zero normal; its Y is not positive, so the height
			// searches skip it.
			return length <= 0L ? FixVec.Zero : new FixVec((cx << 16) / length, (cy << 16) / length, (cz << 16) / length);
		}

		/// <summary>
		/// Floors a 16.16 value to the whole unit.
		/// </summary>
		protected static long FloorUnit(long p_value)
		{
			// Clears the 16 fraction bits; with two's complement, negative values round toward
			// minus infinity (-1.5 becomes -2.0).
			return p_value & ~65535L;
		}

		static Node BuildQuadtreeChild(GroundShape p_shape, Node p_node, int p_quadrant, int p_depth)
		{
			// The midpoint is floored to a whole unit and the upper child starts one raw step after
			// it, so the children share no cell line and leave no gap.
			long midX = FloorUnit((p_node.MaxX + p_node.MinX) >> 1);
			long midZ = FloorUnit((p_node.MaxZ + p_node.MinZ) >> 1);
			// Bit 0 of the quadrant picks the upper X half and bit 1 the upper Z half (0 sw, 1 se,
			// 2 nw, 3 ne).
			long cMinX = (p_quadrant & 1) != 0 ? midX + 1L : p_node.MinX;
			long cMaxX = (p_quadrant & 1) != 0 ? p_node.MaxX : midX;
			long cMinZ = (p_quadrant & 2) != 0 ? midZ + 1L : p_node.MinZ;
			long cMaxZ = (p_quadrant & 2) != 0 ? p_node.MaxZ : midZ;
			// Once a cell is one unit wide or less, a child would be empty or inverted and is left
			// null.
			if (cMinX >= cMaxX || cMinZ >= cMaxZ)
			{
				return null; // collapsed cell
			}

			List<int> overlapping = new List<int>();
			// Y extent of the faces in this cell.
			long yMin = long.MaxValue;
			long yMax = long.MinValue;
			for (int f = 0; f + 1 < p_shape.PolygonFirst.Length; f++)
			{
				if (!FaceOverlapsBox(p_shape, f, cMinX, cMaxX, cMinZ, cMaxZ, out long faceMin, out long faceMax))
				{
					continue; // cell and face do not overlap
				}

				overlapping.Add(f);
				// Past LeafFaces overlapping faces the cell is split and rebuilt from its
				// children; depth is capped at 24 so the recursion ends even when many faces share
				// one spot.
				if (overlapping.Count > LeafFaces && p_depth < 24)
				{
					Node cell = new Node { MinX = cMinX, MaxX = cMaxX, MinZ = cMinZ, MaxZ = cMaxZ };
					long leafMin = yMin;
					long leafMax = yMax;
					yMin = long.MaxValue;
					yMax = long.MinValue;
					for (int q = 0; q < 4; q++)
					{
						Node child = cell.Children[q] = BuildQuadtreeChild(p_shape, cell, q, p_depth + 1);
						if (child != null)
						{
							yMax = Math.Max(yMax, child.MaxY);
							yMin = Math.Min(yMin, child.MinY);
						}
					}

					cell.MaxY = yMax;
					cell.MinY = yMin;
					// With no child, yMin is still long.MaxValue; the split is dropped and this cell
					// stays a leaf that keeps its faces.
					if (yMin == long.MaxValue) // every child collapsed
					{
						cell.MinY = cell.MaxY = 0L;
						yMin = leafMin;
						yMax = leafMax;
					}
					else
					{
						return cell;
					}
				}

				yMax = Math.Max(yMax, faceMax);
				yMin = Math.Min(yMin, faceMin);
			}

			// An empty leaf gets a Y range of zero to zero and null Faces.
			if (overlapping.Count == 0)
			{
				yMin = yMax = 0L;
			}

			// A leaf's Faces holds polygon indices, not triangle indices; the ray search walks
			// each polygon's triangles through PolygonFirst.
			return new Node { MinX = cMinX, MaxX = cMaxX, MinY = yMin, MaxY = yMax, MinZ = cMinZ, MaxZ = cMaxZ, Faces = overlapping.Count > 0 ? overlapping.ToArray() : null };
		}

		// Tests a polygon's X-Z bounds against a cell (inclusive) and returns the polygon's Y extent.
		static bool FaceOverlapsBox(GroundShape p_shape, int p_face, long p_minX, long p_maxX, long p_minZ, long p_maxZ, out long p_minY, out long p_maxY)
		{
			FixVec min = new FixVec(long.MaxValue, long.MaxValue, long.MaxValue);
			FixVec max = new FixVec(long.MinValue, long.MinValue, long.MinValue);
			for (int vb = p_shape.PolygonFirst[p_face]; vb < p_shape.PolygonFirst[p_face + 1]; vb++)
			{
				for (int v = 0; v < 3; v++)
				{
					FixVec vertex = p_shape.Vertices[p_shape.Triangles[vb * 3 + v]];
					min = Min(min, vertex);
					max = Max(max, vertex);
				}
			}

			p_minY = min.Y;
			p_maxY = max.Y;
			// Only the X-Z bounds are tested, edges included, so a polygon can sit in a cell its
			// triangles do not reach.
			return min.X <= p_maxX && max.X >= p_minX && min.Z <= p_maxZ && max.Z >= p_minZ;
		}

		protected static readonly FixVec Up = new FixVec(0, 65536, 0);

		/// <summary>
		/// Y of the face's plane at (x, z); the normal must point upward.
		/// </summary>
		static long PlaneHeight(GroundShape p_shape, int p_face, FixVec p_normal, long p_x, long p_z)
		{
			FixVec vertex = p_shape.Vertices[p_shape.Triangles[p_face * 3]];
			// Solves n.x(x - x0) + n.y(y - y0) + n.z(z - z0) = 0 for y; n.y must be positive, or
			// the division fails or flips the sign.
			return vertex.Y
				- Fixed.Div16L(
					Fixed.Mul16L(p_x - vertex.X, p_normal.X)
					+ Fixed.Mul16L(p_z - vertex.Z, p_normal.Z),
					p_normal.Y);
		}

		protected bool GetQuadtreeTop(GroundShape p_shape, Node p_node, long p_x, long p_z, out long p_top)
		{
			p_top = 0L;
			if (p_node == null)
			{
				return false;
			}

			if (p_node.MinX > p_x || p_node.MaxX < p_x || p_node.MinZ > p_z || p_node.MaxZ < p_z)
			{
				return false;
			}

			if (p_node.Faces == null)
			{
				for (int i = 0; i < 4; i++)
				{
					if (GetQuadtreeTop(p_shape, p_node.Children[i], p_x, p_z, out p_top))
					{
						return true;
					}
				}

				// An inner node that holds the point counts as a hit with height zero even when no
				// child contains it.
				p_top = 0L; // no child contains the point
				return true;
			}

			foreach (int face in p_node.Faces)
			{
				for (int f = p_shape.PolygonFirst[face]; f < p_shape.PolygonFirst[face + 1]; f++)
				{
					FixVec normal = p_shape.Normals[f];
					if (normal.Y <= 0L) // only upward faces
					{
						continue;
					}

					if (IsPointInFaceXZ(p_shape, f, p_x, p_z))
					{
						p_top = PlaneHeight(p_shape, f, normal, p_x, p_z);
						hitNormal = normal;
						return true;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Highest face top at (x, z) at or below the ray top <paramref name="p_start"/>.
		/// A subtree whose maximum height cannot improve the current best, or whose lowest height
		/// lies above the ray origin, is skipped — so a vertical segment over one grid column
		/// visits few nodes instead of the whole shape.
		/// </summary>
		protected void RayQuadtree(GroundShape p_shape, Node p_node, long p_x, long p_z, long p_start, ref long p_best)
		{
			if (p_node == null)
			{
				return;
			}

			if (p_node.MinX > p_x || p_node.MaxX < p_x || p_node.MinZ > p_z || p_node.MaxZ < p_z)
			{
				return;
			}

			// Prunes subtrees that are entirely at or below the current best, or that start above
			// the ray top.
			if (p_node.MaxY <= p_best || p_node.MinY > p_start)
			{
				return;
			}

			if (p_node.Faces == null)
			{
				for (int i = 0; i < 4; i++)
				{
					RayQuadtree(p_shape, p_node.Children[i], p_x, p_z, p_start, ref p_best);
				}

				return;
			}

			foreach (int face in p_node.Faces)
			{
				for (int f = p_shape.PolygonFirst[face]; f < p_shape.PolygonFirst[face + 1]; f++)
				{
					FixVec normal = p_shape.Normals[f];
					if (normal.Y <= 0L) // only top faces
					{
						continue;
					}

					if (IsPointInFaceXZ(p_shape, f, p_x, p_z))
					{
						long height = PlaneHeight(p_shape, f, normal, p_x, p_z);
						// Ties keep the first face found; the later face needs a strictly greater
						// height.
						if (height <= p_start && height > p_best)
						{
							p_best = height;
							GroundNormal = normal; // the surface under the query
						}
					}
				}
			}
		}

		/// <summary>
		/// Inside-or-on triangle test on X-Z, on the 16.16 values.
		/// </summary>
		static bool IsPointInFaceXZ(GroundShape p_shape, int p_face, long p_x, long p_z)
		{
			FixVec a = p_shape.Vertices[p_shape.Triangles[p_face * 3]];
			FixVec b = p_shape.Vertices[p_shape.Triangles[p_face * 3 + 1]];
			FixVec c = p_shape.Vertices[p_shape.Triangles[p_face * 3 + 2]];
			long ab = Edge(a, b, p_x, p_z);
			long bc = Edge(b, c, p_x, p_z);
			long ac = Edge(c, a, p_x, p_z);
			// inside or on an edge, either winding
			bool negative = ab < 0 || bc < 0 || ac < 0;
			bool positive = ab > 0 || bc > 0 || ac > 0;
			return !(negative && positive);
		}

		// 2D cross product of (b - a) and (p - a) on X-Z.
		static long Edge(FixVec p_a, FixVec p_b, long p_x, long p_z)
		{
			// Products go through Mul16L, so the result is in 16.16 and keeps the same sign as the
			// plain cross product.
			return Fixed.Mul16L(p_b.X - p_a.X, p_z - p_a.Z) - Fixed.Mul16L(p_b.Z - p_a.Z, p_x - p_a.X);
		}
	}
}
