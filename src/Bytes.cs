/*
 * Supplies an error-domain name and Base64-encodes byte arrays through Convert.ToBase64String.
 */
using System;

namespace Selrinor
{
	public class Bytes
	{
		public static string GetErrorDomain() {
			return "BytesErrorDomain";
		}

		public static string EncodeBase64(byte[] data) {
			return Convert.ToBase64String(data);
		}
	}
}
