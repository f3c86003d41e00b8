/*
 * Simulates a DC motor as an electrical branch coupled to a simple rotor model. On the electrical
 * side, an inductor, a resistor and a voltage source carrying the back EMF are chained through two
 * internal nodes. On the mechanical side, current gives torque, which accelerates the rotor
 * against friction and inertia. At each iteration the inductor is updated from its voltage and the
 * rotor speed is stepped, and at each step the source takes the new back EMF. The rated figures
 * entered by the user are turned into resistance, EMF constant and friction whenever they change.
 */
using System;
using System.Linq;
using Circuit.Elements;
using CrossGraphics;

namespace Circuit.Elements
{
	public class DCMotorElm : CircuitElm
	{
		double _nominalVoltage;
		double _freeRunningRPM;
		double _freeRunningCurrent;
		double _stallTorqueOzIn;
		double _stallCurrent;
		double _inductance;
		double _inertia;

		/// <summary>
		/// EMF constant: back EMF per rad/s, and also torque per ampere.
		/// </summary>
		double _kphi;
		double _resistance;
		/// <summary>
		/// Viscous friction coefficient: the opposing torque per rad/s of speed.
		/// </summary>
		double _angularFriction;
		double _freeRunningVel;// radians per second
		Inductor _ind;
		double _torque;
		double _angularVel; // radians per second

		public override string DescriptionText
		{
			get
			{
				return "Electric motor that run on direct current (DC).";
			}
		}

		public override string WikipediaUrl
		{
			get
			{
				return "http://en.wikipedia.org/wiki/Dc_motor";
			}
		}


		/// <summary>
		/// Wall-clock time of the last draw, used only to animate the rotor.
		/// </summary>
		long _lastDrawTime = CirSim.GetCurrentTimeMillis();
		CircuitPoint _center;
		CircuitPoint _top;
		CircuitPoint _bottom;

		double _lastDrawAngle = 0;

		public DCMotorElm(CirSim sim, int xa, int ya, int xb, int yb, int f,
					   StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_nominalVoltage = 6;
			_freeRunningRPM = 200;
			_freeRunningCurrent = 0.07;
			_stallCurrent = 1.6;
			_stallTorqueOzIn = 45;
			_inductance = 1e-3;
			_inertia = 1e-4;

			// Reads up to seven saved values in order and clamps each to at least 1e-9, which
			// keeps divisors such as stall current and free running RPM above zero. If reading
			// throws, the values read so far are kept and the rest keep the defaults above.
			try
			{
				_nominalVoltage = Math.Max(1e-9, st.NextDouble(6));
				_freeRunningRPM = Math.Max(1e-9, st.NextDouble(200));
				_freeRunningCurrent = Math.Max(1e-9, st.NextDouble(0.07));
				_stallCurrent = Math.Max(1e-9, st.NextDouble(1.6));
				_stallTorqueOzIn = Math.Max(1e-9, st.NextDouble(45));
				_inductance = Math.Max(1e-9, st.NextDouble(1e-3));
				_inertia = Math.Max(1e-9, st.NextDouble(1e-4));
			}
			catch (Exception)
			{
			}

			// Created before the model parameters are computed, because CalculateModelParams
			// configures it.
			_ind = new Inductor(sim);
			CalculateModelParams();

			allocNodes();
		}

		public override string dump()
		{
			// Writes the seven parameters in the same order the constructor reads them.
			return base.dump() + " " + DV(_nominalVoltage)
				+ " " + DV(_freeRunningRPM)
				+ " " + DV(_freeRunningCurrent)
				+ " " + DV(_stallCurrent)
				+ " " + DV(_stallTorqueOzIn)
				+ " " + DV(_inductance)
				+ " " + DV(_inertia);
		}

		public double BackEmf
		{
			get
			{
				return _kphi * _angularVel;
			}
		}

		public override int GetTypeId()
		{
			return (int)ElementType.DCMotor;
		}

