using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using CrossGraphics;
using Color = CrossGraphics.Color;

namespace Circuit
{
	/// <summary>
	/// Base of every circuit element. Geometry runs from point1 to point2; posts are the points the
	/// simulator joins into nodes. nodes[] and volts[] hold the posts first, then the internal nodes.
	/// </summary>
	public abstract class CircuitElm
	{
		protected const double pi = Math.PI;

		/// <summary>
		/// The sim bandwidth that audio elements ask for.
		/// </summary>
		public const double MinAudioSimBandwidth = 16384;

		/// <summary>
		/// The voltage shown at full colour; set from the circuit header.
		/// </summary>
		public static double voltageRange = 5;

		/// <summary>
		/// Scale of the power colouring, set from the power bar on every draw.
		/// </summary>
		public static double powerMult = 1;

		public int x, y, x2, y2, flags;
		public int[] nodes;
		public int voltSource;
		public double[] volts;
		protected double current, curcount;

		public int dx, dy, dsign;
		public double dn, dpx1, dpy1;
		public CircuitPoint point1, point2, lead1, lead2;
		public Rectangle boundingBox;

		public string Name { get; set; }
		public bool Selected { get; set; }
		public bool SelectedIndirectly { get; set; }
		public bool Deleted { get; private set; }
		public Color HighlightColor { get; set; }
		public bool CausingError { get; set; }
		public string ErrorMessage { get; set; }
		public bool IsPolarityReversed { get; set; }

		public CirSim Circuit { get; private set; }

		protected CircuitElm(CirSim sim, int xx, int yy, int xx2, int yy2, int f)
		{
			Circuit = sim;
			x = xx;
			y = yy;
			x2 = xx2;
			y2 = yy2;
			flags = f;
			Name = "";
			ErrorMessage = "";
			point1 = new CircuitPoint(x, y);
			point2 = new CircuitPoint(x2, y2);
			lead1 = point1;
			lead2 = point2;
			allocNodes();
		}

		protected CircuitElm(CirSim sim, int xx, int yy, int xx2, int yy2, int f, StringTokenizer st)
			: this(sim, xx, yy, xx2, yy2, f)
		{
		}

		public abstract int GetTypeId();

		public virtual string DescriptionText { get { return ""; } }

		public virtual string WikipediaUrl { get { return ""; } }

		/// <summary>
		/// The first info line, which names the kind of element ("Resistor").
		/// </summary>
		public virtual string ElementTypeName
		{
			get
			{
				var arr = new string[20];
				getInfo(arr);
				return string.IsNullOrEmpty(arr[0]) ? GetType().Name.Replace("Elm", "") : arr[0];
			}
		}

		public string Title
		{
			get { return Name.Length > 0 ? Name : ElementTypeName; }
		}

		public override string ToString()
		{
			return Title;
		}

		#region Dump

		public virtual string dump()
		{
			int t = GetTypeId();
			string type = char.IsLetter((char)t) && t < 128 ? ((char)t).ToString() : t.ToString(CultureInfo.InvariantCulture);
			return type + " " + x + " " + y + " " + x2 + " " + y2 + " " + flags;
		}

		public static string DV(double v)
		{
			return v.ToString("R", CultureInfo.InvariantCulture);
		}

		public static string DV(string s)
		{
			return s;
		}

		#endregion

		#region Analysis

		protected void allocNodes()
		{
			int n = getPostCount() + getInternalNodeCount();
			nodes = new int[n];
			volts = new double[n];
		}

		public virtual int getPostCount() { return 2; }
		public virtual int getInternalNodeCount() { return 0; }
		public virtual int getVoltageSourceCount() { return 0; }
		public virtual bool nonLinear() { return false; }
		public virtual bool getConnection(int n1, int n2) { return true; }
		public virtual bool hasGroundConnection(int n1) { return false; }
		public virtual bool isWire() { return false; }

		public virtual void setNode(int p, int n) { nodes[p] = n; }
		public int getNode(int n) { return nodes[n]; }
		public virtual void setVoltageSource(int n, int v) { voltSource = v; }

