namespace Circuit
{
	/// <summary>
	/// Companion model of an inductance: a conductance dt/L in parallel with a current source that
	/// carries the inductor current over from the last step (backward Euler), or 2L/dt with the
	/// trapezoidal rule.
	/// </summary>
	public class Inductor
	{
		CirSim _sim;
		int _node0, _node1;
		double _inductance;
		double _compResistance;
		double _current;
		double _curSourceValue;
		bool _trapezoid;

		public Inductor(CirSim sim)
		{
			_sim = sim;
		}

		public double Current { get { return _current; } }

		public void setup(double inductance, double current, bool trapezoid)
		{
			_inductance = inductance;
			_current = current;
			_curSourceValue = current;
			_trapezoid = trapezoid;
		}

		public void reset()
		{
			_current = 0;
			_curSourceValue = 0;
		}

		public void stamp(int n0, int n1)
		{
			_node0 = n0;
			_node1 = n1;
			double dt = _sim.SimTimeStep;
			_compResistance = _trapezoid ? 2 * _inductance / dt : _inductance / dt;
			_sim.stampResistor(n0, n1, _compResistance);
			_sim.stampRightSide(n0);
			_sim.stampRightSide(n1);
		}

		/// <summary>
		/// Takes the voltage across the inductor from the last step and sets the source for the next.
		/// </summary>
		public void startIteration(double voltdiff)
		{
			_current = _curSourceValue + voltdiff / _compResistance;
			if (_trapezoid)
				_curSourceValue = voltdiff / _compResistance + _current;
			else
				_curSourceValue = _current;
		}

		public void doStep()
		{
			_sim.stampCurrentSource(_node0, _node1, _curSourceValue);
		}
	}
}
