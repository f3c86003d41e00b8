using System;
using System.Collections.Generic;
using Circuit.Elements;

namespace Circuit
{
	/// <summary>
	/// A* search for a wire route on the grid, going around elements. The grid has sim.GridSize
	/// spacing, is anchored at the start point and is limited to sim.PointInBounds. A point is
	/// blocked inside a non-wire element's bounding box and on any element's post, except at the
	/// start and end points. Wires may be crossed, but no step may run along a two-post element.
	/// The cost is the length in pixels plus a penalty per turn; a first step against initialDir
	/// or a last step against finalDir counts as a turn (two for the opposite direction).
	/// Directions use the encoding of CircuitPoint.DirectionTo, with 0 for any direction.
	/// </summary>
	public class Astar
	{
		/// <summary>
		/// The search gives up after this many expanded states, so it never hangs on a large canvas.
		/// </summary>
		private const int MaxExpanded = 20000;

		/// <summary>
		/// A failed search costs the Manhattan distance plus this many grid steps, so that route
		/// orders with fewer failures win.
		/// </summary>
		private const int FailurePenaltySteps = 100;

		private static readonly int[] Directions = { 1, -1, 2, -2 };

		private readonly CirSim _sim;
		private readonly List<CircuitElm> _elements;
		private readonly int _initialDir;
		private readonly int _finalDir;

		private int _grid;
		private int _half;
		private int _turnPenalty;
		private CircuitPoint _from;
		private CircuitPoint _to;

		/// <summary>
		/// Grid and half-grid points (step midpoints) inside non-wire bounding boxes.
		/// </summary>
		private HashSet<long> _insideElement;
		private HashSet<long> _posts;

		/// <summary>
		/// Horizontal two-post elements by their y, vertical ones by their x.
		/// </summary>
		private Dictionary<int, List<CircuitElm>> _horizontal;
		private Dictionary<int, List<CircuitElm>> _vertical;

		public Astar(CirSim sim, List<CircuitElm> elements, int initialDir, int finalDir)
		{
			_sim = sim;
			_elements = elements;
			_initialDir = initialDir;
			_finalDir = finalDir;
		}

		/// <summary>
		/// Returns the corner points of the cheapest route, from first to last with both included,
		/// or null when no route is found. Equal ends give the single point.
		/// </summary>
		public List<CircuitPoint> Run(CircuitPoint from, CircuitPoint to, out double cost)
		{
			_grid = Math.Max(1, _sim.GridSize);
			_half = Math.Max(1, _grid / 2);
			_turnPenalty = 2 * _grid;
			_from = from;
			_to = to;

			double failureCost = Math.Abs(to.X - from.X) + Math.Abs(to.Y - from.Y) + FailurePenaltySteps * _grid;

			if (from.Equals(to))
			{
				cost = 0;
				return new List<CircuitPoint> { new CircuitPoint(from) };
			}

			// The target must lie on the grid anchored at the start
			if ((to.X - from.X) % _grid != 0 || (to.Y - from.Y) % _grid != 0)
			{
				cost = failureCost;
				return null;
			}

			BuildObstacles();

			var start = new State(from.X, from.Y, _initialDir);
			var bestCost = new Dictionary<State, double>();
			var parent = new Dictionary<State, State>();
			var open = new List<OpenEntry>();

			bestCost[start] = 0;
			Push(open, new OpenEntry(start, Heuristic(from.X, from.Y), Heuristic(from.X, from.Y)));

			int expanded = 0;
			while (open.Count > 0)
			{
				OpenEntry entry = Pop(open);
				State state = entry.State;
				double g = bestCost[state];
				// A stale queue entry: the state was reached more cheaply since
				if (entry.F > g + Heuristic(state.X, state.Y))
					continue;

				if (state.X == to.X && state.Y == to.Y)
				{
					cost = g;
					return Corners(state, parent);
				}

				if (++expanded > MaxExpanded)
					break;

				foreach (int dir in Directions)
				{
					// Turning back is never cheapest, except against initialDir at the start
					if (dir == -state.Dir && !state.Equals(start))
						continue;
					int nx = state.X + StepX(dir);
					int ny = state.Y + StepY(dir);
					if (!CanStep(state.X, state.Y, nx, ny, dir))
						continue;

					double ng = g + _grid + _turnPenalty * Turns(state.Dir, dir);
					if (nx == to.X && ny == to.Y && _finalDir != 0)
						ng += _turnPenalty * Turns(dir, _finalDir);

					var next = new State(nx, ny, dir);
					double old;
					if (bestCost.TryGetValue(next, out old) && old <= ng)
						continue;
					bestCost[next] = ng;
					parent[next] = state;
					double h = Heuristic(nx, ny);
					Push(open, new OpenEntry(next, ng + h, h));
				}
			}

			cost = failureCost;
			return null;
		}

