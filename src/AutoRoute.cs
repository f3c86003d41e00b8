using System.Collections.Generic;
using Circuit.Elements;

namespace Circuit
{
	/// <summary>
	/// Data for a connection that will be realize. It is source
	/// for nodes that are already in path, but where the sides
	/// meet different directions
	/// </summary>
	public class AutoRoute
	{
		/// <summary>
		/// Either a Post of Element or WireElm
		/// </summary>
		public ConnectionPath Path;

		public CircuitPoint FromPoint;
		public CircuitPoint ToPoint;

		public int InitialDir;
		public int FinalDir;

		public List<ScopeTrack> PreserveScopeRefs;
		public string PreserveName;
		public bool PreserveShowsCurrent;
		public bool PreserveShowsVoltage;

		public AutoRoute(ConnectionPath path, CircuitPoint fromPoint, CircuitPoint toPoint)
		{
			this.Path = path;
			this.FromPoint = fromPoint;
			this.ToPoint = toPoint;

			// Display settings merge across the path's wires. The last non-empty name wins, and
			// current or voltage display stays on if any wire had it.
			foreach (var pr in Path.Nodes)
				if (pr.Element is WireElm)
				{
					var wire = (WireElm)pr.Element;
					if (wire.Name.Length > 0) PreserveName = wire.Name;
					PreserveShowsCurrent = PreserveShowsCurrent || wire.ShowsCurrent;
					PreserveShowsVoltage = PreserveShowsVoltage || wire.ShowsVoltage;
				}
		}

		public void MoveFromPoint(int dx, int dy)
		{
			FromPoint.X += dx; FromPoint.Y += dy;
		}

		/// <summary>
		/// Without a target, the route ends at the path's LastPoint.
		/// </summary>
		public AutoRoute(ConnectionPath path, CircuitPoint fromPoint)
			: this(path, fromPoint, path.LastPoint)
		{ }

		public double Length
		{
			get { return FromPoint.DistanceTo(ToPoint); }
		}
	}
}
