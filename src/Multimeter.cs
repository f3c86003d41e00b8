/*
 * Shows the live readings of one circuit element as a meter panel, and lets a tap toggle scope
 * tracking or measurement polarity. Update pulls the element's info lines into fixed 100-slot
 * arrays, refreshes each line's scope state and color, recomputes DesiredHeight, and raises
 * ContentSizeChanged and NeedsDisplay. Draw lays the lines out top to bottom with values and units
 * right-aligned, and it rebuilds the hit regions that TouchesBegan searches. A tap on a scopable
 * line raises ToggleScopeValue with that line's index, and a tap on the polarity button flips the
 * element's IsPolarityReversed.
 */
using System;
using System.Drawing;
using CrossGraphics;
using Color = CrossGraphics.Color;
using System.Collections.Generic;
using System.Linq;

namespace Circuit
{
	public class Multimeter : GraphicsCanvasDelegate
	{
		public Color BackColor = new Color (128, 128, 128, 76);
		public Color TextColor = new Color (212, 212, 212);

		/// <summary>
		/// These are ordered from largest to smallest, and plain label lines step through them
		/// until one fits the width.
		/// </summary>
		private static readonly Font[] _labelFonts = new[] {
			Font.BoldSystemFontOfSize (18), Font.BoldSystemFontOfSize (14), Font.BoldSystemFontOfSize (12), Font.BoldSystemFontOfSize (10)
		};
		private static readonly Font ButtonFont = Font.BoldSystemFontOfSize (16);
		private static readonly Font ValFont = Font.FromName ("DBLCDTempBlack", 28);
		private static readonly Font UnitsFont = Font.BoldSystemFontOfSize (14);

		private static Font LabelFont {
			get { return _labelFonts[0]; }
		}

		public event Action ContentSizeChanged;
		public event Action<CircuitElm, int> ToggleScopeValue;

		const float VerticalPadding = 11f;

		/// <summary>
		/// These arrays run in parallel and are indexed by info line. Element.getInfo fills _infos,
		/// and the first null slot ends the list.
		/// </summary>
		string[] _infos = new string[100];
		Nullable<ScopeTrackRetentionPolicy>[] _scopeStates = new Nullable<ScopeTrackRetentionPolicy>[100];
		Color[] _scopeColor = new Color[100];
		float _lineHeight = 1;
		float _valFontHeight, _labelFontHeight, _unitsFontHeight;
		float _lineSpace = 2;
		float _unitsWidth = 10;
		int _infoCount;
		float _revWidth;

		readonly object _graphicEntity = new object ();

		public Multimeter ()
		{
			// The value font's size minus 2 becomes the line height that all layout and height
			// math uses.
			_valFontHeight = FontHeight (ValFont) - 2;
			_labelFontHeight = FontHeight (LabelFont);

			_lineHeight = _valFontHeight;

			Update ();
		}

		float FontHeight (CrossGraphics.Font font)
		{
			return font.Size;
		}

		SizeF StringSize (string s, IFontMetrics font)
		{
			return new SizeF (font.StringWidth (s), font.Height);
		}

		public float DesiredHeight { get; private set; }

		public bool Sizeable {
			get { return false; }
		}

		public string Title {
			get { return "Meter"; }
		}

		CircuitElm _element;
		public CircuitElm Element {
			get { return _element; }
			set {
				// Assigning the same element again does not call Update.
				if (_element != value) {
					_element = value;
					Update ();
				}
			}
		}

		public event EventHandler NeedsDisplay;
		void SetNeedsDisplay ()
		{
			var d = NeedsDisplay;
			if (d != null) {
				d (this, EventArgs.Empty);
			}
		}

		#region Touches

		public override void TouchesBegan (CanvasTouch[] touches)
		{
			base.TouchesBegan (touches);
			// Only the first touch is used.
			TouchesBegan (touches[0].CanvasLocation);
		}

		class HitRegion
		{
			public RectangleF Rect;
			/// <summary>
			/// -1 marks the polarity button, and any other value is the index of a scopable info
			/// line.
			/// </summary>
			public int InfoIndex;
			public bool ContainsPoint (PointF loc)
			{
				return Rect.Contains (loc);
			}
		}

		List<HitRegion> _hitRegions;

