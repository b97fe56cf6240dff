using System;
using System.Collections.Generic;

/// <summary>
/// A* routing toward a goal over a 10 m grid, run in bounded steps so a search can be spread over several
/// calls. The node path found is turned into route points: straight runs are merged, stretches on one road
/// follow the road's stations, and bridge crossings are laid out in lanes.
/// </summary>
public sealed class I76AiSearch
{
	/// <summary>
	/// The spacing of the node grid.
	/// </summary>
	private const int Cell = 10;

	/// <summary>
	/// The cap on node expansions per search step.
	/// </summary>
	private const int MaxExpansions = 99;

	/// <summary>
	/// The most nodes one search may allocate.
	/// </summary>
	private const int PoolSize = 1000;

	/// <summary>
	/// The most points a built route keeps.
	/// </summary>
	private const int MaxRoute = 2000;

	/// <summary>
	/// The squared distance to the goal at which a node counts as arrived.
	/// </summary>
	private const float GoalReach = 121f;

	/// <summary>
	/// How close a node's corners are to a road edge to count as on the road for RoadOnly.
	/// </summary>
	private const float RoadReach = 111f;

	/// <summary>
	/// The cost factor of a diagonal step.
	/// </summary>
	private const double Diagonal = 1.4142135;

	/// <summary>
	/// The diagonal factor of the distance estimate.
	/// </summary>
	private const double HeuristicDiagonal = 1.414;

	/// <summary>
	/// Turns a straight step's cost into a diagonal one when a node is moved to another parent.
	/// </summary>
	private const double ToDiagonal = 1.41421;

	/// <summary>
	/// Turns a diagonal step's cost into a straight one when a node is moved to another parent.
	/// </summary>
	private const double ToStraight = 0.7071;

	/// <summary>
	/// The spacing of the points used to test lines and to lay out bridge lanes.
	/// </summary>
	private const float LineStep = 5f;

	private readonly SortedSet<Node> open = new SortedSet<Node>(new OpenOrder());
	private readonly Dictionary<int, Node> all = new Dictionary<int, Node>();
	private int pool;

	/// <summary>
	/// The nodes expanded since the last reset.
	/// </summary>
	public int Expansions;

	/// <summary>
	/// True while a search is under way.
	/// </summary>
	public bool Searching
	{
		get { return all.Count > 0; }
	}

	/// <summary>
	/// Drops the current search.
	/// </summary>
	public void Reset()
	{
		open.Clear();
		all.Clear();
		pool = 0;
		Expansions = 0;
	}

