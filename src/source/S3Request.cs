/*
 * Builds, signs and sends one S3 HTTP request, then retries it according to the error that comes
 * back. New or Init stores the method, endpoint and path with its query; callers may then add
 * headers or a byte range before calling Execute. Execute loops over ExecuteOnce, which assembles
 * the URL, computes the SHA-256 payload hash, lets the authorization provider sign the connection,
 * and turns any non-2xx status into an FError. Execute then classifies that error to decide
 * whether to stop, retry at once, or sleep with a growing delay; a 307 redirect rewrites the
 * stored host and port for later attempts. The headers and status of the latest completed exchange
 * stay on the instance for GetResponseHeader and HTTPResponseCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Selrinor
{
	public class S3Request
	{
		// Init without a DataTransferDelegate.
		// error must be non-null and unset.
		//
		// The DataTransferDelegate, if it is specified, is retained weakly by the S3Request.
		// Make sure it does not get collected before the S3Request.
		public static S3Request New(string theMethod, string theHost, long? thePort, bool theUseSSL, string thePath, string theQueryString, S3AuthorizationProvider theSAP, ref FError error)
		{
			// Passes a null DataTransferDelegate, so no weak reference is stored.
			return new S3Request().Init(theMethod, theHost, thePort, theUseSSL, thePath, theQueryString, theSAP, null, ref error);
		}

		public static S3Request New(string theMethod, string theHost, long? thePort, bool theUseSSL, string thePath, string theQueryString, S3AuthorizationProvider theSAP, DataTransferDelegate theDTD, ref FError error)
		{
			return new S3Request().Init(theMethod, theHost, thePort, theUseSSL, thePath, theQueryString, theSAP, theDTD, ref error);
		}
		
		private S3Request()
		{
		}
		
		/// <summary>
		/// Returns this on success, or null with error set when the query starts with "?". The
		/// separator is added here, so query "a=1" with path "/b/" gives "/b/?a=1", and a null
		/// query leaves the path unchanged.
		/// </summary>
		public S3Request Init(string theMethod, string theHost, long? thePort, bool theUseSSL, string thePath, string theQueryString, S3AuthorizationProvider theSAP, DataTransferDelegate theDTD, ref FError error)
		{
			_method = theMethod;
			_host = theHost;
			_port = thePort;
			_useSSL = theUseSSL;
			_path = thePath;
			_queryString = theQueryString;
			_sap = theSAP;
			if (theDTD != null)
			{
				// Held through a WeakReference so that this request does not keep the delegate
				// alive.
				_dataTransferDelegate = new WeakReference(theDTD);
			}
			if (theQueryString != null)
			{
				if (theQueryString.StartsWith("?"))
				{
					error = new FError(S3Service.GetErrorDomain(), -1, "query string may not begin with a ?");
					return null;
				}
				_pathWithQuery = thePath + "?" + theQueryString;
			}
			else
			{
				_pathWithQuery = thePath;
			}

			return this;
		}
		
		public void SetRequestHeader(string theName, string theValue)
		{
			// Range is kept apart so that ExecuteOnce can add it through AddRange; Add also throws
			// if the same header name is set twice.
			if (theName.Equals("Range"))
			{
				throw new Exception("use SetRangeHeader method to set range");
			}
			_extraRequestHeaders.Add(theName, theValue);
		}
		
		/// <summary>
		/// Both bounds start at -1, and the range is sent only when each has been set to zero or
		/// more.
		/// </summary>
		public void SetRangeHeader(long theFrom, long theTo)
		{
			_rangeFrom = theFrom;
			_rangeTo = theTo;
		}
		
		public int HTTPResponseCode
		{
			get
			{
				// Stays 0 until an attempt completes at the transport level, and is overwritten by
				// each such attempt.
				return _httpResponseCode;
			}
		}

		public string GetResponseHeader(string key)
		{
			try
			{
				// A missing key gives null; lookups use the dictionary's default case-sensitive
				// string comparison.
				return _responseHeaders[key];
			}
			catch (KeyNotFoundException)
			{
			}
			return null;
		}
		
		// In an s3 request, server-side errors are common. Return from the request only after success
		// or after some non-transient error, such as 404.
		public bool Execute(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error)
		{
			// The delay grows only on sleeping retries: 500, 750, 1125, 1687.5 ms and so on, up to
			// the 5000 ms cap; the int cast turns 1687.5 into 1687.
			double retrySleepTimeMS = INITIAL_RETRY_SLEEP_MILLIS;
			
			bool ret = false;
			int requestTimeTooSkewedCount = 0;
			for (;;)
			{
				bool retry = false;
				bool shouldSleep = false;
				
				// Clear out anything in theResponseBody since a failed request might have written something there.
				theResponseBody.SetLength(0);
				
				if (ExecuteOnce(theRequestBody, offset, length, theResponseBody, theDTD, ref error))
				{
					ret = true;
					break;
				}
				
				// A 404 from ExecuteOnce ends the loop at once with its not-found error.
				if (error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), FError.ERROR_NOT_FOUND))
				{
					// File not found error. Don't retry.
					break;
				}
				
				bool internalError = false;
				bool slowDown = false;
				
				if (error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), FError.ERROR_TEMPORARY_REDIRECT))
				{
					// Redirect.  Get the new endpoint from the error, and retry.
					Uri uri = new Uri(error.UserInfo.GetString("location"));
					// Only the host and port change while the path and query are kept; a default
					// port becomes null so that ExecuteOnce leaves it out of the URL.
					this._host = uri.Host;
					if (uri.IsDefaultPort)
					{
						this._port = null;
					}
					else
					{
						this._port = uri.Port;
					}
					retry = true;
				}
				
				else if (error.IsErrorWithDomainAndCode(S3Service.GetErrorDomain(), FError.S3SERVICE_AMAZON_ERROR))
				{
					// Read from the error's UserInfo; amazonCode and amazonMessage may be null and
					// are checked before each comparison.
					int httpStatusCode = error.UserInfo.GetInt("HTTPStatusCode");
					string amazonCode = error.UserInfo.GetString("AmazonCode");
					string amazonMessage = error.UserInfo.GetString("AmazonMessage");
					
					if (amazonCode != null && (amazonCode.Equals("RequestTimeout") || amazonCode.Equals("RequestTimeoutException")))
					{
						retry = true;
					}
					else if (httpStatusCode == 500)
					{
						// A 500 or 503 sets internalError or slowDown, which lets the loop
						// continue even when no OpDelegate is given.
						retry = true;
						shouldSleep = true;
						
						// Fix for Selrinor Error Domain 51002, Error Code 500: We encountered an internal error. Please try again.
						internalError = true;
					}
					else if (httpStatusCode == 503)
					{
						retry = true;
						shouldSleep = true;
						
						// Fix for Selrinor Error Domain 51002, Error Code 503: Please reduce your request rate.
						slowDown = true;
					}
					else if (httpStatusCode == 409 && amazonCode != null && amazonCode.Equals("OperationAborted"))
					{
						// Seen on S3 when two threads run at the same time that are doing the same thing that shouldn't be done (?).
						// Example: "A conflicting conditional operation is currently in progress against this resource. Please try again."
						retry = true;
						shouldSleep = true;
					}
					else if (amazonCode != null && amazonCode.Equals("RequestTimeTooSkewed"))
					{
						// After three skewed-time retries, a fourth occurrence leaves retry false,
						// so the loop ends with that error.
						requestTimeTooSkewedCount++;
						if (requestTimeTooSkewedCount <= MAX_REQUEST_TIME_TOO_SKEWED)
						{
							retry = true;
							shouldSleep = true;
						}
					}
					else if (this._method.Equals("PUT") && httpStatusCode == 404 && amazonCode != null && amazonCode.Equals("NoSuchEntity") && amazonMessage != null && amazonMessage.Equals("Cannot find user for the access key ."))
					{
						// This happens in us-east-1. Works on subsequent retry.
						retry = true;
						shouldSleep = true;
					}
				}
				else if (error.IsConnectionResetError())
				{
					// Connection resets are retried without sleeping and without growing the
					// delay.
					retry = true;
				}
				else if (error.IsTransientError())
				{
					retry = true;
					shouldSleep = true;
				}

				bool incompleteResponse = error.Code == FError.ERROR_INCOMPLETE_HTTP_RESPONSE;
				
				// Call back before retrying.
				// If the delegate returns false, abort the whole backup.
				if ((!internalError && !slowDown && (!retry || theOD == null)) || (theOD != null && !theOD.OpShouldContinue(ref error)))
				{
					break;
				}
				
				if (!internalError && !incompleteResponse && !retry)
				{
					// Done without success.
					break;
				}

				// Retries without shouldSleep go straight to the next attempt and leave the delay
				// unchanged.
				if (shouldSleep)
				{
					Thread.Sleep((int)retrySleepTimeMS);
					
					retrySleepTimeMS *= RETRY_SLEEP_GROWTH_FACTOR;
					if (retrySleepTimeMS > MAX_RETRY_SLEEP)
					{
						retrySleepTimeMS = MAX_RETRY_SLEEP;
					}
				}
			}
			
			return ret;
		}
		
		// Execute and return result.
		private bool ExecuteOnce(MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, ref FError error)
		{
			// The response stream must be empty and at position 0; Execute ensures this by
			// truncating it before each call.
			if (theResponseBody.Length > 0 || theResponseBody.Position > 0)
			{
				error = new FError(S3Service.GetErrorDomain(), -1, "S3Request response stream length must be 0");
				return false;
			}
			
			StringBuilder urlstring = new StringBuilder();
			urlstring.Append("http");
			if (_useSSL)
			{
				urlstring.Append("s");
			}
			urlstring.Append("://");
			urlstring.Append(_host);
			if (_port != null)
			{
				urlstring.Append(":");
				urlstring.Append(_port.ToString());
			}
			urlstring.Append(_pathWithQuery);
			Uri url = new Uri(urlstring.ToString());
			
			HTTPConnection httpConn = new HTTPConnection(url, _method);
			
			DateTime now = DateTime.UtcNow;
			
			String hexPayloadHash = null;
			if (theRequestBody != null)
			{
				httpConn.SetRequestHeader("Content-Length", length.ToString());
				// The whole stream is hashed in place, then rewound so the upload starts from byte
				// 0.
				if (offset == 0 && length == theRequestBody.Length)
				{
					// this is the usual (hopefully faster) case
					theRequestBody.Position = 0;
					hexPayloadHash = SHA256Hash.HashStream(theRequestBody);
					theRequestBody.Position = 0;
				}
				else
				{
					// Calculate the hash only on the specified portion of theRequestBody.
					try
					{
						// GetBuffer exposes the stream's backing array and throws
						// UnauthorizedAccessException when that buffer is not exposable; offset
						// and length are cast to int, so the slice has to fit in 32-bit range.
						ArraySegment<byte> arraySegment = new ArraySegment<byte>(theRequestBody.GetBuffer(), (int)offset, (int)length);
						using (MemoryStream substream = new MemoryStream(arraySegment.Array, arraySegment.Offset, arraySegment.Count))
						{
							hexPayloadHash = SHA256Hash.HashStream(substream);
						}
					}
					catch (UnauthorizedAccessException exception)
					{
						error = new FError(S3Service.GetErrorDomain(), -1, "exception creating substream to calculate SHA256 hash: " + exception.Message);
						return false;
					}
				}
			}
			else
			{
				// A request without a body is signed with the SHA-256 of zero bytes.
				hexPayloadHash = SHA256Hash.HashData(new byte[0]);
			}
			// Signature version 4 carries the time and the payload hash in x-amz headers, while
			// other versions use the Date header.
			if (_sap.GetSignatureVersion() == 4)
			{
				httpConn.SetRequestHeader("x-amz-date", ISO8601Date.BasicDateTimeStringFromDate(now));
				httpConn.SetRequestHeader("x-amz-content-sha256", hexPayloadHash);
			}
			else
			{
				httpConn.SetRequestDateUtc(now);
			}

			foreach (string key in _extraRequestHeaders.Keys)
			{
				httpConn.SetRequestHeader(key, _extraRequestHeaders[key]);
			}
			if (_rangeFrom >= 0 && _rangeTo >= 0)
			{
				httpConn.AddRange(_rangeFrom, _rangeTo);
			}
			
			string stringToSign = null;
			string lastCanonicalRequest = null;
			
			// Signing comes after every header and the range are set, because the provider signs
			// the connection as it stands; the same now value feeds both the date header and the
			// signature.
			if (!_sap.SetAuthorizationOnHTTPConnection(httpConn, hexPayloadHash, now, ref stringToSign, ref lastCanonicalRequest, ref error))
			{
				return false;
			}
			
			if (!httpConn.ExecuteRequest(theRequestBody, offset, length, theResponseBody, theDTD, ref error))
			{
				return false;
			}

			// Headers are replaced only after a completed exchange, so a transport failure leaves
			// those of the previous attempt in place.
			_responseHeaders.Clear();
			foreach (string key in httpConn.GetResponseHeaderKeys())
			{
				_responseHeaders.Add(key, httpConn.GetResponseHeaderForKey(key));
			}
			
			_httpResponseCode = httpConn.ResponseCode;
			if (_httpResponseCode >= 200 && _httpResponseCode <= 299)
			{
				// Success!
				return true;
			}
			
			if (_httpResponseCode == 404)
			{
				// A 404 becomes ERROR_NOT_FOUND but keeps the user info that S3ErrorResult
				// produced from the response body.
				S3ErrorResult errorResult = new S3ErrorResult(_method + " " + url.ToString(), theResponseBody.ToArray(), _httpResponseCode);
				string message = url.ToString() + " not found";
				error = new FError(S3Service.GetErrorDomain(), FError.ERROR_NOT_FOUND, message, errorResult.Error.UserInfo);
				return false;
			}
			
			if (_httpResponseCode == 405)
			{
				// A 405 maps to ERROR_RRS_NOT_FOUND without looking at the body.
				error = new FError(S3Service.GetErrorDomain(), FError.ERROR_RRS_NOT_FOUND, url.ToString() + " 405 error");
				return false;
			}
			
			if (_httpResponseCode == 307)
			{
				// Handle redirect.  Store redirect location in userInfo on error.
				string location = _responseHeaders["Location"];
				// The Location header is stored under "location" for Execute's redirect handling;
				// indexing throws KeyNotFoundException if the header is absent.
				error = new FError(S3Service.GetErrorDomain(), FError.ERROR_TEMPORARY_REDIRECT, "redirect");
				error.UserInfo.Put("location", location);
				return false;
			}
			
			// Any other status becomes the error that S3ErrorResult builds from the body and
			// status code.
			error = (new S3ErrorResult(_method + " " + url.ToString(), theResponseBody.ToArray(), _httpResponseCode)).Error;
			return false;
		}
		
		/// <summary>
		/// Delay settings, in milliseconds, used only by retries that sleep.
		/// </summary>
		private const double INITIAL_RETRY_SLEEP_MILLIS = 500.0;
		private const double RETRY_SLEEP_GROWTH_FACTOR = 1.5;
		private const double MAX_RETRY_SLEEP = 5000.0;
		private const int MAX_REQUEST_TIME_TOO_SKEWED = 3;

		private string _method;
		private string _host;
		private long? _port;
		private bool _useSSL;
		private string _path;
		private string _queryString;

		private Dictionary<string, string> _extraRequestHeaders = new Dictionary<string, string>();
		private long _rangeFrom = -1;
		private long _rangeTo = -1;
		
		private S3AuthorizationProvider _sap;
		private WeakReference _dataTransferDelegate;
		
		// Response stuff
		private Dictionary<string, string> _responseHeaders = new Dictionary<string, string>();
		private string _pathWithQuery;
		private int _httpResponseCode;
	}
}
