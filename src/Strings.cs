using System;

namespace Selrinor
{
	public static class Strings
	{
		public static string GetLastPathComponent(string thePath) {
			// Trailing slashes are ignored, so "a/b/" gives "b". A string with no slash is
			// returned whole.
			string path = thePath.TrimEnd('/');
			return path.Substring(path.LastIndexOf('/') + 1);
		}

		public static string GetStringByAppendingPathComponent(string thePath, string theComponent) {
			// Exactly one slash joins the parts, so "a/" and "/b" give "a/b".
			return thePath.TrimEnd('/') + "/" + theComponent.TrimStart('/');
		}

		public static string HexStringWithBytes(byte[] theBytes) {
			// Gives lowercase hex, as the Signature field of the Authorization header uses.
			return Convert.ToHexStringLower(theBytes);
		}
	}
}
