/*
 * Converts DateTime values to and from second counts measured from two fixed UTC instants, built
 * by GetReferenceDate and Get1970Date, with the outgoing conversions exposed as DateTime extension
 * methods.
 */
using System;

namespace Selrinor
{
	public static class Dates
	{
		/// <summary>
		/// ToUniversalTime reads a Local or Unspecified value as local time; a UTC instant one day
		/// after the reference yields 86400.0.
		/// </summary>
		public static double TimeIntervalSinceReferenceDate(this DateTime theDateTime) {
			DateTime referenceDate = GetReferenceDate();
			TimeSpan timeSinceReferenceDate = theDateTime.ToUniversalTime().Subtract(referenceDate);
			return timeSinceReferenceDate.TotalSeconds;
		}
		public static double TimeIntervalSince1970(this DateTime theDateTime) {
			DateTime date1970 = Get1970Date();
			TimeSpan timeSince1970 = theDateTime.ToUniversalTime().Subtract(date1970);
			return timeSince1970.TotalSeconds;
		}
		public static DateTime UtcDateWithTimeIntervalSinceReferenceDate(double theSeconds) {
			return GetReferenceDate().AddSeconds(theSeconds);
		}
		public static DateTime UtcDateWithTimeIntervalSince1970(double theSeconds) {
			// At or above this bound the method returns DateTime.MaxValue passed through
			// ToUniversalTime instead of adding seconds to the epoch.
			if (theSeconds >= 253402300800) {
				return DateTime.MaxValue.ToUniversalTime();
			}
			return Get1970Date().AddSeconds(theSeconds);
		}
		
		private static DateTime GetReferenceDate() {
			return new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		}
		private static DateTime Get1970Date() {
			return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		}

	}

}