		public virtual void stamp() { }
		public virtual void startIteration() { }
		public virtual void doStep() { }
		public virtual void calculateCurrent() { }

		public virtual void setNodeVoltage(int n, double c)
		{
			volts[n] = c;
			calculateCurrent();
		}

		public virtual void setCurrent(int vs, double c) { current = c; }
		public virtual double getCurrent() { return current; }
		public virtual double getVoltageDiff() { return volts[0] - volts[1]; }
		public virtual double getPower() { return getVoltageDiff() * current; }

		public virtual void reset()
		{
			for (int i = 0; i != volts.Length; i++)
				volts[i] = 0;
			curcount = 0;
		}

		public virtual void delete()
		{
			Deleted = true;
		}

		public virtual double MinSimBandwidth { get { return CirSim.DefaultSimBandwidth; } }
		public virtual bool NeedsPowerOf2SimBandwidth { get { return false; } }

		#endregion

		#region Geometry

		public virtual CircuitPoint getPost(int n)
		{
			return n == 0 ? point1 : (n == 1 ? point2 : null);
		}

		public CircuitPoint GetPoint(int n)
		{
			return n == 0 ? point1 : point2;
		}

		public void SetPoint(int n, CircuitPoint pt)
		{
			if (n == 0)
				SetPoints(pt.X, pt.Y, x2, y2);
			else
				SetPoints(x, y, pt.X, pt.Y);
		}

		public void SetPoints(CircuitPoint p1, CircuitPoint p2)
		{
			SetPoints(p1.X, p1.Y, p2.X, p2.Y);
		}

		public void SetPoints(int ax, int ay, int bx, int by)
		{
			x = ax;
			y = ay;
			x2 = bx;
			y2 = by;
			UpdatePoints();
		}

		public void Move(int ddx, int ddy)
		{
			SetPoints(x + ddx, y + ddy, x2 + ddx, y2 + ddy);
		}

		/// <summary>
		/// Moves end point 0 or 1 to the given place.
		/// </summary>
		public void MovePointTo(int point, int nx, int ny)
		{
			if (point == 0)
				SetPoints(nx, ny, x2, y2);
			else
				SetPoints(x, y, nx, ny);
		}

		public virtual bool IsResizable { get { return true; } }
		public virtual bool IsPolarityReversible { get { return getPostCount() == 2; } }
		public bool IsRow { get { return y == y2; } }
		public bool IsColumn { get { return x == x2; } }

		public bool PostTouchesPoint(CircuitPoint pt)
		{
			for (int i = 0; i < getPostCount(); i++)
			{
				if (getPost(i).Equals(pt))
					return true;
			}
			return false;
		}

		/// <summary>
		/// The way a wire leaves post n, pointing away from the element, in CircuitPoint.DirectionTo's
		/// encoding.
		/// </summary>
		public int GetPostDirection(int n)
		{
			var post = getPost(n);
			var center = interpPoint(point1, point2, 0.5);
			if (center.Equals(post))
				return point2.DirectionTo(point1);
			return center.DirectionTo(post);
		}

		/// <summary>
		/// Sets the derived geometry from the end points; elements extend it with their leads and
		/// shapes.
		/// </summary>
		public virtual void UpdatePoints()
		{
			dx = x2 - x;
			dy = y2 - y;
			dn = Math.Sqrt(dx * dx + dy * dy);
			dpx1 = dn > 0 ? dy / dn : 0;
			dpy1 = dn > 0 ? -dx / dn : 0;
			dsign = (dy == 0) ? Math.Sign(dx) : Math.Sign(dy);
			point1 = new CircuitPoint(x, y);
			point2 = new CircuitPoint(x2, y2);
			lead1 = point1;
			lead2 = point2;
			setBbox(x, y, x2, y2);
		}

		/// <summary>
		/// Puts lead1 and lead2 len pixels apart around the middle of the element.
		/// </summary>
		protected void calcLeads(int len)
		{
			if (dn < len || len == 0)
			{
				lead1 = point1;
				lead2 = point2;
				return;
			}
			lead1 = interpPoint(point1, point2, (dn - len) / (2 * dn));
			lead2 = interpPoint(point1, point2, (dn + len) / (2 * dn));
		}

