/*
 * Formats DateTime values as RFC 822 strings in UTC with invariant English day and month names and
 * a literal GMT suffix, and parses date strings with DateTime.Parse, reporting failures as FError.
 */
using System;
using System.Globalization;

namespace Selrinor
{
	public class RFC822
	{
		public static string GetErrorDomain() {
			return "RFC822ErrorDomain";
		}

		public static string StringFromDate(DateTime theDateTime) {
			return theDateTime.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " GMT";
		}
		
		public static bool DateFromString(string theString, ref DateTime theDateTime, ref FError error) {
			try {
				theDateTime = DateTime.Parse(theString, CultureInfo.InvariantCulture);
				return true;
			} catch (Exception ex) {
				error = new FError(RFC822.GetErrorDomain(), -1, "failed to parse RFC822 date/time '" + theString + "': " + ex.Message);
				return false;
			}
		}
	}
}
