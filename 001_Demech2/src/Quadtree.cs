/*
 * Builds a quadtree over a shape's faces, splitting only in X and Z, while each node records the Y
 * range of what it holds. The tree then answers ray hits and above-or-below point queries. The
 * root is sized from all world vertices. Each child becomes a leaf of up to 25 faces or, when a
 * 26th face overlaps it, is rebuilt as four smaller children. A face goes into every leaf its X/Z
 * bounding box touches. Both queries treat a node with an empty Faces array as interior.
 */
using System.Collections.Generic;

namespace Demech2
{
	public sealed class QuadtreeNode
	{
		public long MinX;
		public long MaxX;
		public long MinY;
		public long MaxY;
		public long MinZ;
		public long MaxZ;
		public readonly QuadtreeNode[] Children = new QuadtreeNode[4];
		public int[] Faces = new int[0];
	}

	public static class Quadtree
	{
		private const long Max = 2305843009213693951L;

		public static void BuildShapeQuadtree(Shape p_shape)
		{
			FixVec[] vertices = p_shape.FxWorldVertices;
			if (vertices.Length == 0) return;

			FixVec first = vertices[0];
			QuadtreeNode root = new QuadtreeNode {
				MinX = first.X, MaxX = first.X,
				MinY = first.Y, MaxY = first.Y,
				MinZ = first.Z, MaxZ = first.Z
			};
			for (int i = 1; i < vertices.Length; i++)
			{
				FixVec v = vertices[i];
				if (root.MaxX < v.X) root.MaxX = v.X;
				if (root.MinX > v.X) root.MinX = v.X;
				if (root.MaxZ < v.Z) root.MaxZ = v.Z;
				if (root.MinZ > v.Z) root.MinZ = v.Z;
				if (root.MaxY < v.Y) root.MaxY = v.Y;
				if (root.MinY > v.Y) root.MinY = v.Y;
			}
			p_shape.Quadtree = root;
			for (int q = 0; q < 4; q++)
				root.Children[q] = BuildQuadtreeChild(root, q, p_shape, 0);
		}

		private static QuadtreeNode BuildQuadtreeChild(QuadtreeNode p_node, int p_quadrant, Shape p_shape, int p_depth)
		{
			long minX, maxX, minZ, maxZ;
			if ((p_quadrant & 1) != 0)
			{
				// The upper half starts one raw step past the midpoint so the halves don't
				// share the midpoint edge and leave no gap.
				minX = (p_node.MaxX + p_node.MinX) / 2 + 1L;
				maxX = p_node.MaxX;
			}
			else { minX = p_node.MinX; maxX = (p_node.MaxX + p_node.MinX) / 2; }
			if ((p_quadrant & 2) != 0)
			{
				minZ = (p_node.MaxZ + p_node.MinZ) / 2 + 1L;
				maxZ = p_node.MaxZ;
			}
			else { minZ = p_node.MinZ; maxZ = (p_node.MaxZ + p_node.MinZ) / 2; }
			// A half that has shrunk to zero width returns null. With MinX 0 and MaxX 1, both X
			// halves are null.
			if (minX >= maxX || minZ >= maxZ) return null;

			FixVec[] vertices = p_shape.FxWorldVertices;
			ushort[][] faces = p_shape.Faces;
			List<int> assigned = new List<int>(25);
			long minY = Max;
			long maxY = -Max;
			for (int faceIndex = 0; faceIndex < faces.Length; faceIndex++)
			{
				long faceMinY, faceMaxY;
				if (!FaceOverlapsBox(faces[faceIndex], vertices, minX, maxX,
					minZ, maxZ, out faceMinY, out faceMaxY)) continue;
				// On the 26th overlapping face, when the depth is below 24, the faces gathered so
				// far are dropped and the node is rebuilt as four children whose Y ranges it
				// combines. At depth 24 it keeps every face instead.
				if (assigned.Count + 1 > 25 && p_depth < 24)
				{
					QuadtreeNode subdivided = new QuadtreeNode {
						MinX = minX, MaxX = maxX, MinZ = minZ, MaxZ = maxZ
					};
					minY = Max;
					maxY = -Max;
					for (int q = 0; q < 4; q++)
					{
						QuadtreeNode child = subdivided.Children[q] =
							BuildQuadtreeChild(subdivided, q, p_shape, p_depth + 1);
						if (child != null)
						{
							if (child.MaxY > maxY) maxY = child.MaxY;
							if (child.MinY < minY) minY = child.MinY;
						}
					}
					subdivided.MaxY = maxY;
					subdivided.MinY = minY;
					return subdivided;
				}
				if (faceMaxY > maxY) maxY = faceMaxY;
				if (minY > faceMinY) minY = faceMinY;
				assigned.Add(faceIndex);
			}
			// An empty leaf gets a flat Y range at zero instead of the inverted starting range.
			if (assigned.Count == 0) minY = maxY = 0;
			return new QuadtreeNode {
				MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY,
				MinZ = minZ, MaxZ = maxZ, Faces = assigned.ToArray()
			};
		}

