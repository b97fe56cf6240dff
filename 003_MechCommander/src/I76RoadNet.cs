/*
 * Splits road edge polylines into linked pieces of at most 24 intervals, snaps their points to
 * terrain height, and answers routing queries over them. The constructor chains every piece of
 * every road into one doubly linked list. The Last flag on a road's final piece marks where one
 * road stops and the next begins, and stepping and direction scans treat it as a wall.
 * NearestStation finds a station near a point, and Walk emits lane-offset route points between two
 * stations, going around a closed road the other way when that is shorter. Bridge ends are a
 * separate lookup keyed by rounded grid coordinates, filled by AddBridge and queried by BridgeAt.
 */
using System;
using System.Collections.Generic;

public sealed class I76RoadNet
{
	/// <summary>
	/// A run of consecutive stations copied from one road; Left and Right hold Count x,y,z triples
	/// with y replaced by sampled terrain height, and neighbouring pieces of a road repeat their
	/// boundary station.
	/// </summary>
	public sealed class Piece
	{
		///<summary>Index of the road the piece came from.</summary>
		public int Road;
		public int Type;
		public int Count;

		public Piece Next;
		public Piece Prev;

		/// <summary>
		/// Set on the final piece of a road; Step, Direction and LoopEnds stop here even though
		/// Next may point at the next road's first piece.
		/// </summary>
		public bool Last;

		/// <summary>
		/// Centre of the XZ bounding box of both edges, used by NearestStation to rank pieces.
		/// </summary>
		public float CenterX;
		public float CenterZ;

		public float[] Left;
		public float[] Right;
	}

	/// <summary>
	/// Sideways distance from the edge line to each emitted lane point.
	/// </summary>
	private const float LaneOffset = 2.45f;
	/// <summary>
	/// Squared 3D distance below which two right-edge points count as the same station.
	/// </summary>
	private const float SameStation = 0.001f;
	/// <summary>
	/// Squared XZ gap, 9 units, under which a road's first and last stations close it into a loop.
	/// </summary>
	private const float LoopClose = 81f;
	/// <summary>
	/// How many pieces, nearest by centre, NearestStation scans station by station.
	/// </summary>
	private const int Candidates = 8;

	public readonly List<Piece> Pieces = new List<Piece>();

	/// <summary>
	/// Each road gives left and right edge points as flat x,y,z arrays of equal length; previous
	/// carries across roads so all pieces form one chain.
	/// </summary>
	public I76RoadNet(IList<(int type, float[] left, float[] right)> p_roads, Func<float, float, float> p_height)
	{
		Piece previous = null;
		for (int r = 0; r < p_roads.Count; r++)
		{
			var (type, left, right) = p_roads[r];
			int intervals = left.Length / 3 - 1;

			int strip = intervals;
			// Halve the interval count, rounding up, until it is at most 24; for example 50 gives
			// 25, then 13.
			while (strip > 24)
			{
				strip = (strip & 1) + (strip >> 1);
			}
			int cut = intervals - strip;

			int from = 0;
			Piece whole = null;
			// Emit full strips while more than 4 intervals would remain after the next one, so the
			// tail piece is never tiny; with 50 intervals and strip 13, pieces start at 0, 13 and
			// 26.
			while (cut > 4 && intervals - from - strip > 4)
			{
				whole = Make(r, type, left, right, from, strip, p_height, ref previous);
				from += strip;
			}
			// strip plus cut equals intervals, so this is every interval left after from; the
			// 50-interval example ends with an 11-interval piece from 39, and a road with at most
			// one interval and no earlier piece yields nothing.
			int count = strip - from + cut;
			if (count > 1) whole = Make(r, type, left, right, from, count, p_height, ref previous);

			// whole is the road's last piece, or null when the road produced none.
			if (whole != null) whole.Last = true;
		}
	}

