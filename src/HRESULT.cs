/*
 * Holds two unsigned HRESULT constants named for sharing and lock violations.
 */
namespace Selrinor
{
	public class HRESULT
	{
		public static readonly uint ERROR_SHARING_VIOLATION = 0x80070020;
		public static readonly uint ERROR_LOCK_VIOLATION = 0x80070021;
	}
}
