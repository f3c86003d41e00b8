/*
 * Drives the simulator core through the calls the circuit page, inspector, meter and scope page
 * make, then checks dumps, currents, selections and drawn strings or colours. Most tests start
 * with Open, which saves a first revision in the repository for Undo to return to, and with
 * Editor, which puts a CircuitEditor in move mode over a TestView. TestView.Stroke feeds touches
 * in. Edits made outside the editor are wrapped in BeginEdit and EndEdit, so each one becomes a
 * single undo step. Reading a dump into a fresh CirSim over NoCircuitRepo shows what a saved
 * circuit keeps.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Circuit;
using Circuit.Elements;
using CrossGraphics;
using Xunit;

namespace Circuit.Tests
{
	/// <summary>
	/// The jobs the circuit page, the inspector and the scope page hand to the core, driven from
	/// the same entry points.
	/// </summary>
	public class EditingTests
	{
		/// <summary>
		/// A 5 V source (bottom post grounded) feeding a 1 kΩ resistor across the top, closed by
		/// wires: 5 mA flows.
		/// </summary>
		const string Loop = "v 64 256 64 128 0 0 40 5 0 0 0.5\nw 64 128 128 128 0\nr 128 128 224 128 0 1000\n" +
			"w 224 128 224 256 0\nw 224 256 64 256 0\n";

		/// <summary>
		/// Opens the circuit as the page does: the repository holds it as its first revision.
		/// </summary>
		static CirSim Open (string lines)
		{
			// Without this saved revision Undo has no base; several tests check that CanUndo is
			// false once they are back at it.
			var sim = TestCircuit.Load (lines);
			sim.Repository.Save ("Open", "", sim.DumpCircuit ());
			return sim;
		}

		static CircuitEditor Editor (CirSim sim, out TestView view)
		{
			view = new TestView (sim);
			var editor = new CircuitEditor (view);
			// Tests that need a lasso build their own CircuitEditor and skip this call.
			editor.SetMoveMode ();
			return editor;
		}

		static double SettledCurrent (CirSim sim, CircuitElm elm)
		{
			// The circuit runs 0.01 s before the reading, and the absolute value makes the result
			// independent of the part's current direction; the Loop resistor gives 0.005.
			TestCircuit.Run (sim, 0.01);
			return Math.Abs (elm.getCurrent ());
		}

		static CircuitElm PalettePart (Type type)
		{
			// First matches the exact runtime type, not subclasses, and throws if the palette
			// holds no such part.
			return new AddElementViewModel ().TemplateCircuit.GetAllElements ().First (e => e.GetType () == type);
		}

		/// <summary>
		/// Follows the wires from a to b, each wire once.
		/// </summary>
		static bool WiresJoin (CirSim sim, CircuitPoint a, CircuitPoint b)
		{
			// Each wire used is removed from the list, so a loop of wires cannot be walked
			// forever. If a already equals b, the result is true at once.
			var wires = sim.GetAllElements ().OfType<WireElm> ().ToList ();
			while (!a.Equals (b)) {
				// PostTouchesPoint matches either end of a wire, so wires are followed whichever
				// way they were drawn; the next point is the other end.
				var w = wires.FirstOrDefault (x => x.PostTouchesPoint (a));
				if (w == null)
					return false;
				wires.Remove (w);
				a = w.getPost (0).Equals (a) ? w.getPost (1) : w.getPost (0);
			}
			return true;
		}

		[Fact]
		public void AddElementPutsThePartAtTheLastTouchAsOneUndoStep ()
		{
			var sim = Open ("r 64 64 64 160 0 1000\n");
			var editor = Editor (sim, out _);
			TestView.Stroke (editor, 1, 300, 290);
			// A tap at (300, 290) is recorded as (288, 288), and AddElement then centres the new
			// part there.
			Assert.Equal (new CircuitPoint (288, 288), editor.LastCircuitPoint);

			editor.AddElement (PalettePart (typeof (ResistorElm)));
			var added = TestCircuit.Elm (sim, 1);
			Assert.Equal (new CircuitPoint (288, 288), new CircuitPoint ((added.x + added.x2) / 2, (added.y + added.y2) / 2));
			// One Undo removes the added part, and CanUndo false shows that only the revision
			// saved by Open is left behind it.
			sim.Undo ();
			Assert.Equal (1, sim.NumElements);
			Assert.False (sim.CanUndo);
		}

		[Fact]
		public void MoveDragsWholeCellsKeepsWiresOnThePostsResizesAndPans ()
		{
			var sim = Open (Loop);
			var editor = Editor (sim, out var view);
			var r = TestCircuit.Elm (sim, 2);

			// Dragging the resistor's middle 72 px down moves it 64 px, from y 128 to 192. The
			// wires must still reach the source's posts, so the 5 mA is unchanged.
			TestView.Stroke (editor, 1, 176, 128, 176, 150, 176, 200);
			Assert.Equal (new[] { 128, 192, 224, 192 }, new[] { r.x, r.y, r.x2, r.y2 });
			Assert.True (WiresJoin (sim, r.getPost (0), new CircuitPoint (64, 128)));
			Assert.True (WiresJoin (sim, r.getPost (1), new CircuitPoint (64, 256)));
			Assert.Equal (0.005, SettledCurrent (sim, r), 9);

			// Dragging the right post from 224 to about 290 moves only that end, to x2 = 288,
			// which makes the part longer.
			TestView.Stroke (editor, 1, 224, 192, 256, 192, 290, 190);
			Assert.Equal (new[] { 128, 192, 288, 192 }, new[] { r.x, r.y, r.x2, r.y2 });
			Assert.Equal (0.005, SettledCurrent (sim, r), 9);

			var dump = sim.DumpCircuit ();
			// A drag on empty canvas in move mode pans by the finger's total movement, (620 − 600,
			// 590 − 600) = (20, −10), and leaves the dump unchanged.
			TestView.Stroke (editor, 1, 600, 600, 610, 595, 620, 590);
			Assert.Equal (new System.Drawing.PointF (20, -10), view.Panned);
			Assert.Equal (dump, sim.DumpCircuit ());

			// Editing mode moves an overlay: a nudge within the grid cell shows one, and the next
			// drag shows a new one.
			var editing = new EditingMode (view);
			var shown = 0;
			editing.ShowContainer += c => shown++;
			TestView.Stroke (sim, editing, 176, 192, 178, 193);
			// The second drag of 68 px moves the part one 64 px step, from y 192 to 256.
			TestView.Stroke (sim, editing, 176, 192, 176, 260);
			Assert.Equal (2, shown);
			Assert.Equal (new[] { 128, 256, 288, 256 }, new[] { r.x, r.y, r.x2, r.y2 });
		}

		[Fact]
		public void WiringRoutesAroundPartsAndATouchThatWiresNothingEndsIt ()
		{
			var sim = Open ("r 64 64 64 160 0 1000\nr 256 64 256 160 0 1000\nr 160 128 160 224 0 1000\n");
			var editor = Editor (sim, out _);
			var ended = false;
			editor.WiringModeEnded += (s, e) => ended = true;
			// The third resistor stands between the two wired posts at y 160. Its box is kept so
			// the test can check that no new wire crosses it.
			var inTheWay = TestCircuit.Elm (sim, 2).boundingBox;

			editor.SetWiringMode ();
			TestView.Stroke (editor, 1, 64, 160, 200, 170, 256, 160);
			var wires = sim.GetAllElements ().OfType<WireElm> ().ToList ();
			Assert.True (WiresJoin (sim, new CircuitPoint (64, 160), new CircuitPoint (256, 160)));
			// A straight wire would cross the part, so the route needs at least three wires around
			// it.
			Assert.True (wires.Count >= 3);
			Assert.DoesNotContain (wires, w => w.boundingBox.IntersectsWith (inTheWay));
			Assert.False (ended);

			// This tap lands on the part in the way and wires nothing, so wiring mode ends and the
			// editor goes back to move mode.
			TestView.Stroke (editor, 1, 160, 176);
			Assert.True (ended);
			Assert.True (editor.IsMoveMode);
			// The count must still be the three resistors plus the wires from the first stroke, so
			// the ending tap added nothing.
			Assert.Equal (3 + wires.Count, sim.NumElements);
		}

		[Fact]
		public void SelectByLassoAllAndExpandThenCutCopyPasteDuplicateDelete ()
		{
			var sim = Open (Loop + "r 448 128 448 256 0 1000\n");
			var far = TestCircuit.Elm (sim, 5);
			// Before SetMoveMode the editor is in editing mode, where a drag on empty canvas draws a
			// lasso (in move mode it pans)
			var lasso = new CircuitEditor (new TestView (sim));
			// The closed lasso from (32, 96) to (240, 288) holds all five Loop parts and leaves
			// out the resistor at x 448.
			TestView.Stroke (lasso, 1, 32, 96, 240, 96, 240, 288, 32, 288, 32, 96);
			Assert.Equal (5, sim.NumSelectedElements);
			Assert.False (far.Selected);
			sim.SelectAll ();
			Assert.Equal (6, sim.NumSelectedElements);

			var editor = Editor (sim, out _);
			// A tap on empty canvas clears the selection, and a tap on a part's middle selects
			// just that part.
			TestView.Stroke (editor, 1, 600, 600);
			Assert.Equal (0, sim.NumSelectedElements);
			TestView.Stroke (editor, 1, 176, 128);
			Assert.Equal (new[] { TestCircuit.Elm (sim, 2) }, sim.GetSelectedElements ());
			// Along its row first, then the parts attached, then everything
			foreach (var n in new[] { 2, 5, 6 }) {
				sim.ExpandSelection ();
				Assert.Equal (n, sim.NumSelectedElements);
			}

			// The edit menu's commands, each as the page wraps it
			Action<string, Action> menu = (title, job) => { sim.BeginEdit (title); job (); sim.EndEdit (); };
			TestView.Stroke (editor, 1, 600, 600);
			TestView.Stroke (editor, 1, 448, 192);
			menu ("Copy", sim.CopySelection);
			// The clipboard holds each copied part's dump line followed by a newline.
			Assert.Equal (far.dump () + "\n", sim.Clipboard);
			// The tap at (700, 710) sets LastCircuitPoint. Paste centres the 128 px vertical part
			// on (704, 704), from y 640 to 768.
			TestView.Stroke (editor, 1, 700, 710);
			menu ("Paste", () => sim.Paste (editor.LastCircuitPoint));
			var pasted = TestCircuit.Elm (sim, 6);
			Assert.Equal (new[] { 704, 640, 704, 768 }, new[] { pasted.x, pasted.y, pasted.x2, pasted.y2 });
			Assert.Equal (new[] { pasted }, sim.GetSelectedElements ());

			menu ("Duplicate", sim.DuplicateSelection);
			var copy = TestCircuit.Elm (sim, 7);
			Assert.Equal (new[] { copy }, sim.GetSelectedElements ());
			// Duplicate places the new copy clear of the original, and the copy becomes the only
			// selected part.
			Assert.False (copy.boundingBox.IntersectsWith (pasted.boundingBox));
			menu ("Cut", sim.CutSelection);
			Assert.Equal (copy.dump () + "\n", sim.Clipboard);
			TestView.Stroke (editor, 1, 448, 192);
			menu ("Delete", sim.DeleteSelection);
			Assert.DoesNotContain (far, sim.GetAllElements ());
			// The count runs 6 → 7 after paste → 8 after duplicate → 7 after cut → 6 after
			// deleting the far resistor.
			Assert.Equal (6, sim.NumElements);
		}

		[Fact]
		public void EachEditUndoesAndRedoesThroughTheRepository ()
		{
			var sim = Open (Loop);
			var editor = Editor (sim, out _);
			var dumps = new System.Collections.Generic.List<string> { sim.DumpCircuit () };
			Action[] edits = {
				() => editor.AddElement (PalettePart (typeof (ResistorElm))),
				() => TestView.Stroke (editor, 1, 176, 128, 176, 200),
				() => { editor.SetWiringMode (); TestView.Stroke (editor, 1, 128, 192, 128, 320); },
				// The dragged resistor is still selected
				() => { sim.BeginEdit ("Delete"); sim.DeleteSelection (); sim.EndEdit (); },
			};
			// Each edit must change the dump, so every entry in dumps is a distinct revision for
			// Undo and Redo to step through.
			foreach (var edit in edits) {
				edit ();
				Assert.NotEqual (dumps.Last (), sim.DumpCircuit ());
				dumps.Add (sim.DumpCircuit ());
			}
			// Undo walks back one dump at a time to the one from Open; Redo then replays them in
			// order.
			for (int i = dumps.Count - 2; i >= 0; i--) {
				sim.Undo ();
				Assert.Equal (dumps [i], sim.DumpCircuit ());
			}
			Assert.False (sim.CanUndo);
			for (int i = 1; i < dumps.Count; i++) {
				sim.Redo ();
				Assert.Equal (dumps [i], sim.DumpCircuit ());
			}
		}

		[Fact]
		public void DoubleTapTogglesASwitchAndOpensTheEditorOfAnotherPart ()
		{
			var sim = Open (Loop.Replace ("w 64 128 128 128 0", "s 64 128 128 128 0"));
			var editor = Editor (sim, out var view);
			var r = TestCircuit.Elm (sim, 2);
			var before = SettledCurrent (sim, r);
			// The switch replaced the first wire, and a double tap on its middle at (96, 128)
			// toggles it. Comparing the maximum and minimum currents keeps the test independent of
			// the switch's starting state.
			TestView.Stroke (editor, 2, 96, 128);
			var after = SettledCurrent (sim, r);
			Assert.Equal (0.005, Math.Max (before, after), 9);
			Assert.Equal (0, Math.Min (before, after), 6);
			Assert.Null (view.EditorShownFor);

			// A double tap on a part that is not a switch opens the inspector for that part.
			TestView.Stroke (editor, 2, 176, 128);
			Assert.Same (r, view.EditorShownFor);
		}

		[Fact]
		public void InspectorEditsThePartAndTheCircuitEachAsOneUndoStep ()
		{
			var sim = Open (Loop);
			var r = (ResistorElm)TestCircuit.Elm (sim, 2);
			var start = sim.DumpCircuit ();
			var names = 0;
			sim.NameChanged += () => names++;
			// Commits a value as the inspector does and leaves the page, which ends the edit
			Action<object, string, Action<EditInfo>> commit = (editable, name, set) => {
				// Circuit-wide values come from sim.EditValues and part values from GetEditValues.
				// The value is then applied through ei.Circuit, so both kinds take the same path.
				var ei = editable == sim ? sim.EditValues.First (e => e.Name == name) : r.GetEditValues ().First (e => e.Name == name);
				set (ei);
				ei.Circuit.SetEditValue (ei);
				ei.Circuit.EndEdit ();
			};

			commit (r, r.getEditInfo (0).Name, ei => ei.Value = 2200);
			Assert.Equal (2200, r.Resistance);
			// 5 V across 2200 Ω is about 2.27 mA.
			Assert.Equal (5 / 2200.0, SettledCurrent (sim, r), 9);
			commit (sim, "Name", ei => ei.textf.Text = " Divider ");
			commit (sim, "Folder", ei => ei.Choice.SelectedItem = "Home");
			// The name comes back trimmed, and NameChanged fired once across both the name and the
			// folder commits.
			Assert.Equal (("Divider", "Home", 1), (sim.Repository.Name, sim.Repository.Folder, names));
			commit (sim, "Theme", ei => ei.Choice.SelectedItem = "Black");
			commit (sim, "Current Dots", ei => ei.Choice.SelectedIndex = 2);
			commit (sim, "Sim Bandwidth (Hz)", ei => ei.Value = 8192);
			// The width of 2000 reads back as 2016, as the assertion below shows.
			commit (sim, "Width", ei => ei.Value = 2000);
			commit (sim, "Autowire", ei => ei.checkbox.Checked = false);

			// A fresh CirSim reading the dump shows that each setting is written into the circuit
			// text.
			var back = new CirSim (new NoCircuitRepo ());
			back.ReadDump (sim.DumpCircuit (), false);
			Assert.Equal ("Black", back.ThemeName);
			Assert.True (back.ShowDots && back.ShowElectronFlow);
			Assert.Equal (8192, back.SimBandwidth);
			Assert.False (back.ShouldAutoSetBandwidth);
			// Choice index 2 turns on both ShowDots and ShowElectronFlow.
			Assert.Equal (2016, back.CanvasSizeInPixels.Width);
			Assert.False (back.ShouldKeepConnected);
			// One step each for the resistance, theme, dots, bandwidth, width and Autowire
			for (int i = 0; i < 6; i++)
				sim.Undo ();
			Assert.Equal (start, sim.DumpCircuit ());
			Assert.False (sim.CanUndo);
		}

		[Fact]
		public void MultimeterShowsThePartsValuesAndTogglesOneOnTheScope ()
		{
			var sim = Open (Loop);
			var r = TestCircuit.Elm (sim, 2);
			SettledCurrent (sim, r);
			var meter = new Multimeter { DrawBackground = false, UpdateOnDraw = true, Element = r };
			// The inspector's handler: the first tap adds a permanent track, later taps toggle it
			meter.ToggleScopeValue += (elm, i) => {
				// The first tap makes a scope if none is active; a later tap finds the existing
				// track and toggles it instead of adding a second one.
				if (sim.ActiveScope == null)
					sim.AddScope (new Scope ());
				var t = sim.ActiveScope.GetTrack (elm, i);
				if (t == null)
					sim.ActiveScope.AddTrack (elm, i, ScopeTrackRetentionPolicy.Permanent);
				else
					sim.ActiveScope.ToggleActive (t);
			};
			var g = new RecordingGraphics ();
			meter.Draw (g);

			var info = new string[100];
			r.getInfo (info);
			var lines = info.TakeWhile (x => x != null).ToList ();
			// The meter needs more than 26 px of height per info line.
			Assert.True (meter.DesiredHeight > lines.Count * 26);
			// Lines of the form "label = value unit" must have the label and the number drawn as
			// separate strings.
			foreach (var line in lines.Where (x => x.IndexOf ('=') > 0)) {
				var parts = line.Split ('=');
				Assert.Contains (g.Strings, x => x.Text == parts [0].Trim ());
				Assert.Contains (g.Strings, x => x.Text == parts [1].Trim ().Split (' ') [0]);
			}

			// Index n is the first info line that can go on a scope. Tapping just inside its drawn
			// label stands in for a finger on that row.
			var n = Enumerable.Range (0, lines.Count).First (r.CanScope);
			var label = g.Strings.First (x => x.Text == lines [n].Split ('=') [0].Trim ());
			TestView.Stroke (meter, 1, label.X + 1, label.Y + 1);
			Assert.Equal (ScopeTrackRetentionPolicy.Permanent, sim.ActiveScope.GetTrack (r, n).RetentionPolicy);
			// A permanent track appears in the dump as "E2." followed by the value index and a
			// space; once deactivated it is no longer written.
			Assert.Contains ("E2." + n + " ", sim.DumpCircuit ());
			TestView.Stroke (meter, 1, label.X + 1, label.Y + 1);
			Assert.Equal (ScopeTrackRetentionPolicy.Deactivated, sim.ActiveScope.GetTrack (r, n).RetentionPolicy);
			Assert.DoesNotContain ("E2.", sim.DumpCircuit ());
		}

		[Fact]
		public void ReverseMeasurementPolarityNegatesTheMetersCurrentAndVoltage ()
		{
			// The source becomes 7.5 V and the resistor 3 kΩ, giving 2.5 mA. The added part at
			// index 5 spans the resistor's two posts.
			var sim = Open (Loop.Replace ("40 5 0", "40 7.5 0").Replace ("0 1000", "0 3000") + "p 128 128 224 128 0\n");
			var meter = new Multimeter { DrawBackground = false, UpdateOnDraw = true, Element = TestCircuit.Elm (sim, 2) };
			SettledCurrent (sim, meter.Element);
			var g = new RecordingGraphics ();
			// The value and its unit are the two strings drawn straight after the label. g is
			// replaced on every call, so tap always finds the button in the latest drawing.
			Func<string, string> reading = label => {
				g = new RecordingGraphics ();
				meter.Draw (g);
				var i = g.Strings.FindIndex (x => x.Text == label);
				return g.Strings [i + 1].Text + " " + g.Strings [i + 2].Text;
			};
			Action tap = () => {
				var button = g.Strings.Single (x => x.Text == "Reverse Measurement Polarity");
				TestView.Stroke (meter, 1, button.X + 1, button.Y + 1);
			};
			Assert.Equal (("2.5 mA", "7.5 V"), (reading ("I"), reading ("Vd")));
			tap ();
			Assert.Equal (("-2.5 mA", "-7.5 V"), (reading ("I"), reading ("Vd")));
			tap ();
			Assert.Equal (("2.5 mA", "7.5 V"), (reading ("I"), reading ("Vd")));

			// For the part across the resistor, V reads the same 7.5 V as the resistor's voltage
			// difference, and the button flips its sign too.
			meter.Element = TestCircuit.Elm (sim, 5);
			Assert.Equal ("7.5 V", reading ("V"));
			tap ();
			Assert.Equal ("-7.5 V", reading ("V"));
		}

		[Fact]
		public void TheInspectorOffersTheChipPickerAndAChoiceRebuildsTheChip ()
		{
			var sim = Open ("274 128 64 128 128 0 7400\n");
			var chip = TestCircuit.Elm (sim, 0);
			// The chip's only edit value with a Choice is the picker, and each entry starts with
			// the chip number and a space.
			var pick = chip.GetEditValues (editMeterReadings: true).Single (e => e.Choice != null);
			Assert.StartsWith ("7400 ", pick.Choice.SelectedItem);
			pick.Choice.SelectedItem = pick.Choice.Single (x => x.StartsWith ("74163 "));
			sim.SetEditValue (pick);
			sim.EndEdit ();
			// Committing the choice rebuilds the chip, so its dump now ends with the new number
			// and it has 16 posts.
			Assert.EndsWith (" 74163", chip.dump ());
			Assert.Equal (16, chip.getPostCount ());
		}

		[Fact]
		public void TheScopesSettingsReadBackOnADecimalCommaPhone ()
		{
			var culture = CultureInfo.CurrentCulture;
			// Under de-DE, numbers formatted with the current culture use a decimal comma. The
			// test checks that fractional scope settings still read back exactly.
			CultureInfo.CurrentCulture = new CultureInfo ("de-DE");
			try {
				var sim = Open (Loop);
				var scope = new Scope { AutoDecideDuration = false, DisplayDuration = 0.1, AutoDecideValueRange = false, ManualValueMin = -2.5, ManualValueMax = 7.5 };
				sim.AddScope (scope);
				scope.AddTrack (TestCircuit.Elm (sim, 2), 1, ScopeTrackRetentionPolicy.Permanent);
				var back = new CirSim (new NoCircuitRepo ());
				back.ReadDump (sim.DumpCircuit (), false);
				var read = back.GetScopes ().Single ();
				Assert.Equal ((0.1, -2.5, 7.5), (read.DisplayDuration, read.ManualValueMin, read.ManualValueMax));
			} finally {
				// The culture is restored in finally so that a failing assertion cannot leave
				// other tests running under de-DE.
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void TheSettingsHeadingsNameTheCircuitAndTheScope ()
		{
			var sim = Open (Loop);
			sim.Repository.Name = "Divider";
			Assert.Equal ("Divider", sim.ToString ());
			Assert.Equal ("Scope", new Scope ().ToString ());
		}

		[Fact]
		public void ScopeTracksTheSelectedPartMeasuresASineWritesCsvAndIsSavedWithTheCircuit ()
		{
			var sim = Open (Loop.Replace ("0 0 40 5 0 0 0.5", "0 1 50 5 0 0 0.5"));
			var r = TestCircuit.Elm (sim, 2);
			var scope = new Scope ();
			sim.AddScope (scope);
			// SetSelectedElementTracks adds one AutoAdded track for each info line of the part
			// that CanScope accepts, in index order.
			scope.SetSelectedElementTracks (r);
			var info = new string[100];
			r.getInfo (info);
			var scoped = Enumerable.Range (0, info.TakeWhile (x => x != null).Count ()).Where (r.CanScope).ToList ();
			Assert.Equal (scoped, scope.GetTracks ().Select (t => ((ScopeValueRef)t.Expression).ValueIndex));
			Assert.All (scope.GetTracks (), t => Assert.Equal (ScopeTrackRetentionPolicy.AutoAdded, t.RetentionPolicy));

			// The scope page draws, which sets the duration to ten periods of the last periodic track
			TestCircuit.Run (sim, 0.1);
			scope.Draw (new NullGraphics ());
			// For the expected 50 Hz this gives 10 / 50 = 0.2 s.
			Assert.Equal (10 / scope.GetTracks ().Last (t => t.Frequency > 0).Frequency, scope.DisplayDuration, 2);
			TestCircuit.Run (sim, 0.3);
			// The track with the lowest minimum is the swinging one, with peaks of ±5 V and an rms
			// of 5 / √2 ≈ 3.54 V.
			var vd = scope.GetTracks ().OrderBy (t => t.MinValue).First ();
			Assert.Equal (5, vd.MaxValue, 1);
			Assert.Equal (-5, vd.MinValue, 1);
			Assert.Equal (5 / Math.Sqrt (2), vd.Rms, 1);
			Assert.InRange (vd.Frequency, 49, 51);

			var csv = new StringWriter ();
			scope.WriteCsv (csv, ",");
			// The header row holds quoted titles with "Time" first. The data rows start at time 0,
			// and their values parse with the invariant culture.
			var rows = csv.ToString ().Trim ().Split ('\n').Select (x => x.Trim ().Split (',')).ToList ();
			Assert.Equal ("\"Time\"", rows [0] [0]);
			Assert.Contains ("\"" + vd.Expression.Title + "\"", rows [0]);
			int col = Array.IndexOf (rows [0], "\"" + vd.Expression.Title + "\"");
			Assert.True (rows.Count > 100);
			Assert.Equal ("0", rows [1] [0]);
			Assert.InRange (rows.Skip (1).Max (x => double.Parse (x [col], System.Globalization.CultureInfo.InvariantCulture)), 4.5, 5.001);

			// Toggling turns vd from AutoAdded into Permanent. After reading the dump back only
			// that track remains, still on element 2 with the same value index, and the scope is
			// the active one.
			scope.ToggleActive (vd);
			var back = new CirSim (new NoCircuitRepo ());
			back.ReadDump (sim.DumpCircuit (), false);
			var track = back.GetScopes ().Single ().GetTracks ().Single ();
			var vref = (ScopeValueRef)track.Expression;
			Assert.Equal ((2, ((ScopeValueRef)vd.Expression).ValueIndex), (back.GetElementIndex (vref.Element), vref.ValueIndex));
			Assert.Equal (ScopeTrackRetentionPolicy.Permanent, track.RetentionPolicy);
			Assert.Same (back.GetScopes () [0], back.ActiveScope);
		}

		[Fact]
		public void ThemesSwitchTheDrawingColoursAndTheDumpKeepsThem ()
		{
			var sim = Open (Loop);
			var editor = Editor (sim, out _);
			// The first colour drawn is the background, for example (252, 253, 232) for Paper, and
			// the theme's grid line colour is drawn too.
			foreach (var (name, background) in new[] { ("Black", (0, 0, 0)), ("Paper", (252, 253, 232)), ("White", (255, 255, 255)) }) {
				var ei = sim.EditValues.First (e => e.Name == "Theme");
				ei.Choice.SelectedItem = name;
				sim.SetEditValue (ei);
				sim.EndEdit ();
				var g = new RecordingGraphics ();
				editor.Draw (g);
				Assert.Equal (background, (g.Colors [0].Red, g.Colors [0].Green, g.Colors [0].Blue));
				Assert.Contains (sim.Theme.GridLightLineColor, g.Colors);
				var back = new CirSim (new NoCircuitRepo ());
				back.ReadDump (sim.DumpCircuit (), false);
				Assert.Equal (name, back.ThemeName);
			}
		}

		[Fact]
		public void PartsListGroupsThePartsByTypeWithCountsAndValues ()
		{
			// Two 1 kΩ resistors, one 2.2 kΩ resistor, a source, wires and a ground.
			var sim = Open (Loop + "r 224 128 352 128 0 1000\nr 352 128 352 256 0 2200\ng 64 256 64 288 0\n");
			var html = new PartsList (sim.GetAllElements ()).Html;
			// The html has two type headings and two rows with a count of 1x. The equal-valued
			// resistors share one 2x row.
			Assert.Equal (2, html.Split ("<th ").Length - 1);
			Assert.Equal (2, html.Split ("<strong>1x</strong>").Length - 1);
			Assert.Matches ("<strong>2x</strong></td><td>[^<]*\\b1k\\b", html);
			Assert.Matches ("<strong>1x</strong></td><td>[^<]*\\b2.2k\\b", html);
			Assert.Contains (">" + TestCircuit.Elm (sim, 2).ElementTypeName + "</th>", html);
		}

		/// <summary>
		/// A one-post part tied to ground whose node the solver must treat as nonlinear: it stamps
		/// nothing there (a singular matrix), or a conductance while never settling.
		/// </summary>
		class FaultElm : CircuitElm
		{
			/// <summary>
			/// When true, doStep stamps nothing, so the node has no conductance to ground.
			/// </summary>
			readonly bool _singular;

			public FaultElm (CirSim sim, bool singular) : base (sim, 320, 320, 352, 320, 0) { _singular = singular; }

			public override int GetTypeId () { return 0; }
			public override int getPostCount () { return 1; }
			/// <summary>
			/// Marking the part nonlinear makes the solver call doStep on every iteration.
			/// </summary>
			public override bool nonLinear () { return true; }
			public override bool hasGroundConnection (int n) { return true; }
			public override void stamp () { Circuit.stampNonLinear (nodes [0]); }

			public override void doStep ()
			{
				if (_singular)
					return;
				Circuit.stampConductance (0, nodes [0], 1);
				// Clearing converged on every iteration means the conductance is stamped but the
				// solve never settles.
				Circuit.converged = false;
			}
		}

		[Fact]
		public void ASingularMatrixOrFailedConvergenceIsAnErrorThatTheNextEditClears ()
		{
			var sim = Open (Loop);
			string error = null;
			// Only the last message is kept; it is compared with the text the solver raised.
			sim.Error += (s, e) => error = e.Message;
			// Both kinds of fault run on the same sim, so the second pass also shows the first
			// error was fully cleared.
			foreach (var singular in new[] { true, false }) {
				var fault = new FaultElm (sim, singular);
				sim.AddElement (fault);
				sim.Update (true);
				Assert.True (sim.HasError);
				Assert.Equal (singular ? "Singular matrix!" : "Convergence failed!", error);

				// Selecting only the fault and deleting it as one edit is what the next Update
				// needs to solve the circuit without error.
				sim.ClearSelection ();
				fault.Selected = true;
				sim.BeginEdit ("Delete");
				sim.DeleteSelection ();
				sim.EndEdit ();
				sim.Update (true);
				Assert.False (sim.HasError);
			}
		}

		[Fact]
		public void ASpeakerRaisesTheBandwidthAndRealTimeKeepsPaceWithTheWall ()
		{
			var sim = Open (Loop);
			// Adding a speaker from the palette raises the bandwidth from the default to
			// MinAudioSimBandwidth.
			Assert.Equal (CirSim.DefaultSimBandwidth, sim.SimBandwidth);
			Editor (sim, out _).AddElement (PalettePart (typeof (SpeakerElm)));
			Assert.Equal (CircuitElm.MinAudioSimBandwidth, sim.SimBandwidth);

			sim.KeepInRealTime = true;
			long start = CirSim.GetCurrentTimeMillis ();
			// Frame by frame, as the page's updater runs it
			do {
				// About 18 frames of 16 ms cover the 300 ms. Simulated time must end within 0.2 s
				// of the wall time since WallTimeEpoch.
				System.Threading.Thread.Sleep (16);
				sim.Update ();
			} while (CirSim.GetCurrentTimeMillis () - start < 300);
			var wall = (CirSim.GetCurrentTimeMillis () - sim.WallTimeEpoch) / 1000.0;
			Assert.InRange (sim.SimTime - wall, -0.2, 0.2);
		}
	}
}
