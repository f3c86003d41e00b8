/*
 * Maps values to vertical pixels for one scope track and draws its horizontal grid. Setup must run
 * before Y or Draw, because it sets the frame, pads the value range and picks the grid spacing.
 * Draw then walks grid lines upward from a rounded start value and adds a thicker zero line.
 */
using System;
using System.Drawing;

namespace Circuit
{
	public class ValueGraph
	{
		public const int MinLines = 2;
		public const int MaxLines = 20;
		static CrossGraphics.Font _font = CrossGraphics.Font.SystemFontOfSize (14);
		static float _lineFontHeight = 11f;
		
		double _minValue;
		double _maxValue;
		float _height;
		public RectangleF Frame;
		double _pixelsPerValue;
		float _top;
		
		double _majorSkip;
		double _minLine;
		
		public void Setup (double minValue, double maxValue, RectangleF frame)
		{
			Frame = frame;
			
			_top = frame.Top;
			
			// A flat or nearly flat range is widened to the larger of |maxValue| * 1e-6 and 1e-6,
			// so the scale never divides by zero; e.g. min = max = 5 gives a span of 5e-6.
			var diff = maxValue - minValue;
			var am = Math.Abs (maxValue) * 1e-6;
			if (am < 1e-6) am = 1e-6;
			if (diff <= am) {
				diff = am;
			}
			
			// Pads 10% of the span on each side.
			_minValue = minValue - diff / 10;
			_maxValue = maxValue + diff / 10;
			_height = frame.Height;
			_pixelsPerValue = _height / (_maxValue - _minValue);
			
			//
			// Start the lines
			//
			var numLines = (int)(frame.Height / 32);
			if (numLines < MinLines) numLines = MinLines;
			if (numLines > MaxLines) numLines = MaxLines;
			double majorSkip = (_maxValue - _minValue) / numLines;
			
			_majorSkip = ClosestBigNumber (majorSkip);
			
			// Rounds the magnitude of the padded minimum to the nearest multiple of the spacing,
			// then restores its sign.
			double minLine = ((int)(Math.Abs (_minValue) / _majorSkip + 0.5)) * _majorSkip;
			if (_minValue < 0) minLine *= -1;
			_minLine = minLine;
		}
		
		static double ClosestBigNumber (double valf)
		{
			double a = Math.Abs (valf);
			double axp = Math.Log (a) / Math.Log (10);
			double axb = Math.Pow (10, Math.Floor (axp));
			// Rounds up to one significant digit, e.g. 0.37 gives 0.4 and 230 gives 300.
			double axbb = Math.Ceiling(a / axb) * axb;
			if (valf < 0) {
				return -axbb;
			} else {
				return axbb;
			}
		}
		
		public void Draw (CrossGraphics.IGraphics g, TimeGraph time)
		{
			g.BeginEntity (this);
			g.SetFont (_font);
			
			var dl = 1.0f;
			
			var curLine = _minLine;
			for (var i = 0; i < MaxLines && curLine < _maxValue; i++) {
				
				var y = Y (curLine);
				// Skips lines too close to the bottom for their label to fit.
				if (y >= _top && y <= _top + _height - _lineFontHeight - 1) {
					g.SetColor (CrossGraphics.Colors.DarkGray);
					g.DrawLine (time.Right, y, time.Left, y, dl);

					g.SetColor (CrossGraphics.Colors.Gray);
					// Values within 1e-12 of zero print as "0", so error built up by repeated
					// stepping does not show.
					if (Math.Abs (curLine) < 1e-12) {
						g.DrawString ("0", 0, y + 2);
					} else {
						g.DrawString (Evaluator.PrintString (curLine, 1, false), 0, y + 2);
					}					
				}
				
				curLine += _majorSkip;
			}

			g.SetColor (CrossGraphics.Colors.Gray);
			var zy = Y (0);
			if (zy > _top && zy < _top + _height) {
				g.DrawLine (time.Right, zy, time.Left, zy, dl * 1.5f);
			}
		}
		
		static int SnapSize (int s)
		{
			// Rounds up to a multiple of 32, e.g. 33 gives 64 and 32 stays 32.
			return (s + 31) >> 5 << 5;
		}

		public float Y (double val)
		{
			// Larger values sit higher: the padded minimum maps to the frame bottom and the padded
			// maximum to its top.
			var y = _top + (_height - ((val - _minValue) * _pixelsPerValue));
			return (float)y;
		}		
	}
}