		void CalculateModelParams()
		{
			// With the defaults, R = 6 / 1.6 = 3.75 ohm.
			_resistance = _nominalVoltage / _stallCurrent;
			// With the defaults, 200 RPM is about 20.94 rad/s.
			_freeRunningVel = _freeRunningRPM * 2 * pi / 60;
			// This is the voltage left after the resistive drop at free-running current, divided
			// by speed: (6 - 0.07 * 3.75) / 20.94 ≈ 0.274.
			_kphi = (_nominalVoltage - _freeRunningCurrent * _resistance) / _freeRunningVel;
			var k = _kphi * _freeRunningCurrent;
			// Friction is chosen so that the free-running torque, about 0.0192 Nm, balances at
			// free-running speed, which gives ≈ 0.000917.
			_angularFriction = k / _freeRunningVel;
			_ind.setup(_inductance, 0, true);
		}

		public override void reset()
		{
			base.reset();
			// Stops the rotor as well as clearing the inductor, so a restart begins from rest.
			_ind.reset();
			_angularVel = 0;
		}

		void SimulateMechanics()
		{
			_torque = _kphi * current;
			// Explicit Euler step of inertia · dω/dt = torque − friction · ω.
			var acceleration = (_torque - _angularFriction * _angularVel) / (_inertia);
			var dt = Circuit.SimTimeStep;
			_angularVel += acceleration * dt;
			// Speed is clamped to twice the free-running speed in either direction, which is about
			// ±41.9 rad/s with the defaults.
			var ma = _freeRunningVel * 2;
			if (_angularVel < 0 && -_angularVel > ma)
			{
				_angularVel = -ma;
			}
			else if (_angularVel > 0 && _angularVel > ma)
			{
				_angularVel = ma;
			}
		}

		public override int getInternalNodeCount()
		{
			// Node 2 joins the inductor and resistor, and node 3 joins the resistor and the EMF
			// source.
			return 2;
		}

		public override int getVoltageSourceCount()
		{
			return 1;
		}

		public override void calculateCurrent()
		{
			// Current through the internal resistor, taken from node 3 toward node 2.
			current = (volts[3] - volts[2]) / _resistance;
		}

		/// <summary>
		/// Internal path: post 0 to node 3 (EMF source), node 3 to node 2 (resistor), node 2 to
		/// post 1 (inductor), so the posts conduct to each other as the base's getConnection says.
		/// </summary>
		public override void stamp()
		{
			Circuit.stampResistor(nodes[2], nodes[3], _resistance);
			Circuit.stampVoltageSource(nodes[0], nodes[3], voltSource);
			_ind.stamp(nodes[1], nodes[2]);
		}

		public override void doStep()
		{
			// The source value is the negated back EMF, recomputed at each step from the latest
			// rotor speed.
			Circuit.updateVoltageSource(nodes[0], nodes[3], voltSource, -BackEmf);
			_ind.doStep();
		}

		public override void startIteration()
		{
			// get inductor current from v1-v2
			_ind.startIteration(volts[1] - volts[2]);
			// calculate the motor torque from the inductor current, and
			// also angularVel from the back emf
			SimulateMechanics();
		}

		public override void UpdatePoints()
		{
			base.UpdatePoints();
			int riseFromCenterToSide = 16;
			calcLeads(riseFromCenterToSide * 2);
			var length = lead1.DistanceTo(lead2);
			_center = interpPoint(lead1, lead2, 0.5);
			// The fraction 16 / length places the terminal points 16 pixels either side of the
			// centre.
			_top = interpPoint(lead1, lead2, 0.5 - riseFromCenterToSide / length);
			_bottom = interpPoint(lead1, lead2, 0.5 + riseFromCenterToSide / length);
			setBbox(point1, point2, riseFromCenterToSide * 1.4);
		}

