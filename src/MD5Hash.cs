/*
 * Computes MD5 digests, either over a byte range of a seekable stream or over a byte array, the
 * array form returned Base64-encoded through Bytes.EncodeBase64.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor
{
	public class MD5Hash
	{
		/// <summary>
		/// Reads 64-byte blocks and then the remainder: length 150 gives two full blocks and a
		/// final 22 bytes, and length 0 hashes empty input; a short read at any point throws.
		/// </summary>
		public static byte[] ComputeHash(Stream stream, long offset, long length) {
			using (MD5 md5 = MD5.Create()) {
				md5.Initialize();
				stream.Position = offset;
				int bufferLength = 64;
				byte[] buf = new byte[bufferLength];
				int bytesReadThusFar = 0;
				while (length - bytesReadThusFar >= bufferLength) {
					if (stream.Read(buf, 0, bufferLength) < bufferLength) {
						throw new Exception("unexpected read result in MD5Hash.ComputeHash");
					}
					md5.TransformBlock(buf, 0, bufferLength, buf, 0);
					bytesReadThusFar += bufferLength;
				}
				int remainder = (int)(length - bytesReadThusFar);
				if (remainder > 0) {
					if (stream.Read(buf, 0, remainder) < remainder) {
						throw new Exception("unexpected read result in MD5Hash.ComputeHash final read");
					}
				}
				md5.TransformFinalBlock(buf, 0, remainder);
				return md5.Hash;
			}
		}

		public static string HashDataBase64Encode(byte[] data) {
			using (MD5 md5 = MD5.Create()) {
				return Bytes.EncodeBase64(md5.ComputeHash(data));
			}
		}

		public static string HashDataBase64Encode(byte[] data, int offset, int length) {
			using (MD5 md5 = MD5.Create()) {
				return Bytes.EncodeBase64(md5.ComputeHash(data, offset, length));
			}
		}

	}
}
