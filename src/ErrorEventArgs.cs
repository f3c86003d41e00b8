/*
 * Carries an error message and the circuit element it concerns, both fixed at construction.
 */
using System;
namespace Circuit
{
	public class ErrorEventArgs : EventArgs
	{
		public string Message { get; private set; }
		public CircuitElm Element { get; private set; }

		public ErrorEventArgs (string message, CircuitElm elm)
		{
			Message = message;
			Element = elm;
		}
	}
}