		protected override void draw(IGraphics g)
		{
			int circleRadius = 16;
			int rectWidth = 6;

			var center = _center;
			var top = _top;
			var bottom = _bottom;

			draw2Leads(g);

			// draw terminals
			setVoltageColor(g, volts[0]);
			g.FillRect(top.X - rectWidth, top.Y - rectWidth, rectWidth * 2, rectWidth);
			setVoltageColor(g, volts[1]);
			g.FillRect(bottom.X - rectWidth, bottom.Y, rectWidth * 2, rectWidth);

			// draw circle
			SetElementFillColor(g);
			g.FillOval(center.X - circleRadius, center.Y - circleRadius, circleRadius * 2, circleRadius * 2);
			SetElementColor(g);
			g.DrawOval(center.X - circleRadius, center.Y - circleRadius, circleRadius * 2, circleRadius * 2, 3);

			// draw rotor
			var t = CirSim.GetCurrentTimeMillis();
			var angle = _lastDrawAngle;
			if (!Circuit.IsStopped)
			{
				// The rotor turns angularVel / freeRunningVel revolutions per second of wall time,
				// so it makes one turn a second at free-running speed. It holds still while the
				// simulation is stopped.
				angle += _angularVel / _freeRunningVel * 2 * pi * ((t - _lastDrawTime) / 1000.0);
				// The % operator keeps the sign, so the angle stays between -2π and 2π, and the
				// test below covers both ranges.
				angle %= (2 * Math.PI);
			}
			var arc = Math.PI / 3;
			// Picks which rotor half takes post 0's voltage colour, and the halves swap every half
			// turn.
			var red = (0 <= angle && angle <= pi) || (-2 * Math.PI <= angle && angle <= -Math.PI);
			setVoltageColor(g, red ? volts[0] : volts[1]);
			g.DrawArc(center.X, center.Y, circleRadius / 2, (float)(angle - arc), (float)(angle + arc), 4);
			setVoltageColor(g, red ? volts[1] : volts[0]);
			g.DrawArc(center.X, center.Y, circleRadius / 2, (float)(angle + pi - arc), (float)(angle + pi + arc), 4);

			_lastDrawAngle = angle;
			_lastDrawTime = t;

			if (Circuit.ShowValues)
				drawValues(g, "", 16);
			doDots(g);
			drawPosts(g);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "DC Motor";
			arr[1] = "Kemf = " + getUnitText(_kphi, "");
			arr[2] = "R = " + getUnitText(_resistance, "Ω");
			arr[3] = "Vd = " + getVoltageText(MeasurementSign * getScopeValue(3));
			arr[4] = "EMF = " + getVoltageText(getScopeValue(4));
			arr[5] = "I = " + getCurrentText(MeasurementSign * getScopeValue(5));
			arr[6] = "Torque = " + getUnitText(getScopeValue(6), "Nm");
			arr[7] = "Speed = " + getUnitText(getScopeValue(7), "RPM");
			arr[8] = "P = " + getUnitText(getScopeValue(8), "W");
		}

		public override bool CanScope(int n)
		{
			return 3 <= n && n <= 8;
		}

		public override double getScopeValue(int n)
		{
			if (n == 3)
				return volts[0] - volts[1];
			if (n == 4)
				return BackEmf;
			if (n == 5)
				return current;
			if (n == 6)
				return _torque;
			if (n == 7)
				return _angularVel * 60 / (2 * Math.PI);
			if (n == 8)
				return Math.Abs((volts[0] - volts[1]) * current);
			return 0;
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
				return new EditInfo("Nominal Voltage", _nominalVoltage);
			if (n == 1)
				return new EditInfo("Free Running RPM", _freeRunningRPM);
			if (n == 2)
				return new EditInfo("Free Running Current", _freeRunningCurrent);
			if (n == 3)
				return new EditInfo("Stall Current", _stallCurrent);
			if (n == 4)
				return new EditInfo("Stall Torque (oz in)", _stallTorqueOzIn);
			if (n == 5)
				return new EditInfo("Inductance (H)", _inductance);
			if (n == 6)
				return new EditInfo("Inertia", _inertia);
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			// Each edited value is clamped the same way as in the constructor. An unknown index
			// returns before the model is recomputed.
			if (n == 0)
				_nominalVoltage = Math.Max(1e-9, ei.Value);
			else if (n == 1)
				_freeRunningRPM = Math.Max(1e-9, ei.Value);
			else if (n == 2)
				_freeRunningCurrent = Math.Max(1e-9, ei.Value);
			else if (n == 3)
				_stallCurrent = Math.Max(1e-9, ei.Value);
			else if (n == 4)
				_stallTorqueOzIn = Math.Max(1e-9, ei.Value);
			else if (n == 5)
				_inductance = Math.Max(1e-9, ei.Value);
			else if (n == 6)
				_inertia = Math.Max(1e-9, ei.Value);
			else
				return;
			CalculateModelParams();
		}
	}
}
