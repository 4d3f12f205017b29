/*
 * Stores objects in the session as JSON strings and reads them back, returning default(T) whenever
 * deserialization throws.
 */
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using System;

namespace Portal.Models
{
	public static class SessionExtensions
	{
		public static void SetObjectAsJson(this ISession session, string key, object value)
		{
			session.SetString(key, JsonConvert.SerializeObject(value));
		}

		public static T GetObjectFromJson<T>(this ISession session, string key)
		{
			var value = session.GetString(key);

			try
			{
				// A missing key gives a null string, which makes DeserializeObject throw and so
				// also yields default(T).
				return JsonConvert.DeserializeObject<T>(value);
			}
			catch (Exception ex)
			{
				return default(T);
			}
		}
	}
}
