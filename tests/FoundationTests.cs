/*
 * Checks that the part palette builds and draws, and that a dump mixing many part types reads in
 * and dumps again unchanged.
 */
using System.Linq;
using Circuit;
using CrossGraphics;
using Xunit;

namespace Circuit.Tests
{
	public class FoundationTests
	{
		[Fact]
		public void PaletteBuildsEveryPartAndDrawsIntoNullGraphics ()
		{
			var vm = new AddElementViewModel ();
			var elms = vm.TemplateCircuit.GetAllElements ();
			// The palette template holds 53 parts.
			Assert.Equal (53, elms.Count);
			// The palette must be wider than the rightmost part's x.
			Assert.True (vm.DesiredWidth > elms.Max (e => e.x));
			vm.TemplateCircuit.Draw (new NullGraphics ());
		}

		[Fact]
		public void ExistingPartsSurviveDumpAndRead ()
		{
			var dump = "$ 1 32 0.000244140625 0 5 50 White 1024 1024 false\n" +
				"150 64 64 160 64 0 2\n" +
				"151 64 192 160 192 0 3\n" +
				"153 64 320 160 320 0 2\n" +
				"154 64 448 160 448 0 2\n" +
				"156 320 64 320 128 0 4 1 0\n" +
				"202 320 256 320 320 0\n" +
				"274 512 64 512 128 0 7402\n" +
				"274 704 64 704 128 0 74163\n" +
				"281 64 640 64 704 0 6 200 0.07 1.6 45 0.001 0.0001\n" +
				"E 192 640 192 704 0 75 2.192\n";
			var sim = new CirSim (new NoCircuitRepo ());
			sim.ReadDump (dump, false);
			// Ten part lines give ten elements; the "$" line is not counted as one.
			Assert.Equal (10, sim.NumElements);
			var first = sim.DumpCircuit ();
			var again = new CirSim (new NoCircuitRepo ());
			again.ReadDump (first, false);
			// The second dump is compared with the first dump rather than with the input text.
			Assert.Equal (first, again.DumpCircuit ());
			Assert.Contains ("7402", first);
		}
	}
}