	/// <summary>
	/// Copies intervals + 1 stations starting at from, so the boundary station is repeated in the
	/// next piece, replaces each height by sampling at its x,z, takes the bounding-box centre over
	/// both edges, and appends the piece to the chain and to Pieces.
	/// </summary>
	private Piece Make(int road, int type, float[] left, float[] right, int from, int intervals, Func<float, float, float> height, ref Piece previous)
	{
		int count = intervals + 1;
		var piece = new Piece
		{
			Road = road,
			Type = type,
			Count = count,
			Left = new float[count * 3],
			Right = new float[count * 3],
		};
		Array.Copy(left, from * 3, piece.Left, 0, count * 3);
		Array.Copy(right, from * 3, piece.Right, 0, count * 3);

		float minX = 1e+10f, maxX = -1e+10f, minZ = 1e+10f, maxZ = -1e+10f;
		for (int i = 0; i < count; i++)
		{
			piece.Right[i * 3 + 1] = height(piece.Right[i * 3], piece.Right[i * 3 + 2]);
			piece.Left[i * 3 + 1] = height(piece.Left[i * 3], piece.Left[i * 3 + 2]);
			foreach (float[] row in new[] { piece.Right, piece.Left })
			{
				minX = Math.Min(minX, row[i * 3]);
				maxX = Math.Max(maxX, row[i * 3]);
				minZ = Math.Min(minZ, row[i * 3 + 2]);
				maxZ = Math.Max(maxZ, row[i * 3 + 2]);
			}
		}

		piece.CenterX = (minX + maxX) * 0.5f;
		piece.CenterZ = (minZ + maxZ) * 0.5f;
		if (previous != null)
		{
			previous.Next = piece;
			piece.Prev = previous;
		}
		previous = piece;
		Pieces.Add(piece);
		return piece;
	}

	/// <summary>
	/// Ranks pieces by squared distance from the query to their centre, then checks right-edge
	/// stations of only the closest eight; the &lt;= test gives a tie to the station checked later.
	/// Returns null with station 0 when there are no pieces.
	/// </summary>
	public Piece NearestStation(float p_x, float p_z, out int p_station)
	{
		p_station = 0;
		if (Pieces.Count == 0)
		{
			return null;
		}

		var byCentre = new List<(float distance, Piece piece)>(Pieces.Count);
		foreach (Piece piece in Pieces)
		{
			float dx = p_x - piece.CenterX;
			float dz = p_z - piece.CenterZ;
			byCentre.Add((dx * dx + dz * dz, piece));
		}
		byCentre.Sort((a, b) => a.distance.CompareTo(b.distance));

		Piece near = null;
		float nearSq = 1e+30f;
		int score = Math.Min(Candidates, byCentre.Count);
		for (int k = 0; k < score; k++)
		{
			Piece piece = byCentre[k].piece;
			for (int i = 0; i < piece.Count; i++)
			{
				float dx = piece.Right[i * 3] - p_x;
				float dz = piece.Right[i * 3 + 2] - p_z;
				float sq = dx * dx + dz * dz;
				if (sq <= nearSq)
				{
					near = piece;
					p_station = i;
					nearSq = sq;
				}
			}
		}
		return near;
	}

	public static bool SameRoad(Piece a, Piece b)
	{
		return a != null && b != null && a.Road == b.Road;
	}

	/// <summary>
	/// Rows is read as a 3x3 matrix whose elements 6 and 8 give the world X and Z of the bridge's
	/// local Z axis; Destroyed, when set, disables all its ends.
	/// </summary>
	public sealed class Bridge
	{
		public float[] Rows;
		public double X;
		public double Z;
		public Func<bool> Destroyed;
	}

	/// <summary>
	/// A rounded grid point on one side of a bridge, with the rounded point straight across on the
	/// other side.
	/// </summary>
	public sealed class BridgeEnd
	{
		public int X;
		public int Z;
		public int FarX;
		public int FarZ;
		public Bridge Owner;
	}