	/// <summary>
	/// Runs one bounded step of the search from the start to the goal. Returns 1 while the search has to go
	/// on, 0 once it is over; a route found is stored in <paramref name="p_route"/>.
	/// </summary>
	public int Step(float p_x, float p_z, float p_gx, float p_gz, bool p_avoid, I76RoadNet p_roads, Func<float, float, int> p_surface, Func<float, float, bool> p_obstacle, List<I76RoutePoint> p_route)
	{
		bool poolFull = false;
		if (all.Count == 0)
		{
			int x = (int)p_x;
			int z = (int)p_z;
			// This snaps to the nearest cell, rounding up only when the remainder is over 5: 37
			// becomes 40 and 35 becomes 30. Integer division truncates toward zero, so -37 becomes
			// -30.
			int startX = x / Cell * Cell + (x % Cell > 5 ? Cell : 0);
			int startZ = z / Cell * Cell + (z % Cell > 5 ? Cell : 0);
			if (RoadOnly(startX, startZ, p_gx, p_gz, p_roads, p_route))
			{
				return 0;
			}

			Node start = Alloc(startX, startZ, null);
			int surface = p_surface(startX, startZ);
			// Surfaces 2 to 4 count as road, the same test Cost uses.
			start.Road = surface >= 2 && surface <= 4;
			// The start node itself never enters open or all. Only its children do, which is what
			// makes Searching true after the first call.
			if (Expand(start, p_roads))
			{
				foreach (Node child in start.Children)
				{
					Cost(child, start, p_gx, p_gz, p_avoid, p_surface, p_obstacle);
					Heuristic(child, p_gx, p_gz);
					open.Add(child);
					all[child.Id] = child;
				}
			}
		}

		Node node = Pop();
		int expanded = 0;
		// The loop stops within 11 m of the goal (121 = 11²), when open runs dry, or after 100
		// expansions in this call.
		while (node != null && open.Count > 0 && FlatDist2(node, p_gx, p_gz) >= GoalReach && expanded <= MaxExpansions)
		{
			if (!Expand(node, p_roads))
			{
				poolFull = true;
				break;
			}

			for (int i = 0; i < node.Children.Length; i++)
			{
				Node child = node.Children[i];
				Cost(child, node, p_gx, p_gz, p_avoid, p_surface, p_obstacle);
				Node known;
				if (all.TryGetValue(child.Id, out known))
				{
					// This compares the cost via the new parent (Step + GParent) with the cost
					// stored on the known node at this cell.
					if (child.Step + child.GParent < known.Step + known.GParent)
					{
						known.Parent = node;
						Reparent(known, node, 0);
					}
					// The duplicate is replaced by the known node and its pool slot is given back.
					node.Children[i] = known;
					pool--;
				}
				else
				{
					Heuristic(child, p_gx, p_gz);
					open.Add(child);
					all[child.Id] = child;
				}
			}

			expanded++;
			node = Pop();
		}

		Expansions += expanded;
		if (node != null && FlatDist2(node, p_gx, p_gz) >= GoalReach && !poolFull && open.Count > 0)
		{
			open.Add(node);
			return 1;
		}
		// When the pool or the open set ran out, the route is built to the last node popped, which
		// need not be near the goal.
		if (node != null)
		{
			Build(node, p_roads, p_obstacle, p_route);
		}
		Reset();
		return 0;
	}

	private Node Pop()
	{
		if (open.Count == 0)
		{
			return null;
		}
		Node best = open.Min;
		open.Remove(best);
		return best;
	}

	private static float FlatDist2(Node p_n, float p_gx, float p_gz)
	{
		float dz = p_n.Z - p_gz;
		float dx = p_n.X - p_gx;
		return dz * dz + dx * dx;
	}

	private Node Alloc(int p_x, int p_z, Node p_parent)
	{
		// When the pool runs out this returns null, and Expand reports that as false.
		if (pool >= PoolSize)
		{
			return null;
		}
		pool++;
		// The Id packs z and x into one int. It is unique only while x stays within ±50000 and the
		// product does not overflow.
		return new Node
		{
			X = p_x,
			Z = p_z,
			Id = p_z * 100000 + p_x,
			Parent = p_parent,
			GParent = p_parent != null ? p_parent.Step + p_parent.GParent : 0d,
		};
	}

	/// <summary>
	/// Gives a node its eight neighbours, and the far end of a bridge that starts there. False when the
	/// node pool runs out.
	/// </summary>
	private bool Expand(Node p_n, I76RoadNet p_roads)
	{
		// Nine slots hold the eight neighbours plus an optional bridge far end. Without a bridge
		// the array is cut to eight.
		Node[] children = new Node[9];
		int count = 0;
		for (int dz = -Cell; dz <= Cell; dz += Cell)
		{
			for (int dx = -Cell; dx <= Cell; dx += Cell)
			{
				if (dx != 0 || dz != 0)
				{
					Node child = Alloc(p_n.X + dx, p_n.Z + dz, p_n);
					if (child == null)
					{
						return false;
					}
					children[count++] = child;
				}
			}
		}

		I76RoadNet.BridgeEnd bridge = p_roads.BridgeAt(p_n.X, p_n.Z);
		// Bridge is known only for expanded nodes, and Corners and CornerPoint read it from there.
		p_n.Bridge = bridge != null;
		if (bridge != null)
		{
			Node far = Alloc(bridge.FarX, bridge.FarZ, p_n);
			if (far == null)
			{
				return false;
			}
			children[count++] = far;
		}
		else
		{
			Array.Resize(ref children, 8);
		}
		p_n.Children = children;
		return true;
	}

