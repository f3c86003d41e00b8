using System.Collections.Generic;
using Circuit.Elements;

namespace Circuit
{
	/// <summary>
	/// Graph of current path through elements,
	/// including multi-element WireElm nodes
	/// </summary>
	public class Connections
	{
		/// <summary>
		/// Either a non-wire element or wire node
		/// </summary>
		public readonly PostRef Start;

		/// <summary>
		/// The WireElm paths branching off the node if it is wire
		/// </summary>
		public readonly List<ConnectionPath> Paths;

		public Connections(PostRef start)
		{
			Start = start;
			Paths = new List<ConnectionPath>();
		}

		/// <summary>
		/// True only if every path is all wires and Start is a wire. With no paths, only Start
		/// decides.
		/// </summary>
		public bool IsWireNode
		{
			get
			{
				foreach (var path in Paths)
					if (!path.IsWirePath)
						return false;
				return Start.Element is WireElm;
			}
		}
	}

	/// <summary>
	/// Part of circuit graph, including a path becoming a ray
	/// </summary>
	public class ConnectionPath
	{
		/// <summary>
		/// For starts, this will only include 1 post, but
		/// if there is an end, the which has two posts it will include both.
		/// </summary>
		public readonly List<PostRef> Nodes;

		public PostRef Stop;

		/// <summary>
		/// Nodes always holds the constructor's node, so First and Last never see an empty list.
		/// </summary>
		public PostRef First { get { return Nodes[0]; } }
		public PostRef Last { get { return Nodes[Nodes.Count-1]; } }

		public ConnectionPath(PostRef n)
		{
			Nodes = new List<PostRef>();
			Nodes.Add(n);
		}

		public bool IsWirePath
		{
			get
			{
				foreach (var pr in Nodes)
					if (!(pr.Element is WireElm))
						return false;
				return true;
			}
		}

		public CircuitPoint FirstPoint { get { return Nodes[0].Point; } }

		/// <summary>
		/// With a single wire node, the wire's opposite post gives the path a direction. A single
		/// non-wire node returns FirstPoint again.
		/// </summary>
		public CircuitPoint SecondPoint
		{
			get
			{
				if (Nodes.Count > 1)
					return Nodes[1].Point;
				if (Nodes[0].Element is WireElm)
				{
					var wire = (WireElm) Nodes[0].Element;
					return wire.getPost(Nodes[0].Post == 0 ? 1 : 0);
				}
				return Nodes[0].Point;
			}
		}

		/// <summary>
		/// For a wire, this is the far end of the last wire rather than the post reached.
		/// </summary>
		public CircuitPoint LastPoint
		{
			get
			{
				var elm = Last.Element;
				if (elm is WireElm)
				{
					var post = Last.Post;
					var wire = (WireElm) elm;
					return wire.getPost(post == 0 ? 1 : 0);
				}
				return Nodes[Nodes.Count-1].Point;
			}
		}
	}
}