	private const float BridgeOver = 5f;
	private const float BridgeStep = 5f;
	private const double BridgeStepEnd = 2.5;
	private const float BridgeAxis = 0.9f;

	/// <summary>
	/// Keyed by BridgeKey of the rounded X and Z; the first end added at a key is kept.
	/// </summary>
	private readonly Dictionary<long, BridgeEnd> bridgeEnds = new Dictionary<long, BridgeEnd>();

	/// <summary>
	/// Maps the local box corners, stretched 5 units each way along local Z, into world XZ. When
	/// the local Z axis has a world Z, or else X, component beyond 0.9, the two sides along it are
	/// snapped outward to multiples of 10 and ends are placed every 5 units along the other axis,
	/// each linked to its partner across. Any other orientation only logs.
	/// </summary>
	public void AddBridge(float[] p_rows, double p_x, double p_z, float[] p_min, float[] p_max, Func<bool> p_destroyed, Action<string> p_log = null)
	{
		var bridge = new Bridge { Rows = p_rows, X = p_x, Z = p_z, Destroyed = p_destroyed };

		float minZ = p_min[2] - BridgeOver;
		float maxZ = p_max[2] + BridgeOver;

		float nearX = p_rows[0] * p_min[0] + p_rows[3] * p_min[1] + p_rows[6] * minZ + (float)p_x;
		float nearZ = p_rows[2] * p_min[0] + p_rows[5] * p_min[1] + p_rows[8] * minZ + (float)p_z;
		float farX = p_rows[0] * p_max[0] + p_rows[3] * p_max[1] + p_rows[6] * maxZ + (float)p_x;
		float farZ = p_rows[2] * p_max[0] + p_rows[5] * p_max[1] + p_rows[8] * maxZ + (float)p_z;

		float roadX = p_rows[6];
		float roadZ = p_rows[8];
		if (roadZ > BridgeAxis || roadZ < -BridgeAxis)
		{
			float nearEdge = roadZ > 0f ? Down(nearZ) : Up(nearZ);
			float farEdge = roadZ > 0f ? Up(farZ) : Down(farZ);
			float stepX = nearX < farX ? BridgeStep : -BridgeStep;
			// Stops once edgeX is within 2.5 of farX plus one step; nearX 100 and farX 112 give
			// ends at 100, 105 and 110.
			for (float edgeX = nearX; Math.Abs(stepX + farX - edgeX) > BridgeStepEnd; edgeX += stepX)
			{
				AddEnd(edgeX, nearEdge, bridge, edgeX, farEdge);
				AddEnd(edgeX, farEdge, bridge, edgeX, nearEdge);
			}
		}
		else if (roadX > BridgeAxis || roadX < -BridgeAxis)
		{
			float nearEdge = roadX > 0f ? Down(nearX) : Up(nearX);
			float farEdge = roadX > 0f ? Up(farX) : Down(farX);
			float stepZ = nearZ < farZ ? BridgeStep : -BridgeStep;
			for (float edgeZ = nearZ; Math.Abs(stepZ + farZ - edgeZ) > BridgeStepEnd; edgeZ += stepZ)
			{
				AddEnd(nearEdge, edgeZ, bridge, farEdge, edgeZ);
				AddEnd(farEdge, edgeZ, bridge, nearEdge, edgeZ);
			}
		}
		else
		{
			p_log?.Invoke("bridge not orthoginal");
		}
	}

	/// <summary>
	/// Truncates, then drops the remainder: 37.8 gives 30 and 40 gives 40.
	/// </summary>
	private static float Down(float p_v)
	{
		int modulo = (int)p_v;
		return modulo - modulo % 10;
	}

	/// <summary>
	/// 37.8 gives 40, while an exact 40 gives 50, so the result always moves past the truncated
	/// value.
	/// </summary>
	private static float Up(float p_v)
	{
		int modulo = (int)p_v;
		return modulo + 10 - modulo % 10;
	}

