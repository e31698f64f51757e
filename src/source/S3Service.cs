/*
 * Wraps an S3 endpoint for listing a directory with its versions and deleting single objects. Both
 * operations take path-style paths whose first segment is the bucket. When path-style addressing
 * is off, RemoveFile moves that bucket into the host name before building a signed DELETE with
 * S3Request. Listing is handed to S3VersionLister with '/' as the delimiter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using Selrinor;

namespace Selrinor
{
	public class S3Service : IDisposable
	{
		public static string GetErrorDomain()
		{
			return S3ServiceConstants.ErrorDomain;
		}
		
		public S3Service(S3AuthorizationProvider theSAP, string theHost, long? thePort, bool theUseSSL, bool theUsePathStyle)
		{
			_sap = theSAP;
			_host = theHost;
			_port = thePort;
			_useSSL = theUseSSL;
			_usePathStyle = theUsePathStyle;
		}
		
		// returns Dictionary<string, Item>
		public Dictionary<string, Item> GetItemsByName(string theDirectoryPath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error)
		{
			if (theDirectoryPath.Equals("/"))
			{
				error = new FError(S3Service.GetErrorDomain(), -1, "not supported");
				return null;
			}
			// The lister always gets a prefix ending in '/', so 'a/b' and 'a/b/' list the same
			// directory.
			if (!theDirectoryPath.EndsWith("/"))
			{
				theDirectoryPath = theDirectoryPath + "/";
			}
			S3VersionLister lister = new S3VersionLister(_sap, this._host, this._port, this._useSSL, theDirectoryPath, "/", this._usePathStyle);
			return lister.GetItemsByName(theIncludeDeletedItems, theOD, ref error);
		}

		// Only removes unversioned files. Does not remove a "delete marker".
		public bool RemoveFile(string thePath, OpDelegate theOD, ref FError error)
		{
			return RemoveFile(thePath, null, theOD, ref error);
		}
		public bool RemoveFile(string thePath, string theVersionId, OpDelegate theOD, ref FError error)
		{
			if (!thePath.StartsWith("/"))
			{
				error = new FError(S3Service.GetErrorDomain(), -1, "path must start with '/'");
				return false;
			}
			
			string host = _host;
			string path = thePath;
			if (!_usePathStyle)
			{
				if (!SplitPath(thePath, ref host, ref path, ref error))
				{
					return false;
				}
			}

			string queryString = null;
			// Without a version id the query string stays null and the DELETE targets the object
			// itself.
			if (theVersionId != null)
			{
				queryString = "versionId=" + HttpUtility.UrlEncode(theVersionId);
			}

			S3Request s3r = S3Request.New("DELETE", host, _port, _useSSL, path, queryString, _sap, null, ref error);
			if (s3r == null)
			{
				return false;
			}
			// Execute is given an in-memory stream that is disposed as soon as it returns.
			using (MemoryStream bodyStream = new MemoryStream())
			{
				return s3r.Execute(null, 0, 0, bodyStream, null, theOD, ref error);
			}
		}

		private bool SplitPath(string thePathStylePath, ref string outHost, ref string outPath, ref FError error)
		{
			// Example: '/photos/a/b.jpg' with host s3.amazonaws.com gives host
			// 'photos.s3.amazonaws.com' and path '/a/b.jpg'; '/photos' alone fails because a
			// second '/' is required.
			Regex regex = new Regex("^/([^/]+)(/.*)$");
			Match match = regex.Match(thePathStylePath);
			if (!match.Success)
			{
				error = new FError(S3Service.GetErrorDomain(), -1, "invalid path-style path: " + thePathStylePath);
				return false;
			}
			string bucket = match.Groups[1].Value;
			outHost = bucket + "." + _host;
			outPath = match.Groups[2].Value;
			return true;
		}

		#region IDisposable overrides
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// Empty hook that subclasses may override to release resources.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
		}
		#endregion
		
		private S3AuthorizationProvider _sap;
		private string _host;
		private long? _port;
		private bool _useSSL;
		private bool _usePathStyle;

	}
}