	/// <summary>
	/// Sets the cost of stepping onto a node: cheap on road and bridge surfaces, dear elsewhere, and
	/// prohibitive on obstacles when they are to be avoided.
	/// </summary>
	private static void Cost(Node p_n, Node p_from, float p_gx, float p_gz, bool p_avoid, Func<float, float, int> p_surface, Func<float, float, bool> p_obstacle)
	{
		// GParent is the accumulated cost of reaching the parent.
		p_n.GParent = p_from.Step + p_from.GParent;
		double penalty = 0d;
		double terrain;
		int surface = p_surface(p_n.X, p_n.Z);
		if (surface >= 2 && surface <= 4)
		{
			terrain = 0.5;
			p_n.Road = true;
		}
		else if (surface == 6 || surface == 7)
		{
			terrain = 0.5;
			p_n.Road = false;
		}
		else
		{
			p_n.Road = false;
			// Off-road steps cost 30 times a road step. Obstacles cost 1e6, so they stay reachable
			// but are practically never chosen.
			terrain = 15d;
			if (p_avoid && p_obstacle(p_n.X, p_n.Z))
			{
				penalty = 1e6;
			}
		}
		bool straight = p_n.X == p_from.X || p_n.Z == p_from.Z;
		// Diagonal steps cost √2 times more. For example, a diagonal road step costs 0.5 × 1.4142
		// = 0.7071.
		p_n.Step = (penalty + terrain) * (straight ? 1d : Diagonal);
		// H is zero here for a fresh node. Heuristic fills it in and recomputes F for nodes added
		// to open.
		p_n.F = p_n.Step + p_n.GParent + p_n.H;
	}

	private static void Heuristic(Node p_n, float p_gx, float p_gz)
	{
		float dx = Math.Abs(p_gx - p_n.X);
		float dz = Math.Abs(p_gz - p_n.Z);
		float shorter = Math.Min(dx, dz);
		float longer = Math.Max(dx, dz);
		// This is an octile distance in metres. For dx = 30 and dz = 10 it gives 10 × 1.414 + 20 =
		// 34.14.
		p_n.H = (float)(shorter * HeuristicDiagonal + (longer - shorter));
		p_n.F = p_n.H + p_n.Step + p_n.GParent;
	}

	/// <summary>
	/// Moves a node under a cheaper parent where that pays, and passes the new costs down its subtree.
	/// </summary>
	private void Reparent(Node p_n, Node p_parent, int p_depth)
	{
		// The depth cap bounds the recursion over the subtree.
		if (p_n.Parent == null || p_depth > 4000)
		{
			return;
		}

		bool moved = false;
		if (p_n.Parent != p_parent)
		{
			Node oldParent = p_n.Parent;
			double step = p_n.Step;
			bool wasStraight = oldParent.X == p_n.X || oldParent.Z == p_n.Z;
			bool isStraight = p_parent.X == p_n.X || p_parent.Z == p_n.Z;
			// A straight step becomes diagonal or the reverse. ToDiagonal × ToStraight ≈ 1, so the
			// rescaling round-trips.
			if (wasStraight && !isStraight)
			{
				step *= ToDiagonal;
			}
			else if (!wasStraight && isStraight)
			{
				step *= ToStraight;
			}
			double gParent = p_parent.Step + p_parent.GParent;
			double total = p_n.H + step + gParent;
			if (total < p_n.F)
			{
				// The open set is ordered by F, so a node must leave it before F changes and
				// rejoin afterwards, or the SortedSet loses track of it.
				bool wasOpen = open.Remove(p_n);
				p_n.Parent = p_parent;
				p_n.GParent = gParent;
				p_n.Step = step;
				p_n.F = total;
				if (wasOpen)
				{
					open.Add(p_n);
				}
				moved = true;
			}
		}

		// A node that stays under a different parent keeps its subtree costs unchanged.
		if (p_n.Parent != p_parent)
		{
			return;
		}

		// This child was already under p_parent, so only the parent's cost changed; GParent and F
		// are refreshed.
		if (!moved)
		{
			bool wasOpen = open.Remove(p_n);
			p_n.GParent = p_parent.Step + p_parent.GParent;
			p_n.F = p_n.Step + p_n.H + p_n.GParent;
			if (wasOpen)
			{
				open.Add(p_n);
			}
		}

		if (p_n.Children != null)
		{
			foreach (Node child in p_n.Children)
			{
				Reparent(child, p_n, p_depth + 1);
			}
		}
	}