	/// <summary>
	/// Rounds half up with Floor(v + 0.5); TryAdd leaves an end already stored at the same key in
	/// place.
	/// </summary>
	private void AddEnd(double p_x, double p_z, Bridge p_owner, float p_farX, float p_farZ)
	{
		var end = new BridgeEnd
		{
			X = (int)Math.Floor(p_x + 0.5),
			Z = (int)Math.Floor(p_z + 0.5),
			FarX = (int)Math.Floor(p_farX + 0.5f),
			FarZ = (int)Math.Floor(p_farZ + 0.5f),
			Owner = p_owner,
		};
		bridgeEnds.TryAdd(BridgeKey(end.X, end.Z), end);
	}

	/// <summary>
	/// For example, x 12 and z 34 give 1200034.
	/// </summary>
	private static long BridgeKey(long p_x, long p_z)
	{
		return p_x * 100000 + p_z;
	}

	/// <summary>
	/// Returns null when no end sits at the point or when the owning bridge reports itself
	/// destroyed.
	/// </summary>
	public BridgeEnd BridgeAt(long p_x, long p_z)
	{
		if (!bridgeEnds.TryGetValue(BridgeKey(p_x, p_z), out var end))
		{
			return null;
		}
		return end.Owner.Destroyed != null && end.Owner.Destroyed() ? null : end;
	}

	/// <summary>
	/// Uses the right edge going forward and the left edge going backward, takes the travel
	/// direction from the neighbouring station, or from the one before it at the piece's far end,
	/// normalises it, and offsets the edge point by LaneOffset along that direction turned 90
	/// degrees, (-z, x). A near-zero direction falls back to (1, 0).
	/// </summary>
	private static I76RoutePoint Lane(Piece p_piece, int p_station, bool p_forward)
	{
		float[] rowsLane = p_forward ? p_piece.Right : p_piece.Left;
		float[] right = p_piece.Right;
		float[] left = p_piece.Left;
		int i = p_station * 3;
		float alongX;
		float alongZ;
		if (p_forward)
		{
			if (p_station < p_piece.Count - 1)
			{
				alongX = right[i + 3] - right[i];
				alongZ = right[i + 5] - right[i + 2];
			}
			else
			{
				alongX = right[i] - right[i - 3];
				alongZ = right[i + 2] - right[i - 1];
			}
		}
		else if (p_station > 0)
		{
			alongX = left[i - 3] - left[i];
			alongZ = left[i - 1] - left[i + 2];
		}
		else
		{
			alongX = left[i] - left[i + 3];
			alongZ = left[i + 2] - left[i + 5];
		}

		float side = alongX * alongX + alongZ * alongZ;
		float rotX = 1f;
		float rotZ = 0f;
		if (side >= 0.0001f || side <= -0.0001f)
		{
			side = 1f / (float)Math.Sqrt(side);
			rotX = alongX * side;
			rotZ = alongZ * side;
		}

		return new I76RoutePoint(-rotZ * LaneOffset + rowsLane[i], rotX * LaneOffset + rowsLane[i + 2], 1);
	}

	/// <summary>
	/// Squared distance between two right-edge stations, including the sampled height.
	/// </summary>
	private static float Dist3(Piece p_a, int p_sa, Piece p_b, int p_sb)
	{
		float dx = p_a.Right[p_sa * 3] - p_b.Right[p_sb * 3];
		float dy = p_a.Right[p_sa * 3 + 1] - p_b.Right[p_sb * 3 + 1];
		float dz = p_a.Right[p_sa * 3 + 2] - p_b.Right[p_sb * 3 + 2];
		return dx * dx + dz * dz + dy * dy;
	}

	/// <summary>
	/// Also true for the repeated boundary station seen from the neighbouring piece of the same
	/// road.
	/// </summary>
	private static bool Reached(Piece p_a, int p_sa, Piece p_b, int p_sb)
	{
		if (p_a == p_b && p_sa == p_sb)
		{
			return true;
		}

		return p_a.Road == p_b.Road && Dist3(p_a, p_sa, p_b, p_sb) < SameStation;
	}

