using System.Threading;

namespace Circuit
{
	/// <summary>
	/// Runs a circuit on a background thread, calling CirSim.Update over and over until Stop.
	/// </summary>
	public class CircuitUpdater
	{
		readonly CirSim _circuit;
		Thread _thread;
		volatile bool _running;

		public CircuitUpdater (CirSim circuit)
		{
			_circuit = circuit;
		}

		public void Run ()
		{
			_running = true;
			_thread = new Thread (() => {
				while (_running)
					_circuit.Update ();
			});
			_thread.IsBackground = true;
			_thread.Start ();
		}

		/// <summary>
		/// Returns once the thread has finished its last Update.
		/// </summary>
		public void Stop ()
		{
			_running = false;
			if (_thread != null) {
				_thread.Join ();
				_thread = null;
			}
		}
	}
}