	/// <summary>
	/// When start and goal both lie on the same road, stores the route along that road and skips the search.
	/// </summary>
	private bool RoadOnly(float p_sx, float p_sz, float p_gx, float p_gz, I76RoadNet p_roads, List<I76RoutePoint> p_route)
	{
		int startStation;
		I76RoadNet.Piece startPiece = p_roads.NearestStation(p_sx, p_sz, out startStation);
		if (startPiece == null || !NearEdge(startPiece, startStation, p_sx, p_sz))
		{
			return false;
		}

		int goalStation;
		I76RoadNet.Piece goalPiece = p_roads.NearestStation(p_gx, p_gz, out goalStation);
		if (goalPiece == null || !NearEdge(goalPiece, goalStation, p_gx, p_gz))
		{
			return false;
		}

		if (!I76RoadNet.SameRoad(startPiece, goalPiece))
		{
			return false;
		}

		List<I76RoutePoint> ends = new List<I76RoutePoint>();
		ends.Add(new I76RoutePoint(p_sx, p_sz, 1));
		ends.Add(new I76RoutePoint(p_gx, p_gz, 1));
		Store(RoadStations(ends, p_roads), p_route);
		return true;
	}

	private static bool NearEdge(I76RoadNet.Piece p_piece, int p_s, float p_x, float p_z)
	{
		// Edge points are stored three floats per station, and x and z sit at offsets 0 and 2.
		// RoadReach 111 is about 10.5 m squared.
		float leftX = p_x - p_piece.Left[p_s * 3];
		float leftZ = p_z - p_piece.Left[p_s * 3 + 2];
		float rightX = p_x - p_piece.Right[p_s * 3];
		float rightZ = p_z - p_piece.Right[p_s * 3 + 2];
		return rightX * rightX + rightZ * rightZ <= RoadReach || leftX * leftX + leftZ * leftZ <= RoadReach;
	}

	private void Build(Node p_end, I76RoadNet p_roads, Func<float, float, bool> p_obstacle, List<I76RoutePoint> p_route)
	{
		if (p_end.Parent == null)
		{
			p_route.Clear();
			p_route.Add(Point(p_end));
			return;
		}
		if (p_end.Parent.Parent == null)
		{
			p_route.Clear();
			p_route.Add(Point(p_end.Parent));
			p_route.Add(Point(p_end));
			return;
		}

		List<I76RoutePoint> corners = Corners(p_end);
		// Corners lists end to start, so the list is reversed to run start to goal.
		corners.Reverse();
		// The stages run in order: merge straight runs, trim road runs, expand road stations, then
		// lay out bridge lanes.
		Store(BridgeLanes(RoadStations(CutRoads(Straighten(corners, p_obstacle), p_roads), p_roads), p_roads), p_route);
	}

	private static I76RoutePoint Point(Node p_n)
	{
		return new I76RoutePoint(p_n.X, p_n.Z, p_n.Road ? 1 : 0);
	}

	/// <summary>
	/// One of eight directions from one point to another.
	/// </summary>
	private static int Way(float p_ax, float p_az, float p_bx, float p_bz)
	{
		// The codes are 0 for +z, 1 for +x+z, 2 for -x+z, 3 for -z, 4 for +x-z, 5 for -x-z, 6 for
		// +x and 7 for -x. Identical points give 3.
		if (p_ax < p_bx)
		{
			if (p_az < p_bz)
			{
				return 1;
			}
			return p_az > p_bz ? 4 : 6;
		}
		if (p_bx < p_ax)
		{
			if (p_az < p_bz)
			{
				return 2;
			}
			return p_az > p_bz ? 5 : 7;
		}
		return p_az < p_bz ? 0 : 3;
	}

