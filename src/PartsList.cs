/*
 * Builds a bill of materials from circuit elements. Wires, grounds and text labels are dropped.
 * Elements with the same name, type and physical property values are merged into one counted item.
 * Items stay sorted by type, and Html renders them as a table with a heading row for each type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Circuit.Elements;

namespace Circuit
{
	public class PartsList
	{
		public IEnumerable<PartsListItem> Items
		{
			get
			{
				return _items;
			}
		}

		/// <summary>
		/// Re-sorted by Type after each insertion, and Html depends on that grouping.
		/// </summary>
		List<PartsListItem> _items = new List<PartsListItem>();

		public PartsList(IEnumerable<CircuitElm> elms)
		{
			var sorted = elms.OrderBy(e => e.ElementTypeName).ToList();
			foreach (var e in sorted)
			{
				if (e is WireElm || e is GroundElm || e is TextElm)
					continue;
				Add(e);
			}
		}

		public string Html
		{
			get
			{
				var sb = new StringBuilder();
				sb.Append("<table style='font-size:66.67%;'>");
				var lastType = "";
				foreach (var item in Items)
				{
					// A heading row is written only when Type changes, which relies on the items
					// being sorted by Type.
					if (item.Type != lastType)
					{
						sb.Append("<tr>");
						sb.AppendFormat("<th colspan='2' style='text-align:left;'>{0}</th>", HtmlEncode(item.Type));
						sb.AppendLine("</tr>");
						lastType = item.Type;
					}
					sb.Append("<tr>");
					sb.AppendFormat("<td style='padding-right:0.66em'><strong>{0}x</strong></td>", item.Count);
					sb.Append("<td>");
					var separator = "";
					foreach (var prop in item.Properties)
					{
						sb.Append(separator);
						sb.AppendFormat("{0}: {1}", HtmlEncode(prop.Key), HtmlEncode(prop.Value));
						separator = ", ";
					}
					// When there are no physical properties, the type name is used as the
					// description.
					if (item.Properties.Count == 0)
					{
						sb.Append(item.Type);
					}
					sb.Append("</td>");
					sb.AppendLine("</tr>");
				}
				sb.Append("</table>");
				return sb.ToString();
			}
		}

		static string HtmlEncode(string s)
		{
			// Ampersands are replaced first, so the entities added afterwards are not encoded
			// again.
			return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
		}

		public void Add(CircuitElm elm)
		{
			Add(new PartsListItem(elm));
		}

		void Add(PartsListItem item)
		{
			// A linear search using Equals. On a match only the existing count goes up, and the
			// new item is discarded.
			var existing = _items.FirstOrDefault(x => x.Equals(item));
			if (existing != null)
			{
				existing.Count++;
				return;
			}
			_items.Add(item);
			_items.Sort(new PartsListItemComparer());
		}

		class PartsListItemComparer : IComparer<PartsListItem>
		{
			public int Compare(PartsListItem x, PartsListItem y)
			{
				return x.Type.CompareTo(y.Type);
			}
		}
	}

	public class PartsListItem
	{
		public int Count;
		public string Name;
		public string Type;
		public List<KeyValuePair<string, string>> Properties;

		public PartsListItem(CircuitElm e)
		{
			Count = 1;
			// getInfo fills its lines by index, and entry 0 becomes the type.
			var info = new string[100];
			e.getInfo(info);
			var editValues = e.GetEditValues(false);
			Type = info[0];
			Name = e.Name;
			// Only physical edit values are kept, so non-physical settings do not split items.
			Properties = editValues
				.Where(x => x.IsPhysical)
				.Select(x => new KeyValuePair<string, string>(x.Name, x.ValueText))
				.ToList();
		}

		public override bool Equals(object obj)
		{
			var other = obj as PartsListItem;
			if (other == null)
				return false;
			if (Name != other.Name)
				return false;
			if (Type != other.Type)
				return false;
			// Keys are not compared, only values, position by position.
			if (Properties.Count != other.Properties.Count)
				return false;
			for (var i = 0; i < Properties.Count; i++)
			{
				if (Properties[i].Value != other.Properties[i].Value)
					return false;
			}
			return true;
		}

		public override int GetHashCode()
		{
			// Built only from fields that Equals also checks, so equal items get equal hashes.
			return Name.GetHashCode() + Type.GetHashCode() + Properties.Count;
		}
	}
}
