/*
 * Formats DateTime values as UTC ISO 8601 basic date and date-time strings, and parses date
 * strings into DateTime, reporting parse failures as FError.
 */
using System;
using System.Globalization;

namespace Selrinor
{
	public class ISO8601Date
	{
		public static string GetErrorDomain() {
			return "ISO8601DateErrorDomain";
		}

		public static string BasicDateStringFromDate(DateTime theDateTime) {
			return theDateTime.ToUniversalTime().ToString("yyyyMMdd",CultureInfo.InvariantCulture);
		}

		public static string BasicDateTimeStringFromDate(DateTime theDateTime) {
			// T and Z are literal characters in this format, so 13:05:09 UTC comes out as the
			// yyyyMMdd digits followed by T130509Z.
			return theDateTime.ToUniversalTime().ToString("yyyyMMddTHHmmssZ",CultureInfo.InvariantCulture);
		}
		
		public static bool DateFromString(string theString, ref DateTime theDateTime, ref FError error) {
			try {
				theDateTime = DateTime.Parse(theString, CultureInfo.InvariantCulture);
				return true;
			} catch (Exception ex) {
				error = new FError(ISO8601Date.GetErrorDomain(), -1, "failed to parse date/time '" + theString + "': " + ex.Message);
				return false;
			}
		}
	}
}