		private static bool FaceOverlapsBox(ushort[] p_face, FixVec[] p_vertices,
			long p_minX, long p_maxX, long p_minZ, long p_maxZ,
			out long p_minY, out long p_maxY)
		{
			long minX = Max, minY = Max, minZ = Max;
			long maxX = -Max, maxY = -Max, maxZ = -Max;
			foreach (ushort index in p_face)
			{
				FixVec v = p_vertices[index];
				if (v.X < minX) minX = v.X;
				if (v.Y < minY) minY = v.Y;
				if (v.Z < minZ) minZ = v.Z;
				if (v.X > maxX) maxX = v.X;
				if (v.Y > maxY) maxY = v.Y;
				if (v.Z > maxZ) maxZ = v.Z;
			}
			p_minY = minY;
			p_maxY = maxY;
			// Overlap is inclusive on both X and Z. The face's Y range is reported whatever the
			// result.
			return minX <= p_maxX && maxX >= p_minX && minZ <= p_maxZ && maxZ >= p_minZ;
		}

		public static bool TestQuadtreeRay(QuadtreeNode p_node, Shape p_shape, ref CollisionRay p_ray)
		{
			if (p_node == null) return false;
			long tMin, tMax, part;
			// Intersects the ray's per-axis intervals with the node box, measured along the
			// direction fields. For a ray from BuildRayFromSegment these fields are zero until
			// BuildRayFixed or GetRayLength has run.
			if (CollisionRay.ClipRaySlab(p_ray.m_x0, p_ray.m_dirX,
					p_node.MinX, p_node.MaxX, out tMin, out tMax)) return false;
			if (CollisionRay.ClipRaySlab(p_ray.m_y0, p_ray.m_dirY,
					p_node.MinY, p_node.MaxY, out part, out long partMax)) return false;
			if (part > tMin) tMin = part;
			if (partMax < tMax) tMax = partMax;
			if (CollisionRay.ClipRaySlab(p_ray.m_z0, p_ray.m_dirZ,
					p_node.MinZ, p_node.MaxZ, out part, out partMax)) return false;
			if (part > tMin) tMin = part;
			if (partMax < tMax) tMax = partMax;
			if (tMax < tMin) return false;
			// The interval is then clipped to the ray itself, from its start to its current
			// length.
			if (tMin < 0) tMin = 0;
			part = p_ray.GetRayLength();
			if (part < tMax) tMax = part;
			if (tMax < tMin) return false;

			if (p_node.Faces.Length == 0)
				return TestQuadtreeChildrenRay(p_node, p_shape, ref p_ray);
			FixVec[] vertices = p_shape.FxWorldVertices;
			FixVec[] normals = p_shape.FxWorldNormals;
			ushort[][] faces = p_shape.Faces;
			// Returns on the first face that IntersectRayFace accepts, in stored order. p_ray is
			// passed by ref, so whatever that call writes into it reaches the caller.
			foreach (int index in p_node.Faces)
				if (ShapeCollision.IntersectRayFace(faces[index], normals[index], vertices, ref p_ray))
					return true;
			return false;
		}

		private static bool TestQuadtreeChildrenRay(QuadtreeNode p_node,
			Shape p_shape, ref CollisionRay p_ray)
		{
			long best = Max;
			// Each child gets its own copy of the incoming ray, and the shortest resulting hit is
			// kept, so the nearest quadrant wins rather than the first.
			CollisionRay testRay = p_ray;
			CollisionRay bestRay = new CollisionRay();
			for (int i = 0; i < 4; i++)
			{
				if (!TestQuadtreeRay(p_node.Children[i], p_shape, ref testRay)) continue;
				long length = testRay.GetRayLength();
				if (length < best) { best = length; bestRay = testRay; }
				testRay = p_ray;
			}
			// Only a hit shorter than this limit is copied back. Otherwise p_ray is left
			// untouched.
			if (best < 140737488289792L) { p_ray = bestRay; return true; }
			return false;
		}

		public static int ClassifyQuadtreePoint(QuadtreeNode p_node, Shape p_shape, FixVec p_at)
		{
			if (p_node == null) return 0;
			if (p_node.MinX > p_at.X || p_node.MaxX < p_at.X ||
			    p_node.MinZ > p_at.Z || p_node.MaxZ < p_at.Z) return 0;
			// 2 means the point lies above everything in the node, and 3 means below. 0 means it
			// is outside the node's X/Z footprint, which lets the parent try the next child.
			if (p_node.MaxY < p_at.Y) return 2;
			if (p_node.MinY > p_at.Y) return 3;
			if (p_node.Faces.Length == 0)
			{
				for (int q = 0; q < 4; q++)
				{
					int result = ClassifyQuadtreePoint(p_node.Children[q], p_shape, p_at);
					if (result != 0) return result;
				}
				return 2;
			}
			FixVec[] vertices = p_shape.FxWorldVertices;
			FixVec[] normals = p_shape.FxWorldNormals;
			ushort[][] faces = p_shape.Faces;
			foreach (int face in p_node.Faces)
			{
				// Only upward-facing faces whose X/Z outline contains the point decide the result.
				// The first such face gives 3 when the point is below its plane and 2 otherwise.
				if (normals[face].Y <= 0
					|| !ShapeCollision.IsPointInFace(faces[face], vertices, p_at.X, p_at.Z, 0, 2))
					continue;
				long y;
				return ShapeCollision.IsBelowFacePlane(faces[face], normals[face], vertices, p_at, out y) ? 3 : 2;
			}
			return 2;
		}
	}
}