	/// <summary>
	/// True when a direction lies within the cone around another.
	/// </summary>
	private static bool InCone(int p_way, int p_next)
	{
		switch (p_way)
		{
			case 0:
				return p_next >= 0 && p_next < 3;
			case 1:
				return p_next >= 0 && (p_next < 2 || p_next == 6);
			case 2:
				return p_next > 1 && (p_next < 4 || p_next == 7);
			case 3:
				return p_next > 2 && p_next < 6;
			case 4:
				return p_next > 2 && (p_next < 5 || p_next == 6);
			case 5:
				return p_next == 3 || p_next == 5 || p_next == 7;
			case 6:
				return p_next == 1 || p_next == 4 || p_next == 6;
			case 7:
				return p_next == 2 || p_next == 5 || p_next == 7;
			default:
				return false;
		}
	}

	private static I76RoutePoint CornerPoint(Node p_n)
	{
		return new I76RoutePoint(p_n.X, p_n.Z, p_n.Bridge ? 2 : p_n.Road ? 1 : 0);
	}

	/// <summary>
	/// Walks the path back from its end and keeps the nodes where the direction, road or bridge state changes.
	/// </summary>
	private static List<I76RoutePoint> Corners(Node p_end)
	{
		List<I76RoutePoint> corners = new List<I76RoutePoint>();
		int lastWay = -1;
		bool lastRoad = false;
		bool lastBridge = false;
		bool first = true;
		Node node = p_end;
		while (node.Parent != null)
		{
			Node parent = node.Parent;
			int way = Way(node.X, node.Z, parent.X, parent.Z);
			// A point is kept when direction, road or bridge state changes on either side of the
			// node.
			if (first || way != lastWay || node.Road != lastRoad || parent.Road != node.Road || node.Bridge != lastBridge || parent.Bridge != node.Bridge)
			{
				corners.Add(CornerPoint(node));
			}
			first = false;
			lastWay = way;
			lastRoad = node.Road;
			lastBridge = node.Bridge;
			node = parent;
			if (corners.Count >= MaxRoute)
			{
				break;
			}
		}
		// The start node has no parent, so it is added after the loop.
		corners.Add(CornerPoint(node));
		return corners;
	}

	/// <summary>
	/// Skips off-road corners that keep heading the same way, as long as the straight line to the farther
	/// corner is clear of obstacles.
	/// </summary>
	private static List<I76RoutePoint> Straighten(List<I76RoutePoint> p_in, Func<float, float, bool> p_obstacle)
	{
		int count = p_in.Count;
		List<I76RoutePoint> result = new List<I76RoutePoint>();
		result.Add(p_in[0]);
		int from = 0;
		do
		{
			int to = from + 1;
			int way = Way(p_in[from].X, p_in[from].Z, p_in[from + 1].X, p_in[from + 1].Z);
			// Only off-road (Flag 0) points can be skipped, and at least three points must remain
			// from here.
			bool extend = p_in[from + 1].Flag == 0 && from + 2 < count;
			while (extend)
			{
				int next = Way(p_in[to].X, p_in[to].Z, p_in[to + 1].X, p_in[to + 1].Z);
				extend = p_in[to].Flag == 0 && InCone(way, next);
				if (extend)
				{
					to++;
				}
				if (count <= to + 1)
				{
					extend = false;
				}
			}

			while (from < to)
			{
				// Only a skip of more than one corner to an off-road point needs the line tested
				// against obstacles in 5 m steps.
				if (to - from != 1 && p_in[to].Flag == 0)
				{
					float dx = p_in[to].X - p_in[from].X;
					float dz = p_in[to].Z - p_in[from].Z;
					float length2 = dx * dx + dz * dz;
					float inverse = length2 <= -0.0001f || length2 >= 0.0001f ? 1f / (float)Math.Sqrt(length2) : 1f;
					float stepX = inverse * dx * LineStep;
					float stepZ = inverse * dz * LineStep;
					float x = p_in[from].X;
					float z = p_in[from].Z;
					bool blocked = false;
					for (float t = inverse * LineStep; t <= 1f; t += inverse * LineStep)
					{
						x += stepX;
						z += stepZ;
						if (p_obstacle(x, z))
						{
							blocked = true;
							break;
						}
					}
					if (blocked)
					{
						// A blocked line retreats one corner and retests. The adjacent corner is
						// accepted untested, so the loop ends.
						to--;
						continue;
					}
				}
				result.Add(p_in[to]);
				from = to;
				break;
			}
		}
		while (count - 1 > from);
		return result;
	}

