/*
 * Reads typed values out of a parsed response dictionary and turns every missing, null or wrongly
 * typed entry into a BadResponseException that carries the offending key. GetRequiredValue rejects
 * both a missing key and null. The two GetValue overloads return the default in those cases but
 * still throw on a type mismatch.
 */
using System;
using System.Collections.Generic;

namespace Drasania.Net
{
	internal static class DictionaryExtensions
	{
		internal static T GetRequiredValue<T>(this IDictionary<string, object> dictionary, string key)
		{
			object value = null;
			if (dictionary.TryGetValue(key, out value))
			{
				if (value == null)
					throw new BadResponseException("Key '" + key + "' is not allowed to be null", key);

				// The check is `is T` with no numeric conversion, so a boxed long stored under the
				// key fails for T = int and throws below.
				if (value is T)
					return (T) value;
				
				string typeName = value.GetType().Name;
				throw new BadResponseException("Expected '" + typeof(T) + "' in '" + key + "' , was '" + typeName + "' in the response", key);
			}
			throw new BadResponseException("Key '" + key + "' is required in the response", key);
		}

		/// <summary>
		/// Nullable overload for value types: with defaultValue left null, callers can tell an
		/// absent or null entry from a real zero.
		/// </summary>
		internal static T? GetValue<T>(this IDictionary<string, object> dictionary, string key, T? defaultValue = null) where T : struct
		{
			object value = null;
			if (dictionary.TryGetValue(key, out value))
			{
				if (value == null)
                    return defaultValue;

				if (value is T)
					return (T) value;
				
				string typeName = value.GetType().Name;
				throw new BadResponseException("Expected '" + typeof(T) + "' in '" + key + "' , was '" + typeName + "' in the response", key);
			}
			return defaultValue;
		}
        
        internal static T GetValue<T>(this IDictionary<string, object> dictionary, string key, T defaultValue)
        {
			object value = null;
			if (dictionary.TryGetValue(key, out value))
			{
				if (value == null)
                    return defaultValue;

				if (value is T)
					return (T) value;
				
				string typeName = value.GetType().Name;
				throw new BadResponseException("Expected '" + typeof(T) + "' in '" + key + "' , was '" + typeName + "' in the response", key);
			}
			return defaultValue;
        }
	}

	public class BadResponseException : Exception
	{
		public BadResponseException(string message, string key) : base(message)
		{
			this.key = key;
		}

		public string key { get; private set; }
	}
}