		private struct State : IEquatable<State>
		{
			public readonly int X;
			public readonly int Y;
			/// <summary>
			/// The direction of the step that reached this point; for the start, initialDir.
			/// </summary>
			public readonly int Dir;

			public State(int x, int y, int dir)
			{
				X = x;
				Y = y;
				Dir = dir;
			}

			public bool Equals(State other)
			{
				return X == other.X && Y == other.Y && Dir == other.Dir;
			}

			public override bool Equals(object obj)
			{
				return obj is State && Equals((State)obj);
			}

			public override int GetHashCode()
			{
				return (X * 7919 + Y) * 8 + Dir + 2;
			}
		}

		/// <summary>
		/// An open state with its priority: the lowest F first, then the lowest H.
		/// </summary>
		private struct OpenEntry
		{
			public readonly State State;
			public readonly double F;
			public readonly double H;

			public OpenEntry(State state, double f, double h)
			{
				State = state;
				F = f;
				H = h;
			}

			public bool Before(OpenEntry other)
			{
				return F < other.F || (F == other.F && H < other.H);
			}
		}

		/// <summary>
		/// Adds to the open set, a heap with four children per entry and its first entry at index 0.
		/// </summary>
		private static void Push(List<OpenEntry> heap, OpenEntry entry)
		{
			heap.Add(entry);
			int i = heap.Count - 1;
			while (i > 0 && entry.Before(heap[(i - 1) / 4]))
			{
				heap[i] = heap[(i - 1) / 4];
				i = (i - 1) / 4;
			}
			heap[i] = entry;
		}

		private static OpenEntry Pop(List<OpenEntry> heap)
		{
			OpenEntry first = heap[0];
			OpenEntry last = heap[heap.Count - 1];
			heap.RemoveAt(heap.Count - 1);
			int i = 0;
			for (int c = 1; c < heap.Count; c = 4 * i + 1)
			{
				int min = c;
				for (int k = c + 1; k < Math.Min(c + 4, heap.Count); k++)
				{
					if (heap[k].Before(heap[min]))
						min = k;
				}
				if (!heap[min].Before(last))
					break;
				heap[i] = heap[min];
				i = min;
			}
			if (heap.Count > 0)
				heap[i] = last;
			return first;
		}

		private static long Key(int x, int y)
		{
			return ((long)x << 32) | (uint)y;
		}

		private double Heuristic(int x, int y)
		{
			return Math.Abs(_to.X - x) + Math.Abs(_to.Y - y);
		}

		private static int Turns(int fromDir, int toDir)
		{
			if (fromDir == 0 || fromDir == toDir)
				return 0;
			return fromDir == -toDir ? 2 : 1;
		}

		private int StepX(int dir)
		{
			return dir == 1 ? _grid : dir == -1 ? -_grid : 0;
		}

		private int StepY(int dir)
		{
			return dir == 2 ? _grid : dir == -2 ? -_grid : 0;
		}

		private bool IsEnd(int x, int y)
		{
			return (x == _from.X && y == _from.Y) || (x == _to.X && y == _to.Y);
		}