		public static CircuitPoint interpPoint(CircuitPoint a, CircuitPoint b, double f)
		{
			var p = new CircuitPoint();
			interpPoint(a, b, p, f);
			return p;
		}

		public static void interpPoint(CircuitPoint a, CircuitPoint b, CircuitPoint c, double f)
		{
			interpPoint(a, b, c, f, 0);
		}

		/// <summary>
		/// The point a fraction f along a to b, moved g pixels to the side.
		/// </summary>
		public static CircuitPoint interpPoint(CircuitPoint a, CircuitPoint b, double f, double g)
		{
			var p = new CircuitPoint();
			interpPoint(a, b, p, f, g);
			return p;
		}

		public static void interpPoint(CircuitPoint a, CircuitPoint b, CircuitPoint c, double f, double g)
		{
			int gx = b.Y - a.Y;
			int gy = a.X - b.X;
			double len = Math.Sqrt(gx * gx + gy * gy);
			g = len > 0 ? g / len : 0;
			c.X = (int)Math.Floor(a.X * (1 - f) + b.X * f + g * gx + .48);
			c.Y = (int)Math.Floor(a.Y * (1 - f) + b.Y * f + g * gy + .48);
		}

		/// <summary>
		/// Sets c and d to the points a fraction f along a to b, g pixels either side.
		/// </summary>
		public static void interpPoint2(CircuitPoint a, CircuitPoint b, CircuitPoint c, CircuitPoint d, double f, double g)
		{
			interpPoint(a, b, c, f, g);
			interpPoint(a, b, d, f, -g);
		}

		protected static CircuitPoint[] newPointArray(int n)
		{
			var a = new CircuitPoint[n];
			for (int i = 0; i != n; i++)
				a[i] = new CircuitPoint();
			return a;
		}

		protected static Polygon createPolygon(params CircuitPoint[] pts)
		{
			var p = new Polygon();
			foreach (var pt in pts)
				p.AddPoint(pt.X, pt.Y);
			return p;
		}

		protected void setBbox(int ax, int ay, int bx, int by)
		{
			boundingBox = new Rectangle(Math.Min(ax, bx), Math.Min(ay, by), Math.Abs(bx - ax) + 1, Math.Abs(by - ay) + 1);
		}

		/// <summary>
		/// A box around the line from a to b, w pixels either side of it.
		/// </summary>
		protected void setBbox(CircuitPoint a, CircuitPoint b, double w)
		{
			setBbox(a.X, a.Y, b.X, b.Y);
			var p1 = interpPoint(a, b, 0, w);
			var p2 = interpPoint(a, b, 1, -w);
			adjustBbox(p1.X, p1.Y, p2.X, p2.Y);
		}

		protected void adjustBbox(int ax, int ay, int bx, int by)
		{
			int left = Math.Min(boundingBox.Left, Math.Min(ax, bx));
			int top = Math.Min(boundingBox.Top, Math.Min(ay, by));
			int right = Math.Max(boundingBox.Right, Math.Max(ax, bx) + 1);
			int bottom = Math.Max(boundingBox.Bottom, Math.Max(ay, by) + 1);
			boundingBox = Rectangle.FromLTRB(left, top, right, bottom);
		}

		protected void adjustBbox(CircuitPoint a, CircuitPoint b)
		{
			adjustBbox(a.X, a.Y, b.X, b.Y);
		}

		#endregion

		#region Drawing

		/// <summary>
		/// Draws the element; selected elements get a halo first.
		/// </summary>
		public void Draw(IGraphics g, int selectedItems)
		{
			if (Selected || SelectedIndirectly || HighlightColor != null)
			{
				var c = HighlightColor ?? (Selected ? Circuit.Theme.SelectColor : Circuit.Theme.SelectIndirectColor);
				g.SetColor(c.WithAlpha(96));
				var b = boundingBox;
				g.FillRect(b.X - 2, b.Y - 2, b.Width + 4, b.Height + 4);
			}
			draw(g);
		}

