using System;
using CrossGraphics;
using Color = CrossGraphics.Color;

namespace Circuit.Elements
{
	/// <summary>
	/// An incandescent lamp. The tungsten filament's resistance grows linearly with its
	/// temperature; the temperature follows the power taken against radiation (T⁴) with a
	/// thermal time constant at working heat. At the rated voltage it settles at the rated power
	/// and working temperature; cold it has about a tenth of its hot resistance.
	/// </summary>
	public class LampElm : CircuitElm
	{
		const double RoomTemp = 300;
		const double HotTemp = 2500;
		const double TempCoefficient = 0.0045;
		const double ThermalTime = 0.02;

		double _ratedVoltage;
		double _ratedPower;
		double _temp;
		double _resistance;
		CircuitPoint _center;

		public override string DescriptionText
		{
			get { return "Light bulb whose filament resistance rises as it heats up."; }
		}

		public override string WikipediaUrl
		{
			get { return "http://en.wikipedia.org/wiki/Incandescent_light_bulb"; }
		}

		public LampElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_ratedVoltage = st.NextDouble(120);
			_ratedPower = st.NextDouble(100);
			_temp = RoomTemp;
			calculateResistance();
		}

		public override int GetTypeId() { return 168; }

		public override string dump()
		{
			return base.dump() + " " + DV(_ratedVoltage) + " " + DV(_ratedPower);
		}

		void calculateResistance()
		{
			double hot = _ratedVoltage * _ratedVoltage / _ratedPower;
			_resistance = hot * (1 + TempCoefficient * (_temp - RoomTemp)) / (1 + TempCoefficient * (HotTemp - RoomTemp));
		}

		public override void reset()
		{
			base.reset();
			current = 0;
			_temp = RoomTemp;
			calculateResistance();
		}

		public override bool nonLinear() { return true; }

		public override void stamp()
		{
			Circuit.stampNonLinear(nodes[0]);
			Circuit.stampNonLinear(nodes[1]);
		}

		/// <summary>
		/// Heats the filament by one explicit step from the last step's power.
		/// </summary>
		public override void startIteration()
		{
			// Radiated power is the rated power at working heat; the heat capacity makes the
			// time constant there ThermalTime.
			double k = _ratedPower / (Math.Pow(HotTemp, 4) - Math.Pow(RoomTemp, 4));
			double heatCapacity = ThermalTime * 4 * k * Math.Pow(HotTemp, 3);
			double loss = k * (Math.Pow(_temp, 4) - Math.Pow(RoomTemp, 4));
			_temp = Math.Max(RoomTemp, _temp + (getPower() - loss) * Circuit.SimTimeStep / heatCapacity);
			calculateResistance();
		}

		public override void doStep()
		{
			Circuit.stampResistor(nodes[0], nodes[1], _resistance);
		}

		public override void calculateCurrent()
		{
			current = (volts[0] - volts[1]) / _resistance;
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			calcLeads(32);
			_center = interpPoint(point1, point2, 0.5);
			setBbox(point1, point2, 16);
		}

		protected override void draw(IGraphics g)
		{
			draw2Leads(g);
			// Dark below 800 K, full yellow-white at working heat.
			double glow = Math.Max(0, Math.Min(1, (_temp - 800) / (HotTemp - 800)));
			g.SetColor(new Color((int)(80 + 175 * glow), (int)(80 + 175 * glow), (int)(80 + 100 * glow)));
			g.FillOval(_center.X - 16, _center.Y - 16, 32, 32);
			SetElementColor(g);
			g.DrawOval(_center.X - 16, _center.Y - 16, 32, 32, 2);
			setVoltageColor(g, (volts[0] + volts[1]) / 2);
			g.DrawArc(_center.X, _center.Y, 8, 0, (float)pi, 2);
			drawThickLine(g, lead1, interpPoint(lead1, lead2, 0.25));
			drawThickLine(g, interpPoint(lead1, lead2, 0.75), lead2);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Lamp";
			getBasicInfo(arr);
			arr[3] = "R = " + getUnitText(_resistance, "Ω");
			arr[4] = "P = " + getUnitText(getPower(), "W");
			arr[5] = "T = " + getUnitText(_temp, "K");
		}

		public override bool CanScope(int n) { return n >= 1 && n <= 4; }

		public override double getScopeValue(int n)
		{
			if (n == 1)
				return current;
			if (n == 2)
				return getVoltageDiff();
			return n == 3 ? _resistance : getPower();
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Rated Voltage (V)", _ratedVoltage);
			if (n == 1)
				return new EditInfo("Rated Power (W)", _ratedPower);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (ei.Value <= 0)
				return;
			if (n == 0)
				_ratedVoltage = ei.Value;
			if (n == 1)
				_ratedPower = ei.Value;
			calculateResistance();
		}
	}
}