		/// <summary>
		/// The step midpoint is checked only away from the ends, so a post inside its own
		/// element's box can still be left or reached.
		/// </summary>
		private bool CanStep(int x, int y, int nx, int ny, int dir)
		{
			bool nextIsTarget = nx == _to.X && ny == _to.Y;
			if (!nextIsTarget)
			{
				if (IsEnd(nx, ny))
					return false;
				if (!_sim.PointInBounds(nx, ny))
					return false;
				if (_posts.Contains(Key(nx, ny)) || _insideElement.Contains(Key(nx, ny)))
					return false;
				if (!IsEnd(x, y) && _insideElement.Contains(Key((x + nx) / 2, (y + ny) / 2)))
					return false;
			}
			return !RunsAlongElement(x, y, nx, ny, dir);
		}

		private bool RunsAlongElement(int x, int y, int nx, int ny, int dir)
		{
			List<CircuitElm> candidates;
			bool found = (dir == 1 || dir == -1)
				? _horizontal.TryGetValue(y, out candidates)
				: _vertical.TryGetValue(x, out candidates);
			if (!found)
				return false;

			var p0 = new CircuitPoint(x, y);
			var p1 = new CircuitPoint(nx, ny);
			foreach (var elm in candidates)
			{
				if (LineSegment.SegmentsOverlap(p0, p1, elm.getPost(0), elm.getPost(1)))
					return true;
			}
			return false;
		}

		private void BuildObstacles()
		{
			_insideElement = new HashSet<long>();
			_posts = new HashSet<long>();
			_horizontal = new Dictionary<int, List<CircuitElm>>();
			_vertical = new Dictionary<int, List<CircuitElm>>();

			foreach (var elm in _elements)
			{
				int numPosts = elm.getPostCount();
				for (int i = 0; i < numPosts; i++)
				{
					var post = elm.getPost(i);
					_posts.Add(Key(post.X, post.Y));
				}

				if (numPosts == 2)
				{
					var a = elm.getPost(0);
					var b = elm.getPost(1);
					if (a.Y == b.Y && a.X != b.X)
						AddTo(_horizontal, a.Y, elm);
					else if (a.X == b.X && a.Y != b.Y)
						AddTo(_vertical, a.X, elm);
				}

				if (!(elm is WireElm))
					MarkInside(elm.boundingBox);
			}
		}

		private static void AddTo(Dictionary<int, List<CircuitElm>> map, int key, CircuitElm elm)
		{
			List<CircuitElm> list;
			if (!map.TryGetValue(key, out list))
			{
				list = new List<CircuitElm>();
				map[key] = list;
			}
			list.Add(elm);
		}

		/// <summary>
		/// Marks the half-grid points that System.Drawing.Rectangle.Contains accepts: left and top
		/// edges included, right and bottom excluded.
		/// </summary>
		private void MarkInside(System.Drawing.Rectangle box)
		{
			if (box.Width <= 0 || box.Height <= 0)
				return;
			int i0 = CeilDiv(box.Left - _from.X, _half);
			int i1 = FloorDiv(box.Right - 1 - _from.X, _half);
			int j0 = CeilDiv(box.Top - _from.Y, _half);
			int j1 = FloorDiv(box.Bottom - 1 - _from.Y, _half);
			for (int i = i0; i <= i1; i++)
				for (int j = j0; j <= j1; j++)
					_insideElement.Add(Key(_from.X + i * _half, _from.Y + j * _half));
		}

		private static int FloorDiv(int a, int b)
		{
			int q = a / b;
			if (a % b != 0 && a < 0)
				q--;
			return q;
		}

		private static int CeilDiv(int a, int b)
		{
			return -FloorDiv(-a, b);
		}

		/// <summary>
		/// Walks back from the target and keeps the start, the target and every point where the
		/// direction changes.
		/// </summary>
		private List<CircuitPoint> Corners(State end, Dictionary<State, State> parent)
		{
			var states = new List<State>();
			var s = end;
			states.Add(s);
			while (parent.TryGetValue(s, out s))
				states.Add(s);
			states.Reverse();

			var corners = new List<CircuitPoint>();
			corners.Add(new CircuitPoint(states[0].X, states[0].Y));
			for (int i = 1; i < states.Count - 1; i++)
			{
				if (states[i].Dir != states[i + 1].Dir)
					corners.Add(new CircuitPoint(states[i].X, states[i].Y));
			}
			corners.Add(new CircuitPoint(end.X, end.Y));
			return corners;
		}
	}
}
