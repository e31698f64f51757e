/*
 * Tells whether an error is an S3 service Amazon error whose AmazonCode user-info entry equals
 * InvalidObjectState.
 */
using System;
namespace Selrinor
{
	internal static class FErrorS3
	{
		public static bool IsS3InvalidObjectStateError(this FError theError)
		{
			return theError.IsErrorWithDomainAndCode(S3ServiceConstants.ErrorDomain, FError.S3SERVICE_AMAZON_ERROR) && theError.UserInfo.ContainsKey("AmazonCode") && theError.UserInfo.GetString("AmazonCode").Equals("InvalidObjectState");
		}
	}
}
