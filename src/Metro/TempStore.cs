/*
 * Holds objects under fresh GUID keys so they can be passed as strings; fetching a key also
 * removes it.
 */
using System;
using System.Collections.Generic;

namespace Circuit.Metro
{
	public class TempStore<T>
	{
		readonly Dictionary<string, T> _objs = new Dictionary<string, T> ();

		public string Store (T o)
		{
			var key = Guid.NewGuid ().ToString ();
			_objs[key] = o;
			return key;
		}

		public T Fetch (string key)
		{
			T o;
			if (_objs.TryGetValue (key, out o)) {
				_objs.Remove (key);
			}
			// An unknown or already fetched key yields default(T).
			return o;
		}
	}
}
