/*
 * Base for logic chips that derived classes fill through CreatePins and execute. The constructor
 * reads the bit count before SetupPins, because CreatePins may size the pins from bits. It then
 * reads one saved state per output pin, in pin order, which is the same order dump writes. Each
 * doStep turns input voltages into pin values, runs execute, then sets each output pin's voltage
 * source. Voltage sources are numbered across the output pins in pin order. setVoltageSource,
 * setCurrent and stamp all rely on that order.
 */
using System;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A logic chip drawn as a box with pins on its sides. Inputs read high above 2.5 V; each output
	/// pin is driven to 0 or 5 V through its own voltage source. Point (x, y) is the first west pin;
	/// pins are cspc pixels apart. A chip that needs bits saves its bit count and its output states.
	/// </summary>
	public abstract class ChipElm : CircuitElm
	{
		protected const Side SIDE_W = Side.West;
		protected const Side SIDE_E = Side.East;
		protected const Side SIDE_N = Side.North;
		protected const Side SIDE_S = Side.South;

		/// <summary>
		/// Pixel spacing between pins, also the unit for the box size.
		/// </summary>
		protected const int cspc = 32;

		public Pin[] pins;
		protected int sizeX, sizeY;
		protected int bits;
		/// <summary>
		/// Clock level seen on the previous execute, so derived classes can detect rising edges.
		/// reset clears it.
		/// </summary>
		protected bool lastClock;

		protected ChipElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			bits = 4;
			if (needsBits())
				bits = st.NextInt(bits);
			SetupPins();
			// A saved 1 starts that output high; any other value or a missing field starts it low.
			if (needsBits())
			{
				foreach (var p in pins)
				{
					if (p != null && p.output)
						p.value = st.NextInt(0) == 1;
				}
			}
		}

		protected virtual bool needsBits() { return true; }

		public virtual string getChipName() { return "Chip"; }

		/// <summary>
		/// Fills pins[] and sets sizeX and sizeY.
		/// </summary>
		protected abstract void CreatePins();

		/// <summary>
		/// Sets the output pins' values from the input pins'.
		/// </summary>
		protected abstract void execute();

		/// <summary>
		/// CreatePins must run before allocNodes, because the post count is pins.Length. This is
		/// called again whenever the pin set changes.
		/// </summary>
		protected void SetupPins()
		{
			CreatePins();
			allocNodes();
			foreach (var p in pins)
			{
				if (p != null)
					p.Element = this;
			}
		}

		public override int getPostCount() { return pins == null ? 0 : pins.Length; }

		public override int getVoltageSourceCount()
		{
			int n = 0;
			foreach (var p in pins)
				n += p != null && p.output ? 1 : 0;
			return n;
		}

		public override bool IsResizable { get { return false; } }

		public override bool IsPolarityReversible { get { return false; } }

		public override string dump()
		{
			var s = base.dump();
			if (needsBits())
			{
				s += " " + bits;
				foreach (var p in pins)
				{
					if (p != null && p.output)
						s += " " + (p.value ? 1 : 0);
				}
			}
			return s;
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			foreach (var p in pins)
			{
				if (p == null)
					continue;
				int px, py, sx, sy;
				// For example, with sizeX 2, an east pin at pos 1 has its post at (x+96, y+32) and
				// its stub at (x+80, y+32). The label sits 1.6 of the way from post to stub, which
				// is inside the body.
				switch (p.side)
				{
					case Side.West:
						px = x; py = y + p.pos * cspc; sx = x + cspc / 2; sy = py;
						break;
					case Side.East:
						px = x + (sizeX + 1) * cspc; py = y + p.pos * cspc; sx = px - cspc / 2; sy = py;
						break;
					case Side.North:
						px = x + (p.pos + 1) * cspc; py = y - cspc; sx = px; sy = y - cspc / 2;
						break;
					default:
						px = x + (p.pos + 1) * cspc; py = y + sizeY * cspc; sx = px; sy = py - cspc / 2;
						break;
				}
				p.post = new CircuitPoint(px, py);
				p.stub = new CircuitPoint(sx, sy);
				p.textloc = interpPoint(p.post, p.stub, 1.6);
			}
			var body = BodyRect;
			boundingBox = new System.Drawing.Rectangle(x, y - cspc, (sizeX + 1) * cspc + 1, (sizeY + 1) * cspc + 1);
			boundingBox = System.Drawing.Rectangle.Union(boundingBox, body);
		}

		System.Drawing.Rectangle BodyRect
		{
			// The body starts half a spacing right of and above the first west pin. With sizeX 2
			// and sizeY 3 it is 64 by 96 pixels from (x+16, y-16).
			get { return new System.Drawing.Rectangle(x + cspc / 2, y - cspc / 2, sizeX * cspc, sizeY * cspc); }
		}

		public override CircuitPoint getPost(int n)
		{
			return pins[n].post;
		}

		public override void setVoltageSource(int j, int vs)
		{
			foreach (var p in pins)
			{
				// j counts down across output pins only, so the j-th output (from 0) gets vs. In a
				// chip whose outputs are pins 1 and 2, j=1 goes to pin 2.
				if (p != null && p.output && j-- == 0)
				{
					p.voltSource = vs;
					return;
				}
			}
		}

		public override void setCurrent(int vs, double c)
		{
			foreach (var p in pins)
			{
				if (p != null && p.output && p.voltSource == vs)
					p.current = c;
			}
		}

		/// <summary>
		/// Reports the largest current magnitude among the outputs, not their sum.
		/// </summary>
		public override double getCurrent()
		{
			double c = 0;
			foreach (var p in pins)
			{
				if (p != null && p.output)
					c = Math.Max(c, Math.Abs(p.current));
			}
			return c;
		}

		/// <summary>
		/// No post connects directly to another inside the chip.
		/// </summary>
		public override bool getConnection(int n1, int n2) { return false; }

		public override bool hasGroundConnection(int n1)
		{
			// Output pins are voltage sources tied to ground (node 0).
			return pins[n1].output;
		}

		public override void stamp()
		{
			for (int i = 0; i != getPostCount(); i++)
			{
				var p = pins[i];
				// Only the source's place in the matrix is stamped here; its voltage is set every
				// step in doStep.
				if (p.output)
					Circuit.stampVoltageSource(0, nodes[i], p.voltSource);
			}
		}

		public override void doStep()
		{
			for (int i = 0; i != getPostCount(); i++)
			{
				// Inputs are read before execute so the logic sees this step's voltages; 2.5 V or
				// less reads low.
				var p = pins[i];
				if (!p.output)
				{
					p.Voltage = volts[i];
					p.value = volts[i] > 2.5;
				}
			}
			execute();
			for (int i = 0; i != getPostCount(); i++)
			{
				var p = pins[i];
				if (p.output)
					Circuit.updateVoltageSource(0, nodes[i], p.voltSource, p.value ? 5 : 0);
			}
		}

		public override void reset()
		{
			base.reset();
			foreach (var p in pins)
			{
				if (p != null)
				{
					// Outputs drawn with an overbar start high and all other pins low, so a
					// complementary output starts opposite its partner.
					p.value = p.output && p.lineOver;
					p.current = 0;
				}
			}
			lastClock = false;
		}

		protected override void draw(IGraphics g)
		{
			for (int i = 0; i != getPostCount(); i++)
			{
				var p = pins[i];
				setVoltageColor(g, volts[i]);
				drawThickLine(g, p.post, p.stub);
			}
			var body = BodyRect;
			SetElementFillColor(g);
			g.FillRect(body.X, body.Y, body.Width, body.Height);
			SetElementColor(g);
			g.DrawLine(body.Left, body.Top, body.Right, body.Top, 2);
			g.DrawLine(body.Right, body.Top, body.Right, body.Bottom, 2);
			g.DrawLine(body.Right, body.Bottom, body.Left, body.Bottom, 2);
			g.DrawLine(body.Left, body.Bottom, body.Left, body.Top, 2);
			for (int i = 0; i != getPostCount(); i++)
			{
				var p = pins[i];
				g.SetColor(Circuit.Theme.ElementTextColor);
				drawCenteredText(g, p.text, p.textloc.X, p.textloc.Y, true, true);
				if (p.lineOver)
				{
					// The overbar spans about 4 pixels per character on each side of the label
					// centre, 8 pixels above it.
					var w = p.text.Length * 4;
					g.DrawLine(p.textloc.X - w, p.textloc.Y - 8, p.textloc.X + w, p.textloc.Y - 8, 1);
				}
				if (p.bubble)
					g.DrawOval(p.stub.X - 4, p.stub.Y - 4, 8, 8, 1);
				if (p.clock)
				{
					var tip = interpPoint(p.stub, p.post, -0.4);
					var a = interpPoint(p.stub, p.post, 0, 5);
					var b = interpPoint(p.stub, p.post, 0, -5);
					g.DrawLine(a.X, a.Y, tip.X, tip.Y, 1);
					g.DrawLine(tip.X, tip.Y, b.X, b.Y, 1);
				}
			}
			if (Name.Length > 0)
				drawCenteredText(g, Name, body.X + body.Width / 2, body.Bottom + 12, true, false);
			drawPosts(g);
		}

		/// <summary>
		/// Line 0 is the chip name; line i + 1 is pin i's voltage.
		/// </summary>
		public override void getInfo(string[] arr)
		{
			arr[0] = getChipName();
			int a = 1;
			// Stops when arr is full, so pins beyond its length are not listed. Pins with no label
			// show as "Clk".
			for (int i = 0; i != getPostCount() && a < arr.Length; i++, a++)
			{
				var p = pins[i];
				arr[a] = (p.text.Length > 0 ? p.text : "Clk") + " = " + getVoltageText(volts[i]);
			}
		}

		public override bool CanScope(int n)
		{
			return n >= 1 && n <= getPostCount();
		}

		/// <summary>
		/// Scope index n (from 1) shows the voltage of pin n - 1.
		/// </summary>
		public override double getScopeValue(int n)
		{
			return volts[n - 1];
		}
	}
}
