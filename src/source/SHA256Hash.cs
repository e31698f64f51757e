/*
 * Static helpers that return a SHA-256 digest as raw bytes or as a hex string built by
 * Strings.HexStringWithBytes.
 */
using System.IO;
using System.Security.Cryptography;

namespace Selrinor
{
	// Hash class to wrap SHA256.
	public class SHA256Hash
	{
		public static byte[] ComputeHash(byte[] data)
		{
			using (SHA256Managed sha256 = new SHA256Managed())
			{
				return sha256.ComputeHash(data);
			}
		}

		public static string HashData(byte[] data)
		{
			byte[] hashBytes = ComputeHash(data);
			return Strings.HexStringWithBytes(hashBytes);
		}
		public static string HashStream(MemoryStream stream)
		{
			using (SHA256Managed sha256 = new SHA256Managed())
			{
				// Hashes from the stream's current position to its end, so the stream must be
				// rewound first for a whole-stream digest.
				byte[] hashBytes = sha256.ComputeHash(stream);
				return Strings.HexStringWithBytes(hashBytes);
			}
		}
	}
}