		protected virtual void draw(IGraphics g)
		{
		}

		public void DrawError(IGraphics g)
		{
			if (!CausingError)
				return;
			var b = boundingBox;
			g.SetColor(Circuit.Theme.ErrorColor);
			g.FillRect(b.X - 4, b.Y - 4, b.Width + 8, b.Height + 8);
			if (ErrorMessage.Length > 0)
			{
				g.SetColor(Circuit.Theme.ErrorTextColor);
				drawCenteredText(g, ErrorMessage, b.X + b.Width / 2, b.Bottom + 16, true, true);
			}
		}

		protected void SetElementColor(IGraphics g)
		{
			g.SetColor(Circuit.Theme.ElementColor);
		}

		protected void SetElementFillColor(IGraphics g)
		{
			g.SetColor(Circuit.Theme.ElementFillColor);
		}

		/// <summary>
		/// Green for positive voltages, red for negative, grey near 0 V, at full strength from
		/// voltageRange on.
		/// </summary>
		protected void setVoltageColor(IGraphics g, double volts)
		{
			if (Circuit.ShowPower)
			{
				setPowerColor(g, getPower());
				return;
			}
			if (!Circuit.ShowVoltage)
			{
				SetElementColor(g);
				return;
			}
			g.SetColor(GetVoltageColor(volts));
		}

		public static Color GetVoltageColor(double volts)
		{
			double f = Math.Max(-1, Math.Min(1, volts / voltageRange));
			int grey = 128;
			if (f >= 0)
				return new Color((int)(grey * (1 - f)), (int)(grey + (255 - grey) * f), (int)(grey * (1 - f)));
			return new Color((int)(grey - (255 - grey) * f), (int)(grey * (1 + f)), (int)(grey * (1 + f)));
		}

		protected void setPowerColor(IGraphics g, double w0)
		{
			double w = Math.Min(1, Math.Abs(w0) * powerMult);
			int v = (int)(128 + 127 * w);
			int rest = (int)(128 * (1 - w));
			g.SetColor(w0 > 0 ? new Color(v, v, rest) : new Color(rest, rest, v));
		}

		protected void drawThickLine(IGraphics g, CircuitPoint a, CircuitPoint b)
		{
			g.DrawLine(a.X, a.Y, b.X, b.Y, 3);
		}

		protected void draw2Leads(IGraphics g)
		{
			setVoltageColor(g, volts[0]);
			drawThickLine(g, point1, lead1);
			setVoltageColor(g, volts[1]);
			drawThickLine(g, lead2, point2);
		}

		protected void drawPosts(IGraphics g)
		{
			for (int i = 0; i != getPostCount(); i++)
			{
				var p = getPost(i);
				setVoltageColor(g, volts[i]);
				g.FillOval(p.X - 3, p.Y - 3, 7, 7);
			}
		}

		/// <summary>
		/// Advances the dot phase by how far the current moved since the last frame.
		/// </summary>
		protected double updateDotCount(double cur, double cc)
		{
			if (Circuit.IsStopped)
				return cc;
			double speed = Circuit.MaxCurrent > 0 ? 60 / Circuit.MaxCurrent : 0;
			double cadd = cur * speed * Circuit.TimeElapsedSinceDotsUpdated;
			cadd %= 8;
			return cc + cadd;
		}

		protected void updateDotCount()
		{
			curcount = updateDotCount(current, curcount);
		}

		/// <summary>
		/// Dots every 16 pixels from a to b, shifted by pos.
		/// </summary>
		protected void drawDots(IGraphics g, CircuitPoint a, CircuitPoint b, double pos)
		{
			if (Circuit.IsStopped || pos == 0 || !Circuit.ShowDots)
				return;
			if (Circuit.ShowElectronFlow)
				pos = -pos;
			double ddx = b.X - a.X;
			double ddy = b.Y - a.Y;
			double len = Math.Sqrt(ddx * ddx + ddy * ddy);
			pos %= 16;
			if (pos < 0)
				pos += 16;
			g.SetColor(Colors.Yellow);
			for (double di = pos; di < len; di += 16)
			{
				float px = (float)(a.X + di * ddx / len);
				float py = (float)(a.Y + di * ddy / len);
				g.FillOval(px - 2, py - 2, 5, 5);
			}
		}

