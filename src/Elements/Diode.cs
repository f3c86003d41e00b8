using System;

namespace Circuit.Elements
{
	/// <summary>
	/// A pn junction between two nodes: i = Iref·(e^((v − Vf)/Vt) − e^(−Vf/Vt)), so it carries Iref
	/// (10 mA) at its forward drop Vf; with a breakdown voltage Vz it also carries Iref in reverse
	/// at −Vz. Each sub-iteration stamps the junction linearised at the last voltage (a conductance
	/// and a current source).
	/// </summary>
	public class Diode
	{
		/// <summary>
		/// Thermal voltage at 300 K.
		/// </summary>
		public const double vt = 0.025865;

		/// <summary>
		/// Leakage conductance across the junction, which keeps a node fed only by diodes solvable.
		/// </summary>
		public const double gmin = 1e-12;

		/// <summary>
		/// Largest change of a junction voltage (V) between sub-iterations that counts as converged.
		/// </summary>
		public const double tolerance = 1e-3;

		const double iref = 0.01;

		CirSim sim;
		int node0, node1;
		double fwdrop, zvoltage, lastvoltdiff;

		public Diode(CirSim s)
		{
			sim = s;
		}

		/// <summary>
		/// zvoltage 0 means no breakdown.
		/// </summary>
		public void setup(double fwd, double zv)
		{
			fwdrop = fwd;
			zvoltage = zv;
		}

		public void reset()
		{
			lastvoltdiff = 0;
		}

		public void stamp(int n0, int n1)
		{
			node0 = n0;
			node1 = n1;
			sim.stampNonLinear(node0);
			sim.stampNonLinear(node1);
		}

		/// <summary>
		/// Newton steps on an exponential overshoot: once the new voltage is past vcrit, where the
		/// exponential's curvature starts to dominate, a rise of more than 2·Vt is cut to the voltage
		/// at which the exponential carries the current that the linearised junction predicted.
		/// </summary>
		public static double limitStep(double vnew, double vold, double vcrit)
		{
			if (vnew > vcrit && vnew - vold > 2 * vt)
			{
				double b = Math.Max(vold, vcrit);
				return b + vt * Math.Log(1 + (vnew - b) / vt);
			}
			return vnew;
		}

		/// <summary>
		/// The voltage at which a junction with saturation current isat has the curvature limit
		/// used by limitStep: Vt·ln(Vt/(√2·isat)).
		/// </summary>
		public static double criticalVoltage(double isat)
		{
			return vt * Math.Log(vt / (Math.Sqrt(2) * isat));
		}

		public void doStep(double voltdiff)
		{
			double vcrit = fwdrop + criticalVoltage(iref);
			voltdiff = limitStep(voltdiff, lastvoltdiff, vcrit);
			if (zvoltage > 0)
				voltdiff = -zvoltage - limitStep(-voltdiff - zvoltage, -lastvoltdiff - zvoltage, criticalVoltage(iref));
			if (Math.Abs(voltdiff - lastvoltdiff) > tolerance)
				sim.converged = false;
			lastvoltdiff = voltdiff;

			double g = gmin + iref / vt * Math.Exp((voltdiff - fwdrop) / vt);
			if (zvoltage > 0)
				g += iref / vt * Math.Exp((-voltdiff - zvoltage) / vt);
			sim.stampConductance(node0, node1, g);
			sim.stampCurrentSource(node0, node1, calculateCurrent(voltdiff) - g * voltdiff);
		}

		public double calculateCurrent(double voltdiff)
		{
			double i = gmin * voltdiff + iref * (Math.Exp((voltdiff - fwdrop) / vt) - Math.Exp(-fwdrop / vt));
			if (zvoltage > 0)
				i -= iref * (Math.Exp((-voltdiff - zvoltage) / vt) - Math.Exp(-zvoltage / vt));
			return i;
		}
	}
}
