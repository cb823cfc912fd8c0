using System;

namespace Selrinor
{
    /// <summary>
    /// One entry of an ItemFS listing: a file or directory on a storage location or local disk.
    /// Providers fill in what they know; the rest keeps its default.
    /// </summary>
    public class Item
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
        public ulong FileSize { get; set; }
        public DateTime FileLastModifiedUtc { get; set; }
        public DateTime CreatedDateUtc { get; set; }
        /// <summary>
        /// The provider's own checksum text (an MD5 hex or ETag, a content hash, ...), or null.
        /// </summary>
        public string Checksum { get; set; }
        /// <summary>
        /// The provider's id for the item, for providers that address items by id.
        /// </summary>
        public string ItemId { get; set; }
        /// <summary>
        /// Space-separated version ids of a versioned object, or null.
        /// </summary>
        public string VersionIds { get; set; }
        public bool IsDeleted { get; set; }
        public string StorageClass { get; set; }
    }
}