		protected void doDots(IGraphics g)
		{
			updateDotCount();
			drawDots(g, point1, lead1, curcount);
			drawDots(g, lead2, point2, curcount);
		}

		/// <summary>
		/// Writes s beside the middle of the element, hs pixels off the line.
		/// </summary>
		protected void drawValues(IGraphics g, string s, double hs)
		{
			if (string.IsNullOrEmpty(s))
				s = Name;
			if (string.IsNullOrEmpty(s))
				return;
			g.SetFont(ValueFont);
			var w = g.GetFontMetrics().StringWidth(s);
			g.SetColor(Circuit.Theme.ElementTextColor);
			var mid = interpPoint(point1, point2, 0.5, hs * (dsign < 0 ? -1 : 1));
			if (IsColumn)
				g.DrawString(s, hs * dsign > 0 ? mid.X - w - 2 : mid.X + 2, mid.Y - 8);
			else
				g.DrawString(s, mid.X - w / 2, hs * dsign > 0 ? mid.Y - 18 : mid.Y);
		}

		protected void drawCenteredText(IGraphics g, string s, int cx, int cy, bool centerX, bool centerY)
		{
			g.SetFont(ValueFont);
			var m = g.GetFontMetrics();
			float px = centerX ? cx - m.StringWidth(s) / 2 : cx;
			float py = centerY ? cy - m.Height / 2 : cy;
			g.DrawString(s, px, py);
		}

		protected static readonly Font ValueFont = new Font("Arial", 12);

		#endregion

		#region Text

		/// <summary>
		/// Three significant figures with an SI prefix: 4700 and "Ω" give "4.7 kΩ".
		/// </summary>
		public static string getUnitText(double v, string u)
		{
			return Evaluator.PrintString(v, u);
		}

		public static string getShortUnitText(double v, string u)
		{
			return getUnitText(v, u).Replace(" ", "");
		}

		public static string getVoltageText(double v)
		{
			return getUnitText(v, "V");
		}

		public static string getCurrentText(double i)
		{
			return getUnitText(i, "A");
		}

		/// <summary>
		/// -1 while the meter's Reverse Measurement Polarity is on, else 1; applied to the I and Vd lines shown.
		/// </summary>
		protected int MeasurementSign { get { return IsPolarityReversed ? -1 : 1; } }

		protected void getBasicInfo(string[] arr)
		{
			arr[1] = "I = " + getCurrentText(MeasurementSign * getCurrent());
			arr[2] = "Vd = " + getVoltageText(MeasurementSign * getVoltageDiff());
		}

		#endregion

		#region Info and editing

		/// <summary>
		/// Fills the inspector lines; line i is scoped through getScopeValue(i) when CanScope(i).
		/// </summary>
		public virtual void getInfo(string[] arr)
		{
		}

		public virtual bool CanScope(int n)
		{
			return false;
		}

		public virtual double getScopeValue(int n)
		{
			return 0;
		}

		public virtual EditInfo getEditInfo(int n)
		{
			return null;
		}

		public virtual void setEditValue(int n, EditInfo ei)
		{
		}

		/// <summary>
		/// The name (index -1), then every getEditInfo value.
		/// </summary>
		public IEnumerable<EditInfo> GetEditValues(bool editMeterReadings = false)
		{
			var name = new EditInfo("Name");
			name.textf = new TextField(Name);
			name.ValueIndex = -1;
			name.SetDimensionless();
			name.Element = this;
			name.Circuit = Circuit;
			yield return name;

			for (int i = 0; ; i++)
			{
				var ei = getEditInfo(i);
				if (ei == null)
					break;
				ei.ValueIndex = i;
				ei.Element = this;
				ei.Circuit = Circuit;
				yield return ei;
			}
		}

		#endregion
	}
}
