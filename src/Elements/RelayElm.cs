/*
 * Simulates a relay as two separate circuits. The coil side is an inductor from post 0 to an
 * internal node, in series with the coil resistance to post 1. The contact side is one or two
 * resistors from the common contact whose values switch between contactOn and contactOff.
 * startIteration reads the coil current that calculateCurrent found on the previous step and
 * updates _energised. doStep then restamps the contact resistors to match, so the contacts always
 * lag the coil by one time step.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A relay. Posts 0 and 1 are the coil ends (point1, point2): an inductance in series with the
	/// coil resistance through an internal node. One grid step to the side lie the contacts: post 2
	/// the common, beside point1, post 3 the make contact beside point2, and, with two throws,
	/// post 4 the break contact a step further out. The first saved field is the number of throws
	/// (1: make contact only; 2: changeover). The armature pulls in once the coil current passes
	/// the switching current and drops out when it falls below the release current; the closed
	/// contact has a small resistance, the open one a very large one.
	/// </summary>
	public class RelayElm : CircuitElm
	{
		const int gsize = 32;
		const double contactOn = .05, contactOff = 1e10;

		int _throws;
		double _inductance, _coilResistance, _onCurrent, _offCurrent;
		/// <summary>
		/// The armature state, kept across time steps and changed only in startIteration and reset.
		/// </summary>
		bool _energised;
		Inductor _ind;
		CircuitPoint[] _contacts;
		CircuitPoint _armMake, _armBreak;
		CircuitPoint[] _coil;

		public override string DescriptionText
		{
			get { return "Electromagnetic switch: current through its coil changes over its contacts."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Relay"; }
		}

		public RelayElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			// Any saved throw count is clamped to 1 or 2: 0 reads as 1 and 3 reads as 2.
			_throws = Math.Max(1, Math.Min(2, st.NextInt(2)));
			_inductance = st.NextDouble(.2);
			_coilResistance = st.NextDouble(70);
			_onCurrent = st.NextDouble(.05);
			_offCurrent = st.NextDouble(.01);
			_ind = new Inductor(sim);
			_ind.setup(_inductance, 0, true);
			// Runs only after _throws is set, because getPostCount, and with it coilNode, depends
			// on the throw count.
			allocNodes();
		}

		public override int GetTypeId() { return 171; }

		public override string dump()
		{
			return base.dump() + " " + _throws + " " + DV(_inductance) + " " + DV(_coilResistance) + " " +
				DV(_onCurrent) + " " + DV(_offCurrent);
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(gsize);
			_contacts = new CircuitPoint[3];
			_contacts[0] = interpPoint(point1, point2, 0, gsize);
			_contacts[1] = interpPoint(point1, point2, 1, gsize);
			_contacts[2] = interpPoint(point1, point2, 1, gsize * 2);
			_armMake = interpPoint(_contacts[0], _contacts[1], .75);
			// Both armature tips sit three quarters of the way toward the make contact; the break
			// tip is offset one grid step further out, level with the break contact.
			_armBreak = interpPoint(_contacts[0], _contacts[1], .75, gsize);
			_coil = newPointArray(5);
			for (int i = 0; i != 5; i++)
				_coil[i] = interpPoint(lead1, lead2, i / 4.0, (i & 1) == 0 ? 0 : gsize / 4);
			setBbox(point1, point2, 0);
			// _contacts[_throws] is the outermost contact in use: the make contact with one throw,
			// the break contact with two.
			adjustBbox(_contacts[0], _contacts[_throws]);
		}

		public override int getPostCount() { return 3 + _throws; }

		public override int getInternalNodeCount() { return 1; }

		/// <summary>
		/// The internal node's index comes right after the posts: 5 with two throws, 4 with one.
		/// </summary>
		int coilNode { get { return getPostCount(); } }

		public override CircuitPoint getPost(int n)
		{
			return n < 2 ? base.getPost(n) : _contacts[n - 2];
		}

		public override bool nonLinear() { return true; }

		public override bool getConnection(int n1, int n2)
		{
			// Coil posts connect only to each other and contact posts only to each other, so there
			// is no DC path between the coil and the contacts.
			return (n1 < 2) == (n2 < 2);
		}

		public override bool IsPolarityReversible { get { return false; } }

		public override void reset()
		{
			base.reset();
			_ind.reset();
			_energised = false;
		}

		public override void stamp()
		{
			_ind.stamp(nodes[0], nodes[coilNode]);
			Circuit.stampResistor(nodes[coilNode], nodes[1], _coilResistance);
			// The contacts are marked nonlinear because doStep restamps their resistances every
			// step.
			for (int i = 2; i != getPostCount(); i++)
				Circuit.stampNonLinear(nodes[i]);
		}

		public override void startIteration()
		{
			_ind.startIteration(volts[0] - volts[coilNode]);
			// This is hysteresis. With the defaults of 0.05 A on and 0.01 A off, a coil current of
			// 0.1 A pulls the armature in, 0.005 A releases it, and 0.03 A keeps whichever state
			// it was already in.
			double i = Math.Abs(current);
			if (i > _onCurrent)
				_energised = true;
			else if (i < _offCurrent)
				_energised = false;
		}

		public override void doStep()
		{
			_ind.doStep();
			Circuit.stampResistor(nodes[2], nodes[3], _energised ? contactOn : contactOff);
			if (_throws == 2)
				Circuit.stampResistor(nodes[2], nodes[4], _energised ? contactOff : contactOn);
		}

		public override void calculateCurrent()
		{
			// The current through the coil resistor stands for the coil current. For example, 7 V
			// across the default 70 Ω gives 0.1 A.
			current = (volts[coilNode] - volts[1]) / _coilResistance;
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			SetElementColor(g);
			for (int i = 0; i != 4; i++)
				drawThickLine(g, _coil[i], _coil[i + 1]);
			for (int i = 0; i != _throws; i++)
			{
				setVoltageColor(g, volts[3 + i]);
				drawThickLine(g, _contacts[1 + i], i == 0 ? _armMake : _armBreak);
			}
			setVoltageColor(g, volts[2]);
			drawThickLine(g, _contacts[0], _energised ? _armMake : _armBreak);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Relay";
			arr[1] = "Icoil = " + getCurrentText(current);
			arr[2] = "Vcoil = " + getVoltageText(volts[0] - volts[1]);
			arr[3] = _energised ? "energised" : "released";
		}

		public override bool CanScope(int n) { return n == 1 || n == 2; }

		public override double getScopeValue(int n)
		{
			return n == 1 ? current : volts[0] - volts[1];
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
			{
				var ei = new EditInfo("Throws", _throws, 1, 2, 1);
				ei.SetIntegral();
				ei.SetDimensionless();
				return ei;
			}
			if (n == 1)
				return new EditInfo("Coil Inductance (H)", _inductance);
			if (n == 2)
				return new EditInfo("Coil Resistance (Ω)", _coilResistance);
			if (n == 3)
				return new EditInfo("Switching Current (A)", _onCurrent);
			if (n == 4)
				return new EditInfo("Release Current (A)", _offCurrent);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0 && (ei.Value == 1 || ei.Value == 2))
			{
				_throws = (int)ei.Value;
				// A new throw count changes the post count, so the nodes and post positions are
				// rebuilt.
				allocNodes();
				SetPoints(x, y, x2, y2);
			}
			else if (n == 1 && ei.Value > 0)
			{
				_inductance = ei.Value;
				// Passing the present coil current keeps it continuous when the inductance
				// changes.
				_ind.setup(_inductance, _ind.Current, true);
			}
			else if (n == 2 && ei.Value > 0)
				_coilResistance = ei.Value;
			else if (n == 3 && ei.Value > 0)
				_onCurrent = ei.Value;
			else if (n == 4 && ei.Value > 0)
				_offCurrent = ei.Value;
		}
	}
}
