using System;
using Selrinor;
using Xunit;

public class SignatureV4Tests
{
	[Fact]
	public void SignsAwsPublishedGetObjectExample() {
		// AWS's published Signature V4 example: GET Object with a Range header.
		DateTime now = new DateTime(2013, 5, 24, 0, 0, 0, DateTimeKind.Utc);
		string payloadHash = SHA256Hash.HashData(new byte[0]);
		HTTPConnection conn = new HTTPConnection(new Uri("https://examplebucket.s3.amazonaws.com/test.txt"), "GET");
		conn.SetRequestHeader("x-amz-date", ISO8601Date.BasicDateTimeStringFromDate(now));
		conn.SetRequestHeader("x-amz-content-sha256", payloadHash);
		conn.AddRange(0, 9);
		SignatureV4AuthorizationProvider sap = new SignatureV4AuthorizationProvider("AKIAIOSFODNN7EXAMPLE", "wJalrXUtnFEMI/K7MDENG/bPxRfiCYEXAMPLEKEY", "us-east-1");
		string stringToSign = null;
		string canonicalRequest = null;
		FError error = null;
		Assert.True(sap.SetAuthorizationOnHTTPConnection(conn, payloadHash, now, ref stringToSign, ref canonicalRequest, ref error));
		Assert.Equal("AWS4-HMAC-SHA256 Credential=AKIAIOSFODNN7EXAMPLE/20130524/us-east-1/s3/aws4_request,SignedHeaders=host;range;x-amz-content-sha256;x-amz-date,Signature=f0e8bdb87c964420e857bd35b5d6ed310bd44f0170aba48dd91039c6036bdb41", conn.GetRequestHeader("Authorization"));
	}
}
