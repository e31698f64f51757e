/*
 * Declares a contract for reporting a signature version and for authorizing an HTTP connection,
 * returning success plus ref outputs.
 */
using System;

namespace Selrinor
{
    public interface S3AuthorizationProvider
    {
        int GetSignatureVersion();
        bool SetAuthorizationOnHTTPConnection(HTTPConnection theConn, string theContentSHA256, DateTime theNow, ref string outStringToSign, ref string outCanonicalRequest, ref FError error);
    }
}
