/*
 * Lists the objects and folders under one S3 prefix by sending paged GET requests to the bucket
 * and parsing each XML reply into Item records keyed by name. GetItemsByName splits the path into
 * a bucket and an escaped prefix, then calls GetNextPage until the service stops reporting
 * truncation. Each page reads and updates the shared isTruncated and marker fields, so the next
 * request resumes after the last name seen. Requests go through S3Request with the given
 * authorization provider, using either path-style or bucket-in-host addressing. An instance serves
 * one listing: once isTruncated turns false, a further GetItemsByName call sends no request and
 * returns an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Selrinor
{
	public class S3Lister
	{
		// theHost does not include path or port
		// thePath includes the first object name component, which is the bucket name
		// theDelimiter may be null
		public S3Lister(S3AuthorizationProvider theSAP, string theHost, long? thePort, bool theUseSSL, string thePath, string theDelimiter, bool theUsePathStyle)
		{
			sap = theSAP;
			_host = theHost;
			_port = thePort;
			_useSSL = theUseSSL;
			_path = thePath;
			_delimiter = theDelimiter;
			_usePathStyle = theUsePathStyle;
			
			// Starts true so that the first GetItemsByName loop always sends at least one request.
			isTruncated = true;
		}

		// returns Dictionary<string, Item>
		public Dictionary<string, Item> GetItemsByName(OpDelegate theOD, ref FError error)
		{
			if (!_path.StartsWith("/"))
			{
				error = new FError(S3Service.GetErrorDomain(), -1, "path must start with '/'");
				return null;
			}
			
			// object name will be something like "/bucket-name/object-path", so split into components
			string pathWithoutSlash = _path.Substring(1);
			int firstSlash = pathWithoutSlash.IndexOf('/');
			// A path with no second slash, such as "/b", is refused here, so listing a whole
			// bucket needs "/b/" with an empty prefix.
			if (firstSlash < 0)
			{
				error = new FError(S3Service.GetErrorDomain(), -1, "path must contain S3 bucket name plus object path");
				return null;
			}
			// For _path "/b/docs/", the bucket is "b", s3Path is "/b/" and the escaped prefix is
			// "docs%2F", because EscapeDataString also escapes slashes.
			s3BucketName = pathWithoutSlash.Substring(0, firstSlash);
			s3Path = "/" + s3BucketName + "/";
			escapedS3ObjectPathPrefix = Uri.EscapeDataString(pathWithoutSlash.Substring(firstSlash + 1));
			
			Dictionary<string, Item> ret = new Dictionary<string, Item>();
			// A failed page discards everything gathered so far and returns null, with error
			// already set by the callee.
			while (isTruncated)
			{
				List<Item> page = GetNextPage(theOD, ref error);
				if (page == null)
				{
					ret = null;
					break; // error
				}
				foreach (Item item in page)
				{
					// Names are last path components, so when two entries share one, the first
					// seen is kept and later ones are dropped.
					if (!ret.ContainsKey(item.Name))
					{
						ret.Add(item.Name, item);
					}
				}
			}
			return ret;
		}

		private List<Item> GetNextPage(OpDelegate theOD, ref FError error)
		{
			StringBuilder queryStringSB = new StringBuilder();
			queryStringSB.Append("prefix=");
			queryStringSB.Append(escapedS3ObjectPathPrefix);
			if (_delimiter != null)
			{
				queryStringSB.Append("&delimiter=");
				queryStringSB.Append(Uri.EscapeDataString(_delimiter));
			}
			// marker holds "bucket/key" from the previous page; for example "b/docs/a.txt" is sent
			// as marker "docs%2Fa.txt" after the bucket name and its slash are removed.
			if (marker != null)
			{
				// passed marker includes bucket name on the front
				string markerWithoutBucketName = marker.Substring(s3BucketName.Length + 1);
				queryStringSB.Append("&marker=");
				queryStringSB.Append(Uri.EscapeDataString(markerWithoutBucketName));
			}
			// Each request asks for at most 500 keys.
			queryStringSB.Append("&max-keys=500");

			string host = _host;
			string path = "/" + s3BucketName + "/";
			// Bucket b on host h is addressed as host h with path "/b/" in path style, or as host
			// "b.h" with path "/" otherwise.
			if (!_usePathStyle)
			{
				host = s3BucketName + "." + _host;
				path = "/";
			}

			S3Request s3r = S3Request.New("GET", host, _port, _useSSL, path, queryStringSB.ToString(), sap, null, ref error);
			if (s3r == null)
			{
				return null;
			}
			
			// Execute request, get body in memory.
			using (MemoryStream bodyStream = new MemoryStream())
			{
				// Execute retries transient failures itself, so false here means it gave up and
				// error is set.
				if (!s3r.Execute(null, 0, 0, bodyStream, null, theOD, ref error))
				{
					return null;
				}
				
				// Parse as XML document.
				XmlDocument doc = new XmlDocument();
				try
				{
					bodyStream.Position = 0;
					doc.Load(bodyStream);
				}
				catch (Exception exception)
				{
					error = new FError(S3Service.GetErrorDomain(), -1, "error parsing ListObjects XML response: " + exception.Message);
					return null;
				}
				
				// Remember the last object or folder name so the next request starts after it.
				string lastObjectName = null;
				
				List<Item> ret = new List<Item>();
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				nsmgr.AddNamespace("a", "http://s3.amazonaws.com/doc/2006-03-01/");
				XmlNodeList isTruncatedNodeList = doc.SelectNodes("//a:ListBucketResult/a:IsTruncated", nsmgr);
				// A reply without IsTruncated is treated as the final page.
				if (isTruncatedNodeList.Count == 0)
				{
					isTruncated = false;
				}
				else
				{
					isTruncated = isTruncatedNodeList.Item(0).InnerText.Equals("true");
				}

				if (_delimiter != null)
				{
					XmlNodeList commonPrefixNodes = doc.SelectNodes("//a:ListBucketResult/a:CommonPrefixes/a:Prefix", nsmgr);
					foreach (XmlNode commonPrefixNode in commonPrefixNodes)
					{
						string commonPrefix = commonPrefixNode.InnerText;
						// A common prefix becomes the marker candidate with its trailing delimiter
						// kept, for example "/b/docs/sub/".
						lastObjectName = "/" + s3BucketName + "/" + commonPrefix;
						
						// strip the trailing delimiter
						commonPrefix = commonPrefix.Substring(0, commonPrefix.Length - 1);

						Item item = new Item();
						// Removing one trailing character turns "docs/sub/" into "docs/sub" before
						// it is passed to Strings.GetLastPathComponent.
						item.Name = Strings.GetLastPathComponent(commonPrefix);
						item.IsDirectory = true;

						ret.Add(item);
					}
				}
				
				XmlNodeList contentNodes = doc.SelectNodes("//a:ListBucketResult/a:Contents", nsmgr);
				if (contentNodes.Count > 0)
				{
					foreach (XmlNode contentsNode in contentNodes)
					{
						string key = contentsNode["Key"].InnerText;
						// Contents are read after common prefixes, so when a page has objects, the
						// marker comes from its last object key.
						lastObjectName = ("/" + s3BucketName + "/" + key);
						
						string lastModified = contentsNode["LastModified"].InnerText;
						DateTime lastModifiedUTC = DateTime.UtcNow;
						// One unparsable LastModified value fails the whole page and therefore the
						// whole listing.
						if (!RFC822.DateFromString(lastModified, ref lastModifiedUTC, ref error))
						{
							return null;
						}
						string sizeString = contentsNode["Size"].InnerText;
						long size = Convert.ToInt64(sizeString);
						// Objects whose entry has no StorageClass element are recorded as
						// STANDARD.
						string storageClass = "STANDARD";
						if (contentsNode["StorageClass"] != null)
						{
							storageClass = contentsNode["StorageClass"].InnerText;
						}

						Item item = new Item();
						item.IsDirectory = false;
						item.Name = Strings.GetLastPathComponent(key);
						item.FileLastModifiedUtc = lastModifiedUTC;
						item.FileSize = (ulong)size;
						item.StorageClass = storageClass;
						
						string etag = contentsNode["ETag"].InnerText;
						if (etag != null)
						{
							// strip off surrounding quote marks
							if (etag.StartsWith("\"") && etag.EndsWith("\""))
							{
								etag = etag.Substring(1, etag.Length - 2);
							}
							// A quoted ETag "abc" becomes the checksum "md5:abc".
							item.Checksum = "md5:" + etag;
						}

						ret.Add(item);
					}
				}
				
				if (lastObjectName != null)
				{
					// Stored without the leading slash, which matches the bucket-name stripping
					// done when the next query is built.
					marker = lastObjectName.Substring(1); // strip leading "/"
				}

				return ret;
			}
		}
		
		private string _host;
		private long? _port;
		private bool _useSSL;
		private string _path;
		private string _delimiter;
        private bool _usePathStyle;

		private S3AuthorizationProvider sap;
		private string s3BucketName;
		private string s3Path;
		private string escapedS3ObjectPathPrefix;

		private bool isTruncated;
		private string marker;
	}
}
