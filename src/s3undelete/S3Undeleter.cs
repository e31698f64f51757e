/*
 * Lists, or removes versions of, deleted S3 objects under one directory, driven by three
 * command-line arguments. UndeleteWithArgs checks the arguments and credentials, builds a
 * path-style S3Service, then calls PrintDir, which walks the tree recursively using listings that
 * include deleted items. The _undelete and _count fields carry the mode and the running total into
 * every recursive call, and the total is printed after the walk ends.
 */
using System;

namespace Selrinor
{
	public class S3Undeleter
	{
		public string GetErrorDomain()
		{
			return "S3UndeleterErrorDomain";
		}
		
		public bool UndeleteWithArgs(string[] theArgs, ref FError error)
		{
			// Exactly three arguments are required; checking Length first keeps theArgs[0] from
			// being read on an empty array.
			if (theArgs.Length != 3
				|| (!theArgs[0].Equals("list") && !theArgs[0].Equals("undelete")))
			{
				error = new FError(GetErrorDomain(), -1, "usage: s3undelete list|undelete region endpoint[/path/to/directory]");
				return false;
			}
			try
			{
				string verb = theArgs[0];
				_undelete = verb.Equals("undelete");
				string region = theArgs[1];
				
				// The endpoint's path names the directory to walk; GetItemsByName rejects '/', so
				// an endpoint with no path fails there.
				Uri endpointUri = new Uri(theArgs[2]);
				string path = endpointUri.AbsolutePath;
				if (path.Equals(""))
				{
					path = "/";
				}
				
				string accessKeyID = Environment.GetEnvironmentVariable("AWS_ACCESS_KEY");
				if (accessKeyID == null)
				{
					error = new FError(GetErrorDomain(), -1, "missing AWS_ACCESS_KEY environment variable");
					return false;
				}
				string secretAccessKey = Environment.GetEnvironmentVariable("AWS_SECRET_KEY");
				if (secretAccessKey == null)
				{
					error = new FError(GetErrorDomain(), -1, "missing AWS_SECRET_KEY environment variable");
					return false;
				}
				
				SignatureV4AuthorizationProvider sap = new SignatureV4AuthorizationProvider(accessKeyID, secretAccessKey, region);
				_s3 = new S3Service(sap, endpointUri.Host, endpointUri.Port, endpointUri.Scheme.Equals("https"), true);
				if (!PrintDir(path, ref error))
				{
					return false;
				}
				if (_undelete)
				{
					Console.WriteLine("delete markers removed: " + _count);
				}
				else
				{
					Console.WriteLine("undeleted objects found: " + _count);
				}
				return true;
			}
			catch (Exception e)
			{
				error = new FError(GetErrorDomain(), -1, e.Message);
				return false;
			}
		}
		
		private bool PrintDir(string thePath, ref FError error)
		{
			var dict = _s3.GetItemsByName(thePath, true, null, ref error);
			if (dict == null)
			{
				return false;
			}
			foreach (Item item in dict.Values)
			{
				string itemPath = Strings.GetStringByAppendingPathComponent(thePath, item.Name);
				if (item.IsDirectory)
				{
					// A failure anywhere stops the whole walk, and error already holds what the
					// failing call set.
					if (!PrintDir(itemPath, ref error))
					{
						return false;
					}
				}
				else if (item.IsDeleted)
				{
					if (_undelete)
					{
						// Deletes the version whose id comes last in the space-separated
						// VersionIds string; deleted items are counted in both modes.
						string[] versionIds = item.VersionIds.Split(new char[]{' '});
						string versionId = versionIds[versionIds.Length - 1];
						if (!_s3.RemoveFile(itemPath, versionId, null, ref error))
						{
							return false;
						}
						Console.WriteLine("undeleted " + itemPath);
					}
					else
					{
						Console.WriteLine(itemPath);
					}
					_count++;
				}
			}
			return true;
		}
		
		private S3Service _s3;
		private bool _undelete;
		private long _count;
	}
}
