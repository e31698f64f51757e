/*
 * Stores values of any type by string key, with Put overloads that add or overwrite and typed
 * getters that read them back. Each getter returns its type's default, false, 0 or null, when the
 * key is missing or the stored value has another type; no conversion is tried, so an int stored
 * with Put reads back as 0 through GetLong.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
	// This class corrsponds to NSDictionary
	public class UserInfo
	{
		public enum UserInfoValueType {
			String = 1,
			Number = 2,
			URL = 3,
			Error = 4,
			Unknown = 5
		}

		Dictionary<string, object> _values = new Dictionary<string, object>();

		public UserInfo() {
		}

		/// <summary>
		/// Exposes the live dictionary, so changes through it affect this instance; FError.ToString
		/// enumerates it.
		/// </summary>
		public Dictionary<string, object> Values {
			get {
				return _values;
			}
		}

		public void Clear() {
			_values.Clear();
		}
		
		public void Put(string key, string value) {
			_values[key] = value;
		}

		public void Put(string key, int value) {
			_values[key] = value;
		}

		public void Put(string key, object value) {
			_values[key] = value;
		}

		public bool ContainsKey(string key) {
			return _values.ContainsKey(key);
		}

		public bool GetBool(string key) {
			bool ret = false;
			try {
				object v = _values[key];
				if (v != null && v is bool) {
					ret = (bool)v;
				}
			} catch (KeyNotFoundException) {
			}
			return ret;
		}

		public int GetInt(string key) {
			int ret = 0;
			try {
				object v = _values[key];
				if (v != null && v is int) {
					ret = (int)v;
				}
			} catch (KeyNotFoundException) {
			}
			return ret;
		}

		public long GetLong(string key) {
			long ret = 0L;
			try {
				object v = _values[key];
				if (v != null && v is long) {
					ret = (long)v;
				}
			} catch (KeyNotFoundException) {
			}
			return ret;
		}

		public ulong GetULong(string key) {
			ulong ret = 0UL;
			try {
				object v = _values[key];
				if (v != null && v is ulong) {
					ret = (ulong)v;
				}
			} catch (KeyNotFoundException) {
			}
			return ret;
		}

		public string GetString(string key) {
			string ret = null;
			if (_values.ContainsKey(key)) {
				object v = _values[key];
				if (v is string) {
					ret = (string)v;
				}
			}
			return ret;
		}

	}
}