	/// <summary>
	/// Moves one station in p_dir, 1 or -1, crossing into Next or Prev but never past a Last
	/// boundary, and keeps moving until the point differs from the start by more than SameStation,
	/// which skips repeated boundary stations. Returns false at a road end or after 11 moves
	/// without leaving the start; the refs may already have moved by then.
	/// </summary>
	private static bool Step(ref Piece r_piece, int p_dir, ref int r_station)
	{
		Piece from = r_piece;
		int point = r_station;
		for (int i = 0; ; i++)
		{
			if (p_dir == -1)
			{
				if (r_station == 0)
				{
					Piece prev = r_piece.Prev;
					if (prev == null || prev.Last)
					{
						return false;
					}
					r_piece = prev;
					r_station = prev.Count - 1;
				}
				else
				{
					r_station--;
				}
			}
			else
			{
				if (r_piece.Count - r_station == 1)
				{
					if (r_piece.Last || r_piece.Next == null)
					{
						return false;
					}
					r_piece = r_piece.Next;
					r_station = 0;
				}
				else
				{
					r_station++;
				}
			}

			if (SameStation < Dist3(r_piece, r_station, from, point))
			{
				return true;
			}
			if (i >= 10)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Returns 1 when p_b lies ahead on the same piece or within the same road by Next links;
	/// otherwise -1, including for equal stations.
	/// </summary>
	private static int Direction(Piece p_a, int p_sa, Piece p_b, int p_sb)
	{
		if (p_a == p_b)
		{
			return p_sa < p_sb ? 1 : -1;
		}

		if (p_a.Last)
		{
			return -1;
		}
		for (Piece p = p_a.Next; p != null; p = p.Next)
		{
			if (p == p_b)
			{
				return 1;
			}
			if (p.Last)
			{
				break;
			}
		}
		return -1;
	}

	/// <summary>
	/// Counts stations between the two in p_dir; forward from station 20 of a 25-station piece to
	/// station 3 of the next piece gives 5 + 3 = 8.
	/// </summary>
	private static int Span(int p_dir, Piece p_a, int p_sa, Piece p_b, int p_sb)
	{
		if (p_dir == 1)
		{
			if (p_b == p_a)
			{
				return p_sb - p_sa;
			}

			int forward = p_a.Count - p_sa;
			for (Piece p = p_a.Next; p != null && p != p_b; p = p.Next)
			{
				forward += p.Count;
			}
			return forward + p_sb;
		}

		if (p_b == p_a)
		{
			return p_sa - p_sb;
		}

		// With no previous piece only the stations within p_a count.
		if (p_a.Prev == null)
		{
			return p_sa;
		}
		int span = p_sa;
		Piece back = p_a.Prev;
		for (; back != null && back != p_b; back = back.Prev)
		{
			span += back.Count;
		}
		// back is p_b here, or null when p_b was never found behind p_a.
		return span - p_sb + (back != null ? back.Count : 0);
	}

	/// <summary>
	/// Walks out to the first and last pieces of the road, which Walk uses even when the result is
	/// false, and reports a loop when the right-edge start and end lie within 9 units in XZ.
	/// </summary>
	private static bool LoopEnds(Piece p_piece, out Piece p_first, out Piece p_last)
	{
		p_first = p_piece;
		while (p_first.Prev != null && !p_first.Prev.Last)
		{
			p_first = p_first.Prev;
		}
		p_last = p_piece;
		while (!p_last.Last && p_last.Next != null)
		{
			p_last = p_last.Next;
		}
		int i = (p_last.Count - 1) * 3;
		float gapZ = p_first.Right[2] - p_last.Right[i + 2];
		float gapX = p_first.Right[0] - p_last.Right[i];
		return gapX * gapX + gapZ * gapZ < LoopClose;
	}

	/// <summary>
	/// Given the direction opposite to the direct route, counts stations from p_a to the road's end
	/// that way, then on from the other end across the seam to p_b, and is true only if the total
	/// is under p_span. Counting gives up as soon as it passes p_span; the same piece never counts
	/// as shorter.
	/// </summary>
	private static bool OtherWayShorter(int p_dir, int p_span, Piece p_a, int p_sa, Piece p_last, Piece p_first, Piece p_b, int p_sb)
	{
		if (p_b == p_a)
		{
			return false;
		}

		if (p_dir == 1)
		{
			int forward = p_a.Count - p_sa;
			for (Piece p = p_a; !p.Last; )
			{
				p = p.Next;
				if (p == null)
				{
					return false;
				}
				forward += p.Count;
				if (p_span < forward)
				{
					return false;
				}
			}
			for (Piece p = p_first; ; p = p.Next)
			{
				if (p == p_b)
				{
					return forward + p_sb < p_span;
				}
				forward += p.Count;
				if (p_span < forward || p.Next == null)
				{
					return false;
				}
			}
		}

		int back = p_sa;
		for (Piece p = p_a.Prev; p != null && !p.Last; p = p.Prev)
		{
			back += p.Count;
			if (p_span < back)
			{
				return false;
			}
		}
		for (Piece p = p_last; ; p = p.Prev)
		{
			if (p == p_b)
			{
				return p.Count - p_sb + back < p_span;
			}
			back += p.Count;
			if (p_span < back || p.Prev == null)
			{
				return false;
			}
		}
	}

	/// <summary>
	/// Appends lane points from p_sa on p_a to p_sb on p_b without clearing p_out. LoopEnds runs
	/// first, so first and last are always set even when no wrap is taken.
	/// </summary>
	public void Walk(Piece p_a, int p_sa, Piece p_b, int p_sb, List<I76RoutePoint> p_out)
	{
		int dir = Direction(p_a, p_sa, p_b, p_sb);
		int span = Span(dir, p_a, p_sa, p_b, p_sb);
		bool wrap = false;
		if (LoopEnds(p_a, out Piece first, out Piece last) && OtherWayShorter(-dir, span, p_a, p_sa, last, first, p_b, p_sb))
		{
			wrap = true;
			dir = -dir;
		}
		// Station index of the road's final point, the seam target going forward and the restart
		// point going backward.
		int end = last.Count - 1;

		Piece c = p_a;
		int s = p_sa;
		if (!wrap)
		{
			// The start point is emitted before any check, so equal endpoints still yield one
			// point; the walk ends early if Step hits a road end.
			do
			{
				p_out.Add(Lane(c, s, dir == 1));
				if (Reached(c, s, p_b, p_sb))
				{
					return;
				}
			} while (Step(ref c, dir, ref s));
			return;
		}

		if (dir == -1)
		{
			do
			{
				p_out.Add(Lane(c, s, false));
			} while (!Reached(c, s, first, 0) && Step(ref c, -1, ref s));
			// When the last station coincides with station 0 of the first piece, restart one
			// before it so the seam point is not emitted twice.
			int s1 = Reached(first, 0, last, end) ? end - 1 : end;
			c = last;
			s = s1;
			do
			{
				p_out.Add(Lane(c, s, false));
			} while (!Reached(c, s, p_b, p_sb) && Step(ref c, -1, ref s));
		}
		else
		{
			do
			{
				p_out.Add(Lane(c, s, true));
			} while (!Reached(c, s, last, end) && Step(ref c, dir, ref s));
			// Skip station 0 when it repeats the last station just emitted.
			int s1 = Reached(last, end, first, 0) ? 1 : 0;
			c = first;
			s = s1;
			do
			{
				p_out.Add(Lane(c, s, true));
			} while (!Reached(c, s, p_b, p_sb) && Step(ref c, dir, ref s));
		}
	}
}
