/*
 * Wraps one HttpWebRequest for a single exchange with a storage service. The constructor sets
 * process-wide ServicePointManager limits and builds the request; callers then set timeouts and
 * headers and call ExecuteRequest once. ExecuteRequest sends an optional slice of a MemoryStream
 * as the body, throttled and reported through a DataTransferDelegate when one is given, then reads
 * the whole response body into the caller's buffer and records the status code and headers.
 * Failures come back as false plus an FError in this class's domain, since exceptions are caught
 * and converted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace Selrinor
{
	public class HTTPConnection
	{
		/// <summary>
		/// Chunk size for copying both request and response bodies: 262,144 bytes.
		/// </summary>
		private const int BUFSIZE = 256*1024;
		/// <summary>
		/// Twenty minutes (1,200,000 ms) for the whole request and two minutes for each read or
		/// write, applied through the timeout properties below.
		/// </summary>
		private const int CONNECTION_TIMEOUT_MILLIS = 20 * 60 * 1000;
		private const int READWRITE_TIMEOUT_MILLIS = 2 * 60 * 1000;
		
		private Uri uri;
		private string method;
		private HttpWebRequest webRequest;
		private int responseCode;
		private DateTime date;
		private Dictionary<string, string> responseHeaders = new Dictionary<string, string>();

		public HTTPConnection(Uri theURI, string theMethod) {
			uri = theURI;
			method = theMethod;
			// These ServicePointManager settings are static, so each new connection resets them
			// for every request in the process; only TLS 1.2 is enabled.
			ServicePointManager.DefaultConnectionLimit = 100;
			ServicePointManager.MaxServicePointIdleTime = 200;
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			webRequest = (HttpWebRequest)HttpWebRequest.Create(theURI);
			webRequest.Host = theURI.Host;
			webRequest.Method = theMethod;
			// With keep-alive off, GetRequestHeader reports Connection from webRequest.Connection
			// only; with write buffering off, ContentLength must be known before the body is
			// written, which DoExecuteRequest handles.
			webRequest.KeepAlive = false;
			webRequest.AllowWriteStreamBuffering = false;
			ConnectionTimeoutMillis = CONNECTION_TIMEOUT_MILLIS;
			ReadWriteTimeoutMillis = READWRITE_TIMEOUT_MILLIS;
		}

		public static string GetErrorDomain() {
			return "HTTPConnectionErrorDomain";
		}
		
		/// <summary>
		/// Must be set before calling ExecuteRequest
		/// </summary>
		public int ConnectionTimeoutMillis {
			get { return webRequest.Timeout; }
			set { webRequest.Timeout = value; }
		}

		/// <summary>
		/// Must be set before calling ExecuteRequest
		/// </summary>
		public int ReadWriteTimeoutMillis {
			get { return webRequest.ReadWriteTimeout; }
			set { webRequest.ReadWriteTimeout = value; }
		}
		
		public string Method {
			get { return method; }
		}
		public Uri URI {
			get { return uri; }
		}
		
		/// <summary>
		/// Connection and Host are added by hand so the list covers values held in request
		/// properties; the HashSet keeps a name Headers already lists from appearing twice.
		/// </summary>
		public string[] GetRequestHeaderKeys() {
			HashSet<string> keys = new HashSet<string>(webRequest.Headers.AllKeys);
			if (webRequest.Connection != null) {
				keys.Add("Connection");
			}
			keys.Add("Host");
			return keys.ToArray();
		}

		public string GetRequestHeader(string key) {
			// Connection and Host are answered from request properties rather than the Headers
			// collection, matching the names GetRequestHeaderKeys adds.
			if (key.Equals("Connection")) {
				if (webRequest.KeepAlive) {
					return "Keep-Alive";
				}
				if (webRequest.Connection != null) {
					return webRequest.Connection;
				}
				return null;
			}
			if (key.Equals("Host")) {
				return webRequest.RequestUri.Host;
			}
			return webRequest.Headers[key];
		}
		public void SetRequestDateUtc(DateTime theUtcDateTime) {
			// A failure to set Date is only logged, and the request goes on without it.
			try {
				webRequest.Date = theUtcDateTime;
			} catch (Exception ex) {
				Console.WriteLine("error setting Date property of web request: " + ex.ToString());
			}
		}
		public void AddRange(long from, long to) {
			webRequest.AddRange(from, to);
		}
		/// <summary>
		/// HttpWebRequest rejects these restricted names in Headers.Add, so they are routed to
		/// their properties; a non-numeric Content-Length makes Convert.ToInt64 throw.
		/// </summary>
		public void SetRequestHeader(string theName, string theValue) {
			if (theName.Equals("Content-Type")) {
				webRequest.ContentType = theValue;
			} else if (theName.Equals("Date")) {
				throw new Exception("use SetRequestDateUtc to set the date, not SetRequestHeader");
			} else if (theName.Equals("Content-Length")) {
				webRequest.ContentLength = Convert.ToInt64(theValue);
			} else if (theName.Equals("User-Agent")) {
				webRequest.UserAgent = theValue;
			} else {
				webRequest.Headers.Add(theName, theValue);
			}
		}

		public void SetRequestHostHeader() {
		}

		public string RequestMethod {
			get { return webRequest.Method; }
		}
		/// <summary>
		/// Should be the URL-encoded path component.
		/// </summary>
		public string RequestPathInfo {
			get {
				// webRequest.RequestUri assumes everything is a token and gives us "...aws4_request" so use Regex here instead (8/20/2015):
				string uriNoQuery = Regex.Match(webRequest.RequestUri.ToString(), @"^([^?]+)").Groups[1].Value;
				string path = webRequest.RequestUri.AbsolutePath;
				// When the URI text before '?' ends in '/' but AbsolutePath does not, the slash is
				// appended; EscapeDataString then escapes every '/', so /bucket/key becomes
				// %2Fbucket%2Fkey.
				if (uriNoQuery.EndsWith("/") && !path.EndsWith("/")) {
					path += "/";
				}
				return Uri.EscapeDataString(path);
			}
		}

		/// <summary>
		/// Should be the URL-encoded query component
		/// </summary>
		public string RequestQueryString {
			// Uri.Query includes the leading '?' and is empty when the URI has no query.
			get { return webRequest.RequestUri.Query; }
		}

		/// <summary>
		/// Only stored; nothing in this class sends it or fills it from the response.
		/// </summary>
		public DateTime Date {
			get { return date; }
			set { date = value; }
		}

		public int ResponseCode {
			get { return responseCode; }
		}
		/// <summary>
		/// Builds a new dictionary on each call, so edits to it do not reach the stored headers.
		/// </summary>
		public Dictionary<string, string> ResponseHeaders {
			get {
				Dictionary<string, string> ret = new Dictionary<string, string>();
				foreach (string key in GetResponseHeaderKeys()) {
					ret.Add(key, GetResponseHeaderForKey(key));
				}
				return ret;
			}
		}

		public string[] GetResponseHeaderKeys() {
			return responseHeaders.Keys.ToArray();
		}
		/// <summary>
		/// A missing key yields null; the lookup is case-sensitive because responseHeaders uses the
		/// default string comparer.
		/// </summary>
		public string GetResponseHeaderForKey(string theKey) {
			try {
				return responseHeaders[theKey];
			} catch (Exception) {
				return null;
			}
		}

		/// <summary>
		/// Any exception escaping the request becomes an FError: a connect failure gets
		/// ERROR_CONNECTION, anything else code -1, with the exception message as description.
		/// </summary>
		public bool ExecuteRequest(MemoryStream theRequestBody, long offset, long length, MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error) {
			try {
				return DoExecuteRequest(theRequestBody, offset, length, theOutBuffer, theDTD, ref error);
			} catch (Exception ex) {
				if (ex is WebException && (ex as WebException).Status == WebExceptionStatus.ConnectFailure) {
					error = new FError(GetErrorDomain(), FError.ERROR_CONNECTION, ex.Message);
				} else {
					error = new FError(GetErrorDomain(), -1, ex.Message);
				}
				return false;
			}
		}
		
		/// <summary>
		/// The output buffer is emptied first so it holds only this response's body.
		/// </summary>
		private bool DoExecuteRequest(MemoryStream theRequestBody, long offset, long length, MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error) {
			theOutBuffer.SetLength(0);
			if (theRequestBody != null) {
				// ContentLength has to be set before GetRequestStream because write buffering is
				// off; the using block closes the request stream before the response is requested.
				webRequest.ContentLength = length;
				using (Stream webStream = webRequest.GetRequestStream()) {
					if (!WriteRequestBodyToStream(theRequestBody, offset, length, webStream, theDTD, ref error)) {
						return false;
					}
					webStream.Flush();
				}
				if (!ReadResponse(theOutBuffer, theDTD, ref error)) {
					return false;
				}
			} else {
				// Without a body, any ContentLength other than 0, including the default -1, leads
				// to removing Content-Length from Headers before the response is read.
				if (webRequest.ContentLength != 0) {
					webRequest.Headers.Remove("Content-Length");
				}
				if (!ReadResponse(theOutBuffer, theDTD, ref error)) {
					return false;
				}
			}
			return true;
		}

		private bool WriteRequestBodyToStream(Stream theRequestBody, long offset, long length, Stream stream, DataTransferDelegate theDTD, ref FError error) {
			// Without a delegate the copy goes through Streams.CopyFromStreamToStream, with no
			// throttle and no progress reporting since no delegate is passed on.
			if (theDTD == null) {
				if (!Streams.CopyFromStreamToStream(theRequestBody, offset, length, stream, ref error)) {
					return false;
				}
			} else {
				theRequestBody.Position = offset;
				double timeOfLastTick = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
				double elapsedSecondsOfLastTick = 0;
				int byteCountOfLastTick = 0;
				HTTPThrottle httpThrottle = null;
				if (theDTD != null) {
					// Make a copy because DataTransferDelegateHTTPThrottle resets ThreadCount:
					httpThrottle = theDTD.DataTransferDelegateHTTPThrottle();
					if (httpThrottle != null) {
						// The copy starts with ThreadCount 1 from HTTPThrottle's field initializer
						// and nothing here changes it, so the per-thread rate below equals KBPS.
						httpThrottle = new HTTPThrottle(httpThrottle.Type, httpThrottle.KBPS);
					}
				}

				byte[] requestBytes = new byte[BUFSIZE];
				long readThusFar = 0;
				while (readThusFar < length) {
					long readThisTime = length - readThusFar;
					if (readThisTime > BUFSIZE) {
						readThisTime = BUFSIZE;
					}
					bool flushStream = false;

					// Fixed throttling caps each chunk at a tenth of a second of data: KBPS 500
					// gives 500,000 bytes per second and chunks of at most 50,000 bytes, each
					// flushed after writing.
					if (httpThrottle != null && httpThrottle.Type == HTTPThrottleType.Fixed && httpThrottle.KBPS > 0) {
						int threadCount = httpThrottle.ThreadCount;
						if (threadCount < 1) {
							threadCount = 1;
						}
						double kbpsPerThread = (double)httpThrottle.KBPS / threadCount;
						long maxBytesToPutOnStreamPerSec = (long)(kbpsPerThread * 1000.0);
						long maxBytesToPutOnStreamPerTick = maxBytesToPutOnStreamPerSec / 10;
						if (readThisTime > maxBytesToPutOnStreamPerTick) {
							readThisTime = maxBytesToPutOnStreamPerTick;
							flushStream = true;
						}
						// timeOfLastTick keeps its value from before the loop, so from the second
						// chunk on elapsedSeconds is 0 and the wait equals the previous chunk's
						// time at the per-thread rate: 50,000 bytes at 500,000 bytes per second
						// sleeps 100 ms.
						if (elapsedSecondsOfLastTick != 0) {
							double elapsedSeconds = timeOfLastTick - elapsedSecondsOfLastTick;
							double secondsTakenByWriteOfLastTick = byteCountOfLastTick / (kbpsPerThread * 1000.0);
							if (secondsTakenByWriteOfLastTick > elapsedSeconds) {
								int millisecondsToWait = (int)(((secondsTakenByWriteOfLastTick - elapsedSeconds) * 1000.0));
								if (millisecondsToWait > 0) {
									Thread.Sleep(millisecondsToWait);
									flushStream = true;
								}
							}
						}
					}
					elapsedSecondsOfLastTick = timeOfLastTick;
					// Records the planned chunk size, which the next pass uses to compute its
					// wait.
					byteCountOfLastTick = (int)readThisTime;

					int bytesRead = theRequestBody.Read(requestBytes, 0, (int)readThisTime);
					// A body stream that ends before length bytes past offset fails the request
					// rather than sending a short body.
					if (bytesRead <= 0) {
						error = new FError(HTTPConnection.GetErrorDomain(), -1, "unexpected EOF reading HTTP request body");
						return false;
					}
					stream.Write(requestBytes, 0, bytesRead);
					readThusFar += bytesRead;

					if (flushStream) {
						stream.Flush();
					}

					// Reports each written chunk; a false return stops the upload and is passed up
					// as failure.
					if (!theDTD.DataTransferDidUploadBytes(bytesRead, ref error)) {
						return false;
					}
				}
			}
			// Flushes once more after either path so bytes held by the stream are pushed out
			// before returning.
			stream.Flush();
			return true;
		}

		private bool ReadResponse(MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error) {
			HttpWebResponse response = null;
			try {
				response = (HttpWebResponse)webRequest.GetResponse();
			} catch (WebException ex) {
				response = (HttpWebResponse)ex.Response;

				// Setting the Status of a request from another thread can cause the request
				// to abort with a non-null Response but a null GetResponseStream.
				if (response == null) {
					error = new FError(GetErrorDomain(), -1, uri.ToString() + ": " + ex.Message);
					return false;
				}
			}

			bool successful = true;
			using (response) {
				responseCode = (int)response.StatusCode;
				foreach (string key in response.Headers.Keys) {
					// responseHeaders is filled with Add, so a key already present from an earlier
					// call throws, which ExecuteRequest turns into an FError.
					responseHeaders.Add(key, response.Headers[key]);
				}

				// HEAD responses have no body to read, so the buffer stays empty.
				if (!RequestMethod.Equals("HEAD")) {
					long contentLength = response.ContentLength;
					long totalRead = 0;
					using (Stream responseStream = response.GetResponseStream()) {
						byte[] responseBytes = new byte[BUFSIZE];
						int bytesRead;
						// ContentLength is -1 when the server gives none; the loop then reads
						// until EOF.
						while (totalRead < contentLength || contentLength < 0) {
							bytesRead = responseStream.Read(responseBytes, 0, responseBytes.Length);
							if (bytesRead == 0) {
								// EOF
								break;
							}
							totalRead += bytesRead;
							theOutBuffer.Write(responseBytes, 0, bytesRead);
						}
					}
					// A body that ends early fails with ERROR_INCOMPLETE_HTTP_RESPONSE, for
					// example expected 1000 bytes but received 600 bytes, while the bytes read
					// stay in the buffer.
					if (contentLength >= 0 && totalRead < contentLength) {
						error = new FError(HTTPConnection.GetErrorDomain(), FError.ERROR_INCOMPLETE_HTTP_RESPONSE, "expected " + contentLength + " bytes but received " + totalRead + " bytes");
						successful = false;
					}
				}
			}
			return successful;
		}
	}
}
