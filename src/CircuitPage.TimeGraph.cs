/*
 * Maps sample history to horizontal positions for the scope display and draws the time bar that
 * shows which part of the recording is visible. The constructor reads a ring buffer of sample
 * times, clamps the requested time offset to the recorded span, and counts how many samples fall
 * in the offset and in the display window; those counts drive ScopeTrack.DrawTrack. X, Time and
 * Index convert a history offset h, counted back from the newest sample, into a pixel, a time and
 * a buffer index. Draw stores the bar and nub rectangles that GetTimeBarTimeAtPoint uses for hit
 * testing, so that method returns only zero until Draw has run.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;

namespace Circuit
{
	public class TimeGraph
	{
		TrackValues _times;

		int _nowIndex;
		double _nowTime;
		double _pixelsPerSec;
		
		public readonly float Right;
		public readonly float Left;
		
		public readonly double TimeOffset;
		public readonly int NumOffsetSamples;
		public readonly int NumDisplaySamples;
		public readonly int NumRecordedSamples;
		public readonly double DisplayDuration;
		public readonly double RecordDuration;
		public readonly double TotalRecordDuration;
		
		public double PixelsPerSec {
			get { return _pixelsPerSec; }
		}
		
		public TimeGraph (int nowIndex, TrackValues times, int numRecords, double totalRecordDuration, double displayDuration, double timeOffset, float left, float right)
		{
			// Capped at Capacity - 4, i.e. 2044, so lookbacks from nowIndex stay inside the ring
			// buffer.
			NumRecordedSamples = Math.Min (numRecords, TrackValues.Capacity - 4);
					
			DisplayDuration = displayDuration;
			
			Right = right;
			Left = left;
			
			_pixelsPerSec = (Right - Left) / displayDuration;

			_nowTime = times[nowIndex];
			_nowIndex = nowIndex;

			_times = times;
			
			// When the window reaches before time zero, the lower bound becomes a tiny positive
			// time, so unwritten slots holding 0 end the count.
			var firstT = _nowTime - displayDuration;
			if (firstT < 0)
				firstT = 1e-9;
			var numSkip = 0;
			if (_nowTime > 1e-5) {
				// Counts back from now until a time falls outside the window; e.g. times every
				// 0.01 s, now 1.0 and display 0.5 give about 51 samples.
				for (var i = 0; i < TrackValues.Capacity - 4; i++) {
					var t = times[_nowIndex - i];
					if (t >= firstT && t <= _nowTime) {
						numSkip++;
					} else {
						break;
					}
				}
			}
			
			NumDisplaySamples = numSkip;
		
			var firstTime = times[_nowIndex - NumRecordedSamples];
			RecordDuration = times[_nowIndex] - firstTime;
			TotalRecordDuration = totalRecordDuration;
			
			// Positive offsets are clamped to 0, and negative ones to no earlier than
			// DisplayDuration - RecordDuration; e.g. a 10 s recording, a 2 s display and an offset
			// of -9 are clamped to -8, so the window starts at the oldest recorded sample.
			var finalTimeOffset = timeOffset;
			if (finalTimeOffset > 0)
				finalTimeOffset = 0;
			if (RecordDuration > DisplayDuration &&
					finalTimeOffset < DisplayDuration - RecordDuration) {
				finalTimeOffset = DisplayDuration - RecordDuration;
			}
			
			TimeOffset = finalTimeOffset;
			NumOffsetSamples = 0;
			if (finalTimeOffset < -1e-12) {
				var skipTime = _nowTime + finalTimeOffset;
				var numOffSkip = 0;
				var i = 0;
				// First counts the samples newer than now + offset, which are skipped, then
				// continues from the same i to count the samples back to the start of the window.
				for (; i < TrackValues.Capacity - 4; i++) {
					var t = times[_nowIndex - i];
					if (t > skipTime) {
						numOffSkip++;
					} else {
						break;
					}
				}
				NumOffsetSamples = numOffSkip;
				
				skipTime = _nowTime + finalTimeOffset - displayDuration;
				numOffSkip = 0;
				for (; i < TrackValues.Capacity - 4; i++) {
					var t = times[_nowIndex - i];
					if (t >= skipTime) {
						numOffSkip++;
					} else {
						break;
					}
				}
				NumDisplaySamples = numOffSkip;
			}
		}
		
		public int GetHistoryAtX (float x)
		{
			var xx = x + 1;
			var point = 0;
			// Converts the pixel to a time, steps back past all samples newer than that time, and
			// repeats until the sample's X is at or left of x; it also stops at the buffer
			// capacity or at a time of 0 or less.
			while (xx > x && point < TrackValues.Capacity && _times[_nowIndex - point] > 0) {
				var tx = Right - xx;
				var t = tx / _pixelsPerSec;
				var lastTimeOffset = -(t - TimeOffset - _nowTime);
				
				point++;
				while (_times[_nowIndex - point] > lastTimeOffset && point < TrackValues.Capacity) {
					point++;
				}

				xx = X (point);
			}
			return point;
		}
		
		public float X (int h)
		{
			// A sample at now + TimeOffset lands on Right; e.g. 100 pixels per second, an offset
			// of -2 and a sample 3 s before now give Right - 100.
			var dt = _nowTime - _times[_nowIndex - h] + TimeOffset;
			var d = dt * _pixelsPerSec;
			return Right - (float)d;
		}

		public double Time (int h)
		{
			return _times[_nowIndex - h];
		}
		
		public int Index (int h)
		{
			// May be negative; the TrackValues indexer wraps it.
			return _nowIndex - h;
		}
				
		static CrossGraphics.Font _timeFont = CrossGraphics.Font.BoldSystemFontOfSize (16);
		static CrossGraphics.Font _timeSmallFont = CrossGraphics.Font.BoldSystemFontOfSize (11);
		
		RectangleF _timeBarRect;
		RectangleF _timeBarNubRect;
		double _timeBarStartTime;
		double _timeBarDuration;
		
		public const float ControlPanelHeight = 33;
		public const float TimeCommandAreaWidth = 80;
		
		public double GetTimeBarTimeAtPoint (PointF pt, out bool onNub)
		{
			// Returns 0 until Draw has given both rectangles a width.
			if (_timeBarRect.Width < 1 || _timeBarNubRect.Width < 1) {
				onNub = false;
				return 0;
			}
			
			var x = pt.X - _timeBarRect.Left;
			var tt = x / _timeBarRect.Width;
			// Maps x across the bar onto the recorded span, which ends at TotalRecordDuration.
			var t = _timeBarStartTime + tt * _timeBarDuration;
			onNub = _timeBarNubRect.Contains (pt);
			return t;
		}
		
		public void Draw (CrossGraphics.IGraphics g, float frameTop)
		{
			g.SetFont (_timeFont);
			var m = g.GetFontMetrics ();
			var timey = m.Height;

			var timeH = 1.4f * timey;
			var timeY0 = frameTop + (ControlPanelHeight - timeH) / 2;
			
			var dur = DisplayDuration;
			
			var durString = Evaluator.PrintString (dur, 1, true) + "s";
						
			var barX = Left + TimeCommandAreaWidth;
			var barWW = Right - barX - 6;
			double barW = barWW;
			if (TotalRecordDuration > 0)
				barW = barW / TotalRecordDuration;
			
			//
			// Compute duration
			//
			g.SetFont (_timeSmallFont);
			var durStringW = g.GetFontMetrics ().StringWidth (durString);
			// The nub's width is the visible fraction of the recording, widened to fit its label
			// plus 11 pixels and capped at the bar width.
			var durW = (float)(barWW * DisplayDuration / RecordDuration);
			if (durW < durStringW + 11)
				durW = durStringW + 11;
			if (durW > barWW)
				durW = barWW;
			
			// Places the nub so that offset 0 puts it at the bar's right end and the earliest
			// allowed offset, DisplayDuration - RecordDuration, puts its left edge at barX.
			var fracd = (durW - barWW) / (DisplayDuration - RecordDuration);
			var durX = (float)(fracd * TimeOffset + (Right - 6 - durW));
			if (durX < barX)
				durX = barX;
			_timeBarNubRect = new RectangleF (durX, timeY0, durW, ControlPanelHeight);
			_timeBarRect = new RectangleF (barX, timeY0, barWW, ControlPanelHeight);
			_timeBarDuration = RecordDuration;
			_timeBarStartTime = TotalRecordDuration - RecordDuration;
			
			
			g.SetColor (CrossGraphics.Colors.Gray);
			g.FillRoundedRect (durX, timeY0, durW, timeH, 3);		
			g.DrawRoundedRect (barX - 2, timeY0 - 2, barWW + 4, timeH + 4, 5, 1);
				
			g.SetColor (CrossGraphics.Colors.Black);
			g.DrawString (durString, durX + (durW - durStringW) / 2, timeY0 + (timeH - timey) / 2 + 3);				
		}		
	}
}
