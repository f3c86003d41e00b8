using System;
using System.Collections.Generic;
using CrossGraphics;

namespace Circuit.Elements
{
	/// <summary>
	/// A label with no posts, drawn at point1, or centred between its points with FLAG_CENTER.
	/// </summary>
	public class TextElm : CircuitElm
	{
		const int FLAG_CENTER = 1;

		/// <summary>
		/// The saved text is one URI-escaped token; without the flag, the rest of the line is the
		/// text.
		/// </summary>
		const int FLAG_ESCAPE = 8;

		string _text;
		int _size;

		/// <summary>
		/// Saved fields: the font size, then the text.
		/// </summary>
		public TextElm(CirSim sim, int xa, int ya, int xb, int yb, int f, StringTokenizer st)
			: base(sim, xa, ya, xb, yb, f)
		{
			_size = st.NextInt(24);
			var words = new List<string>();
			while (st.hasMoreTokens())
				words.Add(st.nextToken());
			_text = words.Count == 0 ? "hello" : string.Join(" ", words);
			if ((flags & FLAG_ESCAPE) != 0)
				_text = Uri.UnescapeDataString(_text);
		}

		public override int GetTypeId() { return 'x'; }

		public override string dump()
		{
			return base.dump() + " " + _size + " " + ((flags & FLAG_ESCAPE) != 0 ? Uri.EscapeDataString(_text) : _text);
		}

		public override int getPostCount() { return 0; }

		/// <summary>
		/// Sets the box from the text's width and height, starting at point1 or centred on the
		/// middle of the element.
		/// </summary>
		void setTextBox(float w, float h)
		{
			int left = (flags & FLAG_CENTER) != 0 ? (int)((x + x2 - w) / 2) : x;
			boundingBox = new System.Drawing.Rectangle(left, (int)(y - h / 2), (int)w + 1, (int)h + 1);
		}

		/// <summary>
		/// Until the first draw measures the text, its width is taken as 0.6 of the size per
		/// character.
		/// </summary>
		public override void UpdatePoints()
		{
			base.UpdatePoints();
			setTextBox(0.6f * _size * _text.Length, _size);
		}

		protected override void draw(IGraphics g)
		{
			g.SetFont(new Font("Arial", _size));
			var m = g.GetFontMetrics();
			setTextBox(m.StringWidth(_text), m.Height);
			g.SetColor(Circuit.Theme.ElementTextColor);
			g.DrawString(_text, boundingBox.X, boundingBox.Y);
		}

		public override void getInfo(string[] arr)
		{
			arr[0] = "Text";
			arr[1] = _text;
		}

		public override EditInfo getEditInfo(int n)
		{
			if (n == 0)
			{
				var ei = new EditInfo("Text");
				ei.textf = new TextField(_text);
				ei.SetDimensionless();
				return ei;
			}
			if (n == 1)
			{
				var ei = new EditInfo("Size", _size, 6, 96, 2);
				ei.SetIntegral();
				ei.SetDimensionless();
				return ei;
			}
			return null;
		}

		public override void setEditValue(int n, EditInfo ei)
		{
			if (n == 0 && ei.textf.Text.Trim().Length > 0)
				_text = ei.textf.Text;
			else if (n == 1 && ei.Value >= 1)
			{
				_size = (int)Math.Round(ei.Value);
				UpdatePoints();
			}
		}
	}
}
