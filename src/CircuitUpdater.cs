using System.Threading;

namespace Circuit
{
	/// <summary>
	/// Runs a circuit on a background thread, calling CirSim.Update once a frame until Stop. Each
	/// Update steps the circuit up to the wall-clock time, so the pause keeps it in pace.
	/// </summary>
	public class CircuitUpdater
	{
		readonly CirSim _circuit;
		Thread _thread;
		volatile bool _running;
		const int FrameMillis = 16;

		public CircuitUpdater (CirSim circuit)
		{
			_circuit = circuit;
		}

		public void Run ()
		{
			_running = true;
			_thread = new Thread (() => {
				while (_running) {
					_circuit.Update ();
					Thread.Sleep (FrameMillis);
				}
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
