/*
 * Holds scope samples in fixed-size ring buffers and keeps per-track statistics as samples arrive.
 * Each ScopeTrack evaluates its expression once per Sample call, stores the result in its
 * TrackValues when recording, and updates minimum, maximum, RMS, average and a rising-edge trigger
 * that yields Frequency. Callers pass a shared now index into Sample so every track writes to the
 * same slot, which lets a TimeGraph built over a matching time buffer map history offsets to x
 * positions in DrawTrack. TimeGraph must be assigned and ValueGraph set up before DrawTrack runs.
 */
using System;
using System.Drawing;
using System.Linq.Expressions;
using System.Linq;
using System.Xml.Linq;


using Circuit;


namespace Circuit
{
	public class TrackValues
	{
		/// <summary>
		/// Must stay a power of two, because Add wraps the write position with a bit mask of
		/// Capacity - 1.
		/// </summary>
		public const int Capacity = 2048;
		double[] _values;
		int _next;
		
		public TrackValues ()
		{
			_values = new double[Capacity];
			_next = 0;
		}
		
		public void Add (double val)
		{
			_values[_next] = val;
			_next = (_next + 1) & (Capacity - 1);
		}

		public int NowIndex {
			// Index of the newest sample; it is -1 before the first Add, which the indexer wraps
			// to the last slot. Setting it moves the write position so the next Add lands just
			// after the given index.
			get { return _next - 1; }
			set { _next = value + 1; }
		}
		
		public double Hist (int hist)
		{
			// Hist(0) is the newest sample, Hist(1) the one before it, and so on.
			return this[_next - 1 - hist];
		}
		
		public double this[int index] {
			get {
				// Wraps any index into 0..Capacity-1, e.g. -1 becomes 2047 and 2050 becomes 2.
				var a = index;
				while (a < 0) a += Capacity;
				while (a >= Capacity) a -= Capacity;
				return _values[a];
			}
		}
	}

	public class ScopeTrack
	{
		double _lastTriggerTime = -1;
		
		public TrackValues Values { get;private set; }

		public DateTime DeactivationTime;
		
		public ScopeExpression Expression { get;set; }
		
		public ValueGraph ValueGraph { get;private set; }

		public TimeGraph TimeGraph { get; set; }
		
		public double TriggerValue { get;set; }
		public double Value { get;private set; }
		public double MinValue { get { return _minValue; } private set { _minValue = value; } }
		public double MaxValue { get { return _maxValue; } private set { _maxValue = value; } }

		public double Rms {
			get {
				if (_numSamples <= 0)
					return 0;
				return Math.Sqrt (_rmsSum / _numSamples);
			}
		}

		public double Average
		{
			get {
				return _avg;
			}
		}

		public double Frequency { get;private set; }

		public CrossGraphics.Color Color { get; set; }

		public ScopeTrackRetentionPolicy RetentionPolicy { get; set; }
		
		static CrossGraphics.Color[] _colors = new CrossGraphics.Color[] {
			new CrossGraphics.Color (253, 217, 79),
			new CrossGraphics.Color (81, 252, 78),
			new CrossGraphics.Color (78, 148, 252),
			new CrossGraphics.Color (252, 101, 78),
			new CrossGraphics.Color (148, 78, 252),
		};
		
		/// <summary>
		/// Shared by all tracks, so colours are dealt round-robin across every track created.
		/// </summary>
		static int _nextColor = 0;

		public static int NumScopeColors { get { return _colors.Length; } }
		
		public Scope Scope { get; private set; }
		int _numSamples;
		double _rmsSum;
		double _avgSum;
		double _avg;
		bool _belowTrigger;
		int _thisColor;
		double _minValue;
		double _maxValue;
		int _numRecords;
		int _lastMinMaxR;
		
		public ScopeTrack (Scope scope, ScopeExpression expr, ScopeTrackRetentionPolicy retpol)
		{
			this.Scope = scope;
			this.ValueGraph = new ValueGraph ();
			Color = _colors[_nextColor];
			_thisColor = _nextColor;
			_nextColor = (_nextColor + 1) % NumScopeColors;
			Values = new TrackValues ();
			Expression = expr;
			RetentionPolicy = retpol;
		}