		void TouchesBegan (PointF loc)
		{
			try {
				var hits = _hitRegions;
				if (hits != null) {

					var hit = hits.FirstOrDefault (x => x.ContainsPoint (loc));
					if (hit == null)
						return;
            
					// Only lines with a scope state toggle. If ToggleScopeValue has no subscriber,
					// the tap does nothing. UpdateScopeState runs after the handler so the circles
					// and colors show the new track state.
					if (hit.InfoIndex >= 0 && _scopeStates [hit.InfoIndex].HasValue) {
						var toggleScopeValue = ToggleScopeValue;
						if (toggleScopeValue != null) {
							toggleScopeValue (Element, hit.InfoIndex);
							UpdateScopeState ();
							SetNeedsDisplay ();
						}
					} else if (hit.InfoIndex == -1 && Element != null) {
						Element.IsPolarityReversed = !Element.IsPolarityReversed;
						SetNeedsDisplay ();
					}
				}
			} catch (Exception ex) {
				Log.Error (ex);
			}
		}

		#endregion

		public bool UpdateOnDraw { get; set; }

		public override void Draw (IGraphics c)
		{
			if (UpdateOnDraw) {
				try {
					Update ();
				} catch (Exception ex) {
					Log.Error (ex);
				}
			}

			try {
				c.BeginEntity (_graphicEntity);

				// The units width is measured once, with a graphics context, from "kOhm" plus 10
				// percent. Every value is then right-aligned against that fixed column.
				if (_unitsFontHeight < 1) {
					c.SetFont (UnitsFont);
					var us = StringSize ("kOhm", c.GetFontMetrics ());
					_unitsFontHeight = us.Height;
					_unitsWidth = us.Width * 1.1f;
				}

				var f = Frame;
				float y = VerticalPadding;
				int x = 28;
				float right = f.Width;

				if (DrawBackground) {
					c.SetColor (BackColor);
					c.FillRoundedRect (new RectangleF (0, 0, f.Width, f.Height), 10);
				}

				if (Element == null) {
					// Clearing the hit regions makes taps do nothing while no element is shown.
					_hitRegions = null;
					return;
				}

				c.SetFont (ValFont);
				var metrics = c.GetFontMetrics ();

				// Layout the meter strings
				var hits = new List<HitRegion> ();
				for (var i = 0; i < _infoCount; i++) {
					var line = _infos [i];

					if (i != 0) {
						y += _lineSpace;
					}

					c.SetColor (_scopeColor [i]);

					// An '=' after the first character marks a "label = value" line. Only the
					// first two pieces of the split are used.
					if (line.IndexOf ('=') > 0) {
						// Value lines
						var subs = line.Split ('=');
						var label = subs [0].Trim ();
						var val = subs [1].Trim ();

						var doDrawCircle = _scopeStates [i].HasValue;
						if (doDrawCircle) {
							var ss = _scopeStates [i].Value;
							// A 12-by-12 circle 22 points left of the label. It is drawn hollow
							// for a tracked or untracked line and filled for a Permanent track.
							var circleRect = new RectangleF (x - 22, y + _lineHeight - _labelFontHeight, 12, 12);
							c.DrawOval (circleRect, 1);
							if (ss == ScopeTrackRetentionPolicy.Permanent) {
								var smallr = circleRect;
								smallr.Inflate (-2, -2);
								c.FillOval (smallr);
							}
						}
						c.DrawString (label, new PointF (x, y + _lineHeight - _labelFontHeight), LabelFont);
						if (doDrawCircle) {
							// The tappable area spans the circle and the label, with 22 points of
							// margin on each side of the text.
							hits.Add (new HitRegion {
								InfoIndex = i,
								Rect = new RectangleF (x - 22, y, c.GetFontMetrics ().StringWidth (label) + 44, _lineHeight),
							});
						}

						var units = "";
						// A value such as "3.2 mA" splits into "3.2" and the units "mA". Only the
						// first two words are kept.
						if (val.IndexOf (' ') > 0) {
							var us = val.Split (' ');
							val = us [0].Trim ();
							units = us [1].Trim ();
						}			

						var valW = metrics.StringWidth (val);
						// The value's right edge sits _unitsWidth short of the panel edge, leaving
						// room for the units column.
						var valP = new PointF (right - valW - _unitsWidth, y + _lineHeight - _valFontHeight);
						c.DrawString (val, valP, ValFont);
						if (units.Length > 0)
							c.DrawString (units, new RectangleF (right - _unitsWidth, y + _lineHeight - _unitsFontHeight - 3, _unitsWidth, _unitsFontHeight), UnitsFont);
				
						if (doDrawCircle) {
							hits.Add (new HitRegion {
								InfoIndex = i,
								Rect = new RectangleF (valP.X - 22, y, right - (valP.X - 22), _lineHeight),
							});
						}
					} else {
						// Plain label lines
						// Start with the big fonts and then apply the smaller ones when necessary
						var w = right - x;
						// If no font fits, the loop ends with the smallest font still set, and the
						// line is drawn with it.
						for (var fontIndex = 0; fontIndex < _labelFonts.Length; fontIndex++) {
							c.SetFont (_labelFonts [fontIndex]);
							var sw = c.GetFontMetrics ().StringWidth (line);
							if (sw <= w)
								break;
						}

						c.DrawString (line, new PointF (x, y + _lineHeight - c.GetFontMetrics ().Height));
					}

					y += _lineHeight;
				}

				// Draw the polarity reversal button
				if (Element.IsPolarityReversible) {
					// This half-line gap plus the button's own line match the extra height that
					// Update adds for reversible elements.
					y += _lineHeight / 2;
					if (_revWidth < 1) {
						c.SetFont (ButtonFont);
						_revWidth = StringSize ("Reverse Measurement Polarity", c.GetFontMetrics ()).Width;
					}
				
					// The button is the text width plus 33 points, centered in the frame.
					var bs = _revWidth + 33;
					var bx = (f.Width - bs) / 2;
					var br = new RectangleF (bx, y, bs, _lineHeight);
					c.SetColor (this.TextColor);
					// When reversed, the button is filled and its text is drawn black. Otherwise
					// only its outline is drawn.
					if (Element.IsPolarityReversed) {
						c.FillRoundedRect (br, 3);
						c.SetColor (Colors.Black);
					} else {
						c.DrawRoundedRect (br, 3, 2);
					}
					c.DrawString ("Reverse Measurement Polarity", new PointF (br.X + br.Width / 2 - _revWidth / 2, y + _lineHeight - _labelFontHeight - 1), ButtonFont);

					hits.Add (new HitRegion {
						InfoIndex = -1,
						Rect = br,
					});
				}

				// The regions are replaced only after the whole layout succeeds. If drawing
				// throws, the previous regions stay in place.
				_hitRegions = hits;
			} catch (Exception ex) {
				Log.Error (ex);
			}
		}
    
