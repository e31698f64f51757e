/*
 * Plain data record for one stored entry, file or directory, with its size, UTC timestamps,
 * storage class, checksum, version ids and deleted flag; ToString shows only Name.
 */
using System;

namespace Selrinor
{
	public class Item
	{
        public string ItemId { get; set; }
        public string Name { get; set; }
		public bool IsDirectory { get; set; }
		public ulong FileSize { get; set; }
		public DateTime FileLastModifiedUtc { get; set; }
		public DateTime CreatedDateUtc { get; set; }
		public string StorageClass { get; set; }
		public string Checksum { get; set; }
		public string VersionIds { get; set; }
		public bool IsDeleted { get; set; }
		public override string ToString() {
			return "Item (" + this.Name + ")";
		}
	}
}