		public int ColorIndex {
			get {
				return _thisColor;
			}
			set {
				// Out-of-range indices are ignored; a valid one also moves the shared counter so
				// the next new track gets the following colour.
				if (value >= 0 && value < _colors.Length) {
					_thisColor = value;
					Color = _colors[_thisColor];
					_nextColor = (_thisColor + 1) % NumScopeColors;
				}
			}
		}
		
		public bool Sample (double t, int syncdNowIndex, int numDisplaySamples, bool record)
		{
			if (record) {
				// Aligns this track's write position with the shared index so all tracks record
				// into the same slot.
				Values.NowIndex = syncdNowIndex;
			}

			var val = 0.0;
			if (Expression != null) {
				val = Expression.Eval (t);
			}
			Value = val;
			
			// Once more than a screenful of samples has been recorded since the last rescan, min
			// and max are recomputed from the stored history instead of only being widened, so old
			// extremes can drop out.
			if ((_numRecords - _lastMinMaxR) > numDisplaySamples) {
				//
				// Avoid having to scan the entire thing
				//
				var inc = numDisplaySamples / 100;
				if (inc < 1) inc = 1;
				for (var i = 0; i < numDisplaySamples; i += inc) {
					var v = Values.Hist (i);
					if (i == 0) {
						_minValue = v;
						_maxValue = v;						
					} else {
						_minValue = Math.Min (_minValue, v);
						_maxValue = Math.Max (_maxValue, v);
					}
				}
				_lastMinMaxR = _numRecords;
			} else {
				_minValue = Math.Min (_minValue, val);
				_maxValue = Math.Max (_maxValue, val);
			}
			if (record) {
				Values.Add (val);
				_numRecords++;
			}
						
			// RMS and average run over every call since construction, whether recorded or not.
			_rmsSum += val * val;
			_avgSum += val;
			_numSamples++;
			if (_numSamples > 0) {
				_avg = _avgSum / _numSamples;
			} else {
				_avg = 0;
			}
			
			// The trigger level follows the running average, and a trigger fires when the value
			// rises from below it to at or above it, after more than two samples.
			TriggerValue = _avg;
			var bt = val < TriggerValue;
			var trigger = false;
			if (_numSamples > 2 && _belowTrigger && !bt) {
				trigger = true;
			}
			_belowTrigger = bt;

			if (trigger) {
				double period = t - _lastTriggerTime;
				// The first trigger only records its time, because _lastTriggerTime starts at -1;
				// e.g. triggers at 0.01 s and 0.03 s give a period of 0.02 s and a Frequency of 50
				// Hz.
				if (period > 0 && _lastTriggerTime > 0) {
					Frequency = 1 / period;
				}
				_lastTriggerTime = t;
			}
			
			return trigger;
		}

		public void DrawTrack (CrossGraphics.IGraphics g, float thickness, bool drawGraph)
		{
			var vg = ValueGraph;
			var tg = TimeGraph;

			if (drawGraph) {
				vg.Draw (g, TimeGraph);
			}

			g.BeginEntity (this);
			if (RetentionPolicy == ScopeTrackRetentionPolicy.Screen) {
				g.SetColor (CrossGraphics.Colors.LightGray);
			} else {
				g.SetColor (Color);
			}
			g.SaveState ();
			var frame = vg.Frame;
			g.SetClippingRect (frame.Left, frame.Top, frame.Width, frame.Height);
			g.BeginLines (false);

			// History index 0 is skipped; drawing starts after the NumOffsetSamples newest samples
			// and covers NumDisplaySamples + 1 points, e.g. no offset and 100 display samples draw
			// h = 1 to 101.
			var gHist = tg.NumOffsetSamples + 1;
			var eHist = gHist + tg.NumDisplaySamples + 1;
			
			// With an offset, the line starts one sample newer than the window so it reaches the
			// right edge; without one, the first segment has zero length.
			var nHist = (gHist > 1) ? gHist - 1 : gHist;
			
			var px = tg.X (nHist);
			var py = vg.Y (Values[tg.Index (nHist)]);
			for (var h = gHist; h < eHist; h++) {
				
				var hx = tg.X (h);
				var hy = vg.Y (Values[tg.Index (h)]);
				g.DrawLine (px, py, hx, hy, thickness);
				
				px = hx;
				py = hy;
			}
			
			g.EndLines ();
			g.RestoreState ();
		}
	}
}
