// Stands in for the phone's accelerometer (the sensor the page reads in GetCurrentAccel): it gives
// the x, y and z values, in g, that its caller set, for example from the start command's options.
namespace Circuit.Stubs
{
	public class Accelerometer
	{
		public double X, Y, Z;

		/// <summary>
		/// For CirSim.GetCurrentAccel.
		/// </summary>
		public void GetCurrentAccel(double[] accel)
		{
			accel[0] = X;
			accel[1] = Y;
			accel[2] = Z;
		}
	}
}
