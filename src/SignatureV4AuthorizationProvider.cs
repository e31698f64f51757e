/*
 * Signs S3 HTTP requests with AWS Signature Version 4. SetAuthorizationOnHTTPConnection builds a
 * canonical request from the connection's method, path, sorted query and request headers, hashes
 * it into a string to sign, and HMACs that with a signing key derived from the secret for the
 * request's UTC date. It then writes the Authorization header onto the connection. Signing keys
 * are cached per date string in a dictionary shared by all calls on the instance and guarded by a
 * lock. Every header already set on the connection becomes a signed header, so headers must be in
 * place before signing, and the content hash comes from the caller rather than being computed
 * here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor
{
    public class SignatureV4AuthorizationProvider : S3AuthorizationProvider
    {
        private string _accessKey;
        private string _secretKey;
        private string _regionName;
        /// <summary>
        /// Maps a yyyyMMdd date string to its derived signing key; entries are only added, never
        /// removed, so it gains one entry per distinct date signed.
        /// </summary>
        private Dictionary<string, byte[]> _signingKeysByDateString = new Dictionary<string, byte[]>();

        public SignatureV4AuthorizationProvider(string theAccessKey, string theSecretKey, string theRegionName)
        {
            _accessKey = theAccessKey;
            _secretKey = theSecretKey;
            _regionName = theRegionName;
        }

        #region S3AuthorizationProvider

        /// <summary>
        /// Always reports version 4.
        /// </summary>
        public int GetSignatureVersion()
        {
            return 4;
        }

        /// <summary>
        /// Hands the canonical request and string to sign back through the out parameters so the
        /// caller can inspect them; it returns true and never sets error. theNowUtc must already be
        /// UTC, because it is formatted as-is.
        /// </summary>
        public bool SetAuthorizationOnHTTPConnection(HTTPConnection theConn, string theContentSHA256, DateTime theNowUtc, ref string outStringToSign, ref string outCanonicalRequest, ref FError error)
        {
            string signedHeadersString = null;
            string canonicalRequest = CanonicalRequest(theConn, theContentSHA256, ref signedHeadersString);
            outCanonicalRequest = canonicalRequest;

            string stringToSign = StringToSign(theConn, canonicalRequest, theContentSHA256, theNowUtc);
            outStringToSign = stringToSign;

            // Get the signing key (the hard part).
            string dateString = theNowUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            byte[] signingKey = null;
            // The lock keeps two concurrent first calls on the same date from both reaching Add,
            // which would throw on the duplicate key.
            lock (_signingKeysByDateString)
            {
                if (!_signingKeysByDateString.ContainsKey(dateString))
                {
                    signingKey = MakeSigningKey(dateString);
                    _signingKeysByDateString.Add(dateString, signingKey);
                }
                else
                {
                    signingKey = _signingKeysByDateString[dateString];
                }
            }

            byte[] stringToSignSignature = null;
            using (HMACSHA256 hmac = new HMACSHA256(signingKey))
            {
                stringToSignSignature = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
            }

            string hexStringToSignSignature = Strings.HexStringWithBytes(stringToSignSignature);
            // The credential scope written here (date/region/s3/aws4_request) repeats the one
            // hashed into the string to sign; if they differed the server would derive a different
            // key and reject the signature.
            string authorization = "AWS4-HMAC-SHA256 Credential=" + _accessKey + "/" + dateString + "/" + _regionName + "/s3/aws4_request"
                + ",SignedHeaders=" + signedHeadersString
                + ",Signature=" + hexStringToSignSignature;
            theConn.SetRequestHeader("Authorization", authorization);

            return true;
        }
        #endregion

        /// <summary>
        /// Chains four HMAC-SHA256 steps: keyed by "AWS4" plus the secret over the date, then each
        /// 32-byte result keys the next over the region, "s3" and "aws4_request". The result
        /// depends only on date, region and secret, which is why it can be cached per date.
        /// </summary>
        private byte[] MakeSigningKey(string theDateString)
        {
            string ksecret = "AWS4" + _secretKey;

            byte[] dateKey = null;
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(ksecret)))
            {
                dateKey = hmac.ComputeHash(Encoding.UTF8.GetBytes(theDateString));
            }

            byte[] dateRegionKey = null;
            using (HMACSHA256 hmac = new HMACSHA256(dateKey))
            {
                dateRegionKey = hmac.ComputeHash(Encoding.UTF8.GetBytes(_regionName));
            }

            byte[] dateRegionServiceKey = null;
            using (HMACSHA256 hmac = new HMACSHA256(dateRegionKey))
            {
                dateRegionServiceKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("s3"));
            }

            byte[] signingKey = null;
            using (HMACSHA256 hmac = new HMACSHA256(dateRegionServiceKey))
            {
                signingKey = hmac.ComputeHash(Encoding.UTF8.GetBytes("aws4_request"));
            }

            return signingKey;
        }

        /// <summary>
        /// Produces four newline-separated lines with no trailing newline: the algorithm name, the
        /// timestamp as yyyyMMddTHHmmssZ, the credential scope, and the hash of the canonical
        /// request.
        /// </summary>
        private string StringToSign(HTTPConnection theConn, string theCanonicalRequest, string theContentSHA256, DateTime theNowUtc)
        {
            StringBuilder credentialScope = new StringBuilder();
            credentialScope.Append(theNowUtc.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
            credentialScope.Append("/");
            credentialScope.Append(_regionName);
            credentialScope.Append("/s3/aws4_request");

            StringBuilder buf = new StringBuilder();
            buf.Append("AWS4-HMAC-SHA256\n");
            buf.Append(theNowUtc.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture));
            buf.Append("\n");
            buf.Append(credentialScope.ToString());
            buf.Append("\n");
            buf.Append(SHA256Hash.HashData(Encoding.UTF8.GetBytes(theCanonicalRequest)));
            return buf.ToString();
        }

        /// <summary>
        /// Lays out method, path, query, header lines, a blank line, signed header names and the
        /// payload hash, each separated by a newline; also returns the signed header list through
        /// theSignedHeaders for the Authorization header.
        /// </summary>
        private string CanonicalRequest(HTTPConnection theConn, string theContentSHA256, ref string theSignedHeaders)
        {
            StringBuilder s = new StringBuilder();
            s.Append(theConn.Method);
            s.Append("\n");
            // AbsolutePath is used as the Uri class gives it, without further encoding.
            s.Append(theConn.URI.AbsolutePath);
            s.Append("\n");

            // Sort query string params, add to canonical request.
            string queryString = string.Empty;
            // Uri.Query includes the leading "?" when present and is empty when there is no query,
            // in which case the query line stays blank.
            string query = theConn.URI.Query;
            if (query != null && query.Length > 0)
            {
                // Build a dictionary of the params.
                if (query.StartsWith("?"))
                    query = query.Substring(1);
                // Each name=value pair is split on '='; a bare name gets an empty value, and a
                // repeated name makes ToDictionary throw. Values are kept as they appear in the
                // URI, not re-encoded.
                Dictionary<String, String> paramsDictionary = query.Split('&').Select(p => p.Split('='))
                                .ToDictionary(nameval => nameval[0], nameval => nameval.Length > 1 ? nameval[1] : "");

                // Build the string, sorting key names
                StringBuilder queryBuf = new StringBuilder();
                List<string> names = new List<string>(paramsDictionary.Keys);
                // Ordinal sort compares by character code, so "?uploads&partNumber=2" becomes
                // "partNumber=2&uploads=", and uppercase names sort before lowercase.
                names.Sort(StringComparer.Ordinal);
                foreach (string name in names)
                {
                    if (queryBuf.Length > 0)
                        queryBuf.Append("&");
                    queryBuf.AppendFormat("{0}={1}", name, paramsDictionary[name]);
                }
                queryString = queryBuf.ToString();
            }
            s.Append(queryString);

            s.Append("\n");

            // Add request headers in alphabetical order, with lowercased names and values, separated by ":" (without spaces).
            Dictionary<string, string> headers = new Dictionary<string, string>();
            // Names are lowercased before insertion, so two headers differing only in case would
            // make Add throw. Values keep their case; only surrounding whitespace is trimmed
            // below.
            foreach (string key in theConn.GetRequestHeaderKeys())
            {
                headers.Add(key.ToLower(), theConn.GetRequestHeader(key));
            }
            List<string> headerNames = new List<string>(headers.Keys);
            headerNames.Sort();
            foreach (string name in headerNames)
            {
                s.Append(name.ToLower());
                s.Append(":");
                s.Append(headers[name].Trim());
                s.Append("\n");
            }
            // This extra newline closes the header block, leaving an empty line between the last
            // header and the signed header list.
            s.Append("\n");

            // List of signed headers, sorted, lowercased, separated by ';'
            StringBuilder signedHeadersBuf = new StringBuilder();
            // The flag puts ';' only between names, giving e.g. "host;x-amz-date" with no leading
            // or trailing separator.
            bool start = false;
            foreach (string name in headerNames)
            {
                if (start == false)
                    start = true;
                else
                    signedHeadersBuf.Append(";");
                signedHeadersBuf.Append(name);
            }
            string signedHeaders = signedHeadersBuf.ToString();
            theSignedHeaders = signedHeaders;
            s.Append(signedHeaders);
            s.Append("\n");

            // The caller-supplied payload hash ends the request with no trailing newline, and it
            // has to match the hash the request declares to the server.
            s.Append(theContentSHA256);

            return s.ToString();
        }
    }
}
