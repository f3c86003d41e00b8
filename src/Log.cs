/*
 * Collects log text in a static pending buffer tagged with an entry type, "I" or "E", and keeps
 * named timing counters. Write appends to the buffer. Every WriteLine variant ends the entry by
 * clearing the buffer and setting the type back to "I", so Error sets "E" before it writes.
 * BeginCounter finds or creates one PerfCounter per dotted path and starts it, and End on that
 * counter measures from that start.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace Circuit
{
	public class Log
	{
		static string _pendingEntry = "";
		static string _pendingType = "I";

		public static void Write (object bits)
		{
			_pendingEntry += bits;
		}

		public static void WriteLine (object line)
		{
			Write (line);
			WriteLine ();
		}

		public static void WriteLine (string format, params object[] args)
		{
			Write (string.Format (format, args));
			WriteLine ();
		}

		public static void WriteLine ()
		{
			_pendingEntry = "";
			_pendingType = "I";
		}

		public static void Error (string line)
		{
			_pendingType = "E";
			Write (line);
			WriteLine ();
		}

		public static void Error (string format, params object[] args)
		{
			_pendingType = "E";
			Write (string.Format (format, args));
			WriteLine ();
		}

		public static void Error (Exception ex)
		{
			_pendingType = "E";
			WriteLine (ex.GetType ());
			// The WriteLine call above resets the type to "I", so it is set to "E" again for the
			// exception text.
			_pendingType = "E";
			Write (ex.ToString ());
			WriteLine ();
		}

		#region Performance Counters

		static Dictionary<string, PerfCounter> _counters = new Dictionary<string, PerfCounter> ();

		public class PerfCounter
		{	
			public readonly string Path;
			DateTime _startTime;
			List<double> _durs = new List<double> ();

			public PerfCounter (string path)
			{
				Path = path;
			}
			public void Begin ()
			{
				_startTime = DateTime.Now;
			}
			public double End (bool print = false)
			{
				var endTime = DateTime.Now;
				// Wall-clock seconds since the most recent Begin on this counter.
				var t = (endTime - _startTime).TotalSeconds;
		
				var d = 0.0;
				var c = 0;
				lock (_durs) {
					_durs.Add (t);
					d = _durs.Sum ();
					c = _durs.Count;
					// The sum and count are taken before trimming, so the average can span 21
					// samples while the list keeps only the latest 20.
					if (_durs.Count > 20) {
						_durs.RemoveAt (0);
					}
				}
				var a = d / c;
				
				if (print) {
					var b = string.Format ("{0}, t={4:0.0000}, fps={5:0.0}, n={1}, at={2:0.0000}, afps={3:0.0}", 
					                       Path, c, a, a > 0 ? 1 / a : 0, t, t > 0 ? 1 / t : 0);
				}

				return t;
			}
		}

		public static PerfCounter BeginCounter (params string[] pathParts)
		{
			// For example, the parts "Draw" and "Meter" give the key "Draw.Meter", and every call
			// with that key reuses one counter and its history.
			var path = string.Join (".", pathParts);
			PerfCounter c;
			if (!_counters.TryGetValue (path, out c)) {
				c = new PerfCounter (path);
				_counters.Add (path, c);
			}
			c.Begin ();
			return c;
		}

		#endregion
	}
}
