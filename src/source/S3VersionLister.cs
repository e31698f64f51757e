/*
 * Lists the versions and delete markers under one S3 prefix and collapses each name's history into
 * a single Item, dropping names whose newest entry is a delete marker unless deleted items are
 * requested. GetItemsByName splits the path into a bucket and an escaped prefix, then calls
 * GetNextPage until the service reports no truncation. Each page updates the shared _isTruncated,
 * _keyMarker and _versionIdMarker fields that the next query carries. Within a page, versions and
 * delete markers are grouped by last path component, ordered by last-modified time, and merged so
 * that the earliest entry gathers every version id while taking on the newest entry's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Selrinor
{
	public class S3VersionLister
	{
		// theHost does not include path or port
		// thePath includes the first object name component, which is the bucket name
		// theDelimiter may be null
		public S3VersionLister(S3AuthorizationProvider theSAP, string theHost, long? thePort, bool theUseSSL, string thePath, string theDelimiter, bool theUsePathStyle)
		{
			this._sap = theSAP;
			this._host = theHost;
			this._port = thePort;
			this._useSSL = theUseSSL;
			this._path = thePath;
			this._delimiter = theDelimiter;
			this._usePathStyle = theUsePathStyle;
			// Starts true so that the first loop sends one request; like the markers, it is never
			// reset, so an instance serves one listing.
			this._isTruncated = true;
		}

		// GetItemsByName returns Dictionary<string, Item>
		public Dictionary<string, Item> GetItemsByName(bool theIncludeDeletedItems, OpDelegate theOD, ref FError error)
		{
			if (!_path.StartsWith("/"))
			{
				error = new FError(S3Service.GetErrorDomain(), -1, "path must start with '/'");
				return null;
			}
			
			// object name will be something like "/bucket-name/object-path", so split into components
			string pathWithoutSlash = _path.Substring(1);
			int firstSlash = pathWithoutSlash.IndexOf('/');
			if (firstSlash < 0)
			{
				error = new FError(S3Service.GetErrorDomain(), -1, "path must contain S3 bucket name plus object path");
				return null;
			}
			this._s3BucketName = pathWithoutSlash.Substring(0, firstSlash);
			this._s3Path = "/" + _s3BucketName + "/";
			// With _path "/b/photos/", the bucket is "b" and the prefix sent is "photos%2F".
			this._escapedS3ObjectPathPrefix = Uri.EscapeDataString(pathWithoutSlash.Substring(firstSlash + 1));
			
			Dictionary<string, Item> ret = new Dictionary<string, Item>();
			while (_isTruncated)
			{
				Dictionary<string, Item> page = GetNextPage(theOD, ref error);
				if (page == null)
				{
					ret = null;
					break;
				}
				foreach (Item item in page.Values)
				{
					// A name already filled from an earlier page is kept, and a later page's
					// merged entry for that name is dropped, so version ids split across pages are
					// not joined.
					if (!ret.ContainsKey(item.Name))
					{
						ret.Add(item.Name, item);
					}
				}
			}
			if (ret != null && !theIncludeDeletedItems)
			{
				// The values are copied first because removing from a dictionary while enumerating
				// it throws.
				foreach (Item item in new List<Item>(ret.Values))
				{
					if (item.IsDeleted)
					{
						ret.Remove(item.Name);
					}
				}
			}
			return ret;
		}
		
		// returns Dictionary<string, Item>
		private Dictionary<string, Item> GetNextPage(OpDelegate theOD, ref FError error)
		{
			StringBuilder queryStringSB = new StringBuilder();
			// The bare "versions" parameter selects the version listing rather than the plain
			// object listing.
			queryStringSB.Append("versions");
			queryStringSB.Append("&prefix=");
			queryStringSB.Append(_escapedS3ObjectPathPrefix);
			if (_delimiter != null)
			{
				queryStringSB.Append("&delimiter=");
				queryStringSB.Append(Uri.EscapeDataString(_delimiter));
			}
			// Both markers come from the previous reply's NextKeyMarker and NextVersionIdMarker
			// and are absent on the first request.
			if (_keyMarker != null)
			{
				queryStringSB.Append("&key-marker=");
				queryStringSB.Append(Uri.EscapeDataString(_keyMarker));
			}
			if (_versionIdMarker != null)
			{
				queryStringSB.Append("&version-id-marker=");
				queryStringSB.Append(Uri.EscapeDataString(_versionIdMarker));
			}
			queryStringSB.Append("&max-keys=500");
			
			string host = _host;
			string path = "/" + _s3BucketName + "/";
			if (!_usePathStyle)
			{
				host = _s3BucketName + "." + _host;
				path = "/";
			}
			
			S3Request s3r = S3Request.New("GET", host, _port, _useSSL, path, queryStringSB.ToString(), _sap, null, ref error);
			if (s3r == null)
			{
				return null;
			}
			
			// Execute request, get body in memory.
			using (MemoryStream bodyStream = new MemoryStream())
			{
				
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
				
				XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
				nsmgr.AddNamespace("a", "http://s3.amazonaws.com/doc/2006-03-01/");
				XmlNodeList isTruncatedNodeList = doc.SelectNodes("//a:ListVersionsResult/a:IsTruncated", nsmgr);
				if (isTruncatedNodeList.Count == 0)
				{
					_isTruncated = false;
				}
				else
				{
					_isTruncated = isTruncatedNodeList.Item(0).InnerText.Equals("true");
				}
				
				XmlNodeList nextKeyMarkerList = doc.SelectNodes("//a:ListVersionsResult/a:NextKeyMarker", nsmgr);
				if (nextKeyMarkerList.Count > 0)
				{
					// _keyMarker keeps its old value when a reply has no NextKeyMarker, while
					// _versionIdMarker is cleared on every page.
					_keyMarker = nextKeyMarkerList[0].InnerText;
				}
				XmlNodeList nextVersionIdMarkerList = doc.SelectNodes("//a:ListVersionsResult/a:NextVersionIdMarker", nsmgr);
				_versionIdMarker = null;
				if (nextVersionIdMarkerList.Count > 0)
				{
					_versionIdMarker = nextVersionIdMarkerList[0].InnerText;
				}
				
				Dictionary<string, Item> ret = new Dictionary<string, Item>();
				// Common prefixes become directory entries; a merged file entry with the same name
				// later in this page overwrites one.
				foreach (XmlNode commonPrefixNode in doc.SelectNodes("//a:ListVersionsResult/a:CommonPrefixes/a:Prefix", nsmgr))
				{
					string commonPrefix = commonPrefixNode.InnerText;
					
					// strip the trailing delimiter
					commonPrefix = commonPrefix.Substring(0, commonPrefix.Length - 1);
					
					
					Item item = new Item();
					item.Name = Strings.GetLastPathComponent(commonPrefix);
					item.IsDirectory = true;
					ret[item.Name] = item;
				}
				
				XmlNodeList versionNodes = doc.SelectNodes("//a:ListVersionsResult/a:Version", nsmgr);
				
				Dictionary<string, List<Item>> nameToItemsDictionary = new Dictionary<string, List<Item>>();
				foreach (XmlNode versionNode in versionNodes)
				{
					Item item = new Item();
					item.IsDirectory = false;
					
					string key = versionNode["Key"].InnerText;
					string objectName = "/" + this._s3BucketName + "/" + key;
					// Items are named by the last component of "/bucket/key", so keys in different
					// folders with the same leaf name fall into one group.
					item.Name = Strings.GetLastPathComponent(objectName);
					
					string lastModified = versionNode["LastModified"].InnerText;
					DateTime lastModifiedUTC = DateTime.UtcNow;
					if (!RFC822.DateFromString(lastModified, ref lastModifiedUTC, ref error))
					{
						return null;
					}
					item.FileLastModifiedUtc = lastModifiedUTC;
					
					long size = Convert.ToInt64(versionNode["Size"].InnerText);
					item.FileSize = (ulong)size;
					
					string storageClass = "STANDARD";
					if (versionNode["StorageClass"] != null)
					{
						storageClass = versionNode["StorageClass"].InnerText;
					}
					item.StorageClass = storageClass;
					
					string etag = versionNode["ETag"].InnerText;
					if (etag != null)
					{
						// strip off surrounding quote marks
						if (etag.StartsWith("\"") && etag.EndsWith("\""))
						{
							etag = etag.Substring(1, etag.Length - 2);
						}
						
						// The etag, when not created by multipart upload, equals the MD5 of the object.
						item.Checksum = "md5:" + etag;
					}
					
					if (versionNode["VersionId"] != null)
					{
						string versionId = versionNode["VersionId"].InnerText;
						// A VersionId with the text "null" counts as no id and leaves VersionIds
						// unset.
						if (!versionId.Equals("null"))
						{
							item.VersionIds = versionId;
						}
					}
					
					item.IsDeleted = false;
					if (!nameToItemsDictionary.ContainsKey(item.Name))
					{
						nameToItemsDictionary[item.Name] = new List<Item>();
					}
					nameToItemsDictionary[item.Name].Add(item);
				}
				
				XmlNodeList deleteMarkerNodes = doc.SelectNodes("//a:ListVersionsResult/a:DeleteMarker", nsmgr);
				foreach (XmlNode deleteMarkerNode in deleteMarkerNodes)
				{
					Item item = new Item();
					item.IsDirectory = false;
					
					string key = deleteMarkerNode["Key"].InnerText;
					string objectName = "/" + this._s3BucketName + "/" + key;
					item.Name = Strings.GetLastPathComponent(objectName);

					string lastModified = deleteMarkerNode["LastModified"].InnerText;
					DateTime lastModifiedUTC = DateTime.UtcNow;
					if (!RFC822.DateFromString(lastModified, ref lastModifiedUTC, ref error))
					{
						return null;
					}
					// Delete markers carry no size, storage class or checksum here; only the name,
					// time, id and deleted flag are set.
					string versionId = deleteMarkerNode["VersionId"].InnerText;
					if (!versionId.Equals("null"))
					{
						item.VersionIds = versionId;
					}
					item.FileLastModifiedUtc = lastModifiedUTC;
					item.IsDeleted = true;
					
					if (!nameToItemsDictionary.ContainsKey(item.Name))
					{
						nameToItemsDictionary[item.Name] = new List<Item>();
					}
					
					nameToItemsDictionary[item.Name].Add(item);
				}
				
				foreach (string name in nameToItemsDictionary.Keys)
				{
					List<Item> itemsForName = nameToItemsDictionary[name];
					// Sorted by ascending last-modified time, so the newest entry comes last;
					// List.Sort is not stable, so entries with equal times may land in either
					// order.
					itemsForName.Sort(delegate(Item left, Item right) {
						return left.FileLastModifiedUtc.CompareTo(right.FileLastModifiedUtc);
					});
					Item itemForName = null;
					// For version v1 at time t1, version v2 at t2 and delete marker d at t3, the
					// result is the v1 item with VersionIds "v1 v2 d", IsDeleted true and time t3;
					// its size, storage class and checksum are copied from d, which never had them
					// set.
					foreach (Item version in itemsForName)
					{
						if (itemForName == null)
						{
							itemForName = version;
						}
						else
						{
							// An empty first id is replaced rather than joined, so no leading
							// space appears.
							if (string.IsNullOrEmpty(itemForName.VersionIds))
							{
								itemForName.VersionIds = version.VersionIds;
							}
							else
							{
								itemForName.VersionIds = itemForName.VersionIds + " " + version.VersionIds;
							}
							itemForName.IsDeleted = version.IsDeleted;
							itemForName.FileLastModifiedUtc = version.FileLastModifiedUtc;
							itemForName.FileSize = version.FileSize;
							itemForName.StorageClass = version.StorageClass;
							itemForName.Checksum = version.Checksum;
						}
					}
					// Each group is stored under its shared name and replaces any directory entry
					// of that name from this page.
					ret[itemForName.Name] = itemForName;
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

		private S3AuthorizationProvider _sap;
		private string _s3BucketName;
		private string _s3Path;
		private string _escapedS3ObjectPathPrefix;

		private bool _isTruncated;
		private string _keyMarker;
		private string _versionIdMarker;
	}
}