	/// <summary>
	/// Shortens runs of road points to their ends, or to the last point still on the road the run started on.
	/// </summary>
	private static List<I76RoutePoint> CutRoads(List<I76RoutePoint> p_in, I76RoadNet p_roads)
	{
		int count = p_in.Count;
		List<I76RoutePoint> result = new List<I76RoutePoint>();
		int i = 0;
		while (i < count)
		{
			if (p_in[i].Flag == 1 && i < count - 1)
			{
				result.Add(p_in[i]);
				if (p_in[i + 1].Flag != 1)
				{
					i++;
				}
				else
				{
					int end = i + 1;
					while (end < count - 1 && p_in[end + 1].Flag == 1)
					{
						end++;
					}

					int station;
					I76RoadNet.Piece first = p_roads.NearestStation(p_in[i].X, p_in[i].Z, out station);
					I76RoadNet.Piece last = p_roads.NearestStation(p_in[end].X, p_in[end].Z, out station);
					// A run that ends on another road is cut back to its last point still on the
					// starting road.
					if (!I76RoadNet.SameRoad(first, last) && end - i != 1)
					{
						end--;
						while (end != i && !I76RoadNet.SameRoad(first, p_roads.NearestStation(p_in[end].X, p_in[end].Z, out station)))
						{
							end--;
						}
						if (end != i)
						{
							result.Add(p_in[end]);
						}
						i = end + 1;
					}
					else
					{
						result.Add(p_in[end]);
						i = end + 1;
					}
				}
			}
			else
			{
				result.Add(p_in[i]);
				i++;
			}
		}
		return result;
	}

	/// <summary>
	/// Replaces each pair of road points on the same road with the road's own stations between them.
	/// </summary>
	private static List<I76RoutePoint> RoadStations(List<I76RoutePoint> p_in, I76RoadNet p_roads)
	{
		int count = p_in.Count;
		List<I76RoutePoint> result = new List<I76RoutePoint>();
		for (int i = 0; i < count - 1; i++)
		{
			I76RoutePoint point = p_in[i];
			if (point.Flag == 1 && p_in[i + 1].Flag == 1)
			{
				int fromStation;
				I76RoadNet.Piece fromPiece = p_roads.NearestStation(point.X, point.Z, out fromStation);
				int toStation;
				I76RoadNet.Piece toPiece = p_roads.NearestStation(p_in[i + 1].X, p_in[i + 1].Z, out toStation);
				if (I76RoadNet.SameRoad(fromPiece, toPiece))
				{
					// The next point is consumed here because Walk lays out stations up to it.
					i++;
					p_roads.Walk(fromPiece, fromStation, toPiece, toStation, result);
				}
				else
				{
					result.Add(new I76RoutePoint(point.X, point.Z, 1));
				}
			}
			else
			{
				result.Add(point);
			}
		}
		// The last point is always kept, so the input must not be empty.
		result.Add(p_in[count - 1]);
		if (result.Count > MaxRoute)
		{
			result.RemoveRange(MaxRoute, result.Count - MaxRoute);
		}
		return result;
	}

