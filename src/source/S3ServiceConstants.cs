/*
 * Holds the error domain string that S3Service attaches to its FError values.
 */
namespace Selrinor
{
	public class S3ServiceConstants
	{
		public static string ErrorDomain
		{
			get
			{
				return "S3ServiceErrorDomain";
			}
		}
	}
}