		/// <summary>
		/// For each line, the state is null when the line can't be scoped and Deactivated when
		/// there is no active track. Otherwise it takes the track's policy and color. The element's
		/// highlight is set to the color of the last Permanent track, or to null when there is
		/// none.
		/// </summary>
		void UpdateScopeState ()
		{
			Color highlight = null;

			if (Element == null)
				return;
			var sim = Element.Circuit;
			if (sim == null)
				return;
			var scope = sim.ActiveScope;

			// Update the scope state
			for (var i = 0; i < _infoCount; i++) {
				_scopeStates [i] = null;
				_scopeColor [i] = TextColor;
				if (Element.CanScope (i)) {
					_scopeStates [i] = ScopeTrackRetentionPolicy.Deactivated;
					if (scope != null) {
						var t = scope.GetTrack (Element, i);
						if (t != null && t.RetentionPolicy != ScopeTrackRetentionPolicy.None) {
							_scopeStates [i] = t.RetentionPolicy;
							_scopeColor [i] = t.Color;
							if (t.RetentionPolicy == ScopeTrackRetentionPolicy.Permanent) {
								highlight = t.Color;
							}
						}
					}
				}
			}

			Element.HighlightColor = highlight;
		}

		/// <summary>
		/// For example, with _lineHeight 26 and three lines: 78 + 22 + 4 = 104, and (104 + 4) / 8 *
		/// 8 = 104. For a reversible element, 104 + 39 = 143, which rounds to 144.
		/// </summary>
		public void Update ()
		{
			try {
				var desiredHeight = DesiredHeight;
				if (Element == null) {
					// Without an element, the height is one line and is not rounded.
					desiredHeight = _lineHeight;
				} else {

					// Get the updated info
					for (var j = 0; j < _infos.Length; j++) {
						// Clearing every slot keeps lines left over from a longer previous element
						// from being counted.
						_infos [j] = null;
					}			
					Element.getInfo (_infos);

					var infoCount = 0;
					for (infoCount = 0; infoCount < _infos.Length && _infos [infoCount] != null; infoCount++) {			
					}
					_infoCount = infoCount;
					UpdateScopeState ();

					desiredHeight = _lineHeight * _infoCount + VerticalPadding * 2 + (_infoCount - 1) * _lineSpace;

					if (Element.IsPolarityReversible) {
						desiredHeight += _lineHeight / 2 + _lineHeight;
					}

					// Round to the nearest multiple of 8 so that everything has a well defined size
					desiredHeight = (int)(desiredHeight + 4) / 8 * 8;
				}

				// ContentSizeChanged is raised only when the height moves by more than 0.1, while
				// NeedsDisplay is raised on every Update.
				if (Math.Abs (desiredHeight - DesiredHeight) > .1) {
					DesiredHeight = desiredHeight;
					if (ContentSizeChanged != null)
						ContentSizeChanged ();
				}

				SetNeedsDisplay ();
			} catch (Exception ex) {
				Log.Error (ex);
			}
		}
	}
}