	/// <summary>
	/// Moves each bridge crossing into the lane for its direction and fills it with evenly spaced points.
	/// </summary>
	private static List<I76RoutePoint> BridgeLanes(List<I76RoutePoint> p_in, I76RoadNet p_roads)
	{
		int count = p_in.Count;
		List<I76RoutePoint> result = new List<I76RoutePoint>();
		for (int i = 0; i < count - 1; i++)
		{
			I76RoutePoint point = p_in[i];
			// Flag 2 marks bridge points, which are looked up again as bridge ends.
			I76RoadNet.BridgeEnd bridge = point.Flag == 2 ? p_roads.BridgeAt((long)point.X, (long)point.Z) : null;
			if (bridge == null)
			{
				result.Add(point);
				continue;
			}

			float[] rows = bridge.Owner.Rows;
			float acrossX = rows[0];
			float acrossZ = rows[2];
			float originX = (float)bridge.Owner.X;
			float originZ = (float)bridge.Owner.Z;
			I76RoutePoint next = p_in[i + 1];
			float ahead = CosTo(originX, originZ, originX + rows[6], originZ + rows[8], point.X, point.Z);
			float side = CosTo(originX, originZ, originX + acrossX, originZ + acrossZ, point.X, point.Z);
			float offset;
			// The lane offset is along the across axis (rows 0 and 2). The sign depends on the
			// heading along rows 6 and 8 and on which side the point lies.
			if (ahead >= 0f)
			{
				offset = side > 0.01f ? -7.55f : side < -0.01f ? 2.45f : -1.55f;
			}
			else
			{
				offset = side > 0.01f ? -2.45f : side < -0.01f ? 7.55f : 1.55f;
			}

			float shiftX = acrossX * offset;
			float shiftZ = acrossZ * offset;
			point.X += shiftX;
			point.Z += shiftZ;
			next.X += shiftX;
			next.Z += shiftZ;
			// The shifted end is written back and then skipped by i++, because it is added below.
			p_in[i + 1] = next;

			float dx = next.X - point.X;
			float dz = next.Z - point.Z;
			float length2 = dz * dz + dx * dx;
			// The scale makes each step 5 m long. A zero-length crossing never enters the loop,
			// since its distance is 0.
			float scale = length2 <= -0.0001f || length2 > 0.0001f ? 1f / (float)Math.Sqrt(length2) * LineStep : 1e6f;
			result.Add(point);
			float x = point.X;
			float z = point.Z;
			while ((next.X - x) * (next.X - x) + (next.Z - z) * (next.Z - z) > LineStep * LineStep)
			{
				x += scale * dx;
				z += scale * dz;
				result.Add(new I76RoutePoint(x, z, 2));
			}
			result.Add(next);
			i++;
		}
		result.Add(p_in[count - 1]);
		if (result.Count > MaxRoute)
		{
			result.RemoveRange(MaxRoute, result.Count - MaxRoute);
		}
		return result;
	}

	/// <summary>
	/// The cosine of the angle at A between the directions to B and to P; 1 when either is too short.
	/// </summary>
	private static float CosTo(float p_ax, float p_az, float p_bx, float p_bz, float p_px, float p_pz)
	{
		float abX = p_bx - p_ax;
		float abZ = p_bz - p_az;
		float ab2 = abX * abX + abZ * abZ;
		if (ab2 > -0.0001f && ab2 < 0.0001f)
		{
			return 1f;
		}
		float abInverse = 1f / (float)Math.Sqrt(ab2);
		// An inverse over 100 means a length under 0.01, which is treated like zero.
		if (abInverse > 100f)
		{
			return 1f;
		}
		float apX = p_px - p_ax;
		float apZ = p_pz - p_az;
		float ap2 = apZ * apZ + apX * apX;
		if (ap2 > -0.0001f && ap2 < 0.0001f)
		{
			return 1f;
		}
		float apInverse = 1f / (float)Math.Sqrt(ap2);
		if (apInverse > 100f)
		{
			return 1f;
		}
		return apInverse * apZ * (abInverse * abZ) + apInverse * apX * (abInverse * abX);
	}

	private static void Store(List<I76RoutePoint> p_points, List<I76RoutePoint> p_route)
	{
		p_route.Clear();
		p_route.AddRange(p_points);
	}

	private sealed class Node
	{
		public int X;
		public int Z;
		public int Id;
		public bool Road;
		public bool Bridge;
		public Node Parent;
		public Node[] Children;
		public double GParent;
		public double Step;
		public double H;
		public double F;
	}

	/// <summary>
	/// Orders the open set by total cost, then by node id.
	/// </summary>
	private sealed class OpenOrder : IComparer<Node>
	{
		public int Compare(Node a, Node b)
		{
			if (a == b)
			{
				return 0;
			}
			// Ties on F fall back to Id, so distinct nodes with equal cost both stay in the set.
			if (a.F != b.F)
			{
				return a.F < b.F ? -1 : 1;
			}
			return a.Id.CompareTo(b.Id);
		}
	}
}
