/*
 * Reads one format-5 bucket's backup history from a storage location. HeadBlobKey reads the ref
 * file. Commit and Tree both go through TreesObjectData, which looks the SHA-1 up in the trees
 * pack set's index entries and reads that byte range from the pack, falling back to a loose object
 * only on ObjectNotFound. DecryptedAndInflated then decrypts with the bucket's encryptor and
 * inflates according to the key's compression type. Index entries are loaded once per pack set
 * name under _lock, through CachedIndexData, which Arq5CacheJobManager also uses to fill the same
 * local cache. Glacier lookups use a GlacierPackSet built once, after any indexes not yet recorded
 * are inserted into its local database.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// Reads one format-5 bucket of a computer folder: the head commit key, commits and trees
    /// (packed in the "&lt;bucket&gt;-trees" pack set or stored loose under "objects"), and the pack
    /// index entries of packed trees and blobs, laid out as Arq5TreeLoader expects them
    /// ("/&lt;computer&gt;/packsets/&lt;bucket&gt;-trees/&lt;packSHA1&gt;.pack"). Objects are decrypted with the
    /// computer's Arq5ObjectEncryptor and inflated as their key says.
    /// </summary>
    public class Arq5Repo {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // Each packed object begins with two empty strings (mime type and name) and its 8-byte
        // length: 10 bytes before the data, as Arq5TreeLoader also counts.
        private const long PACKED_OBJECT_HEADER_LENGTH = 10;

        private StorageLocation _storageLocation;
        private StorageLocationFS _slfs;
        private Arq5ObjectEncryptor _objectEncryptor;
        private Arq5Bucket _bucket;
        private readonly object _lock = new object();
        /// <summary>
        /// Keyed by pack set name, such as "&lt;bucket&gt;-trees". Once loaded, a set is kept for
        /// the life of this repo and is not refreshed.
        /// </summary>
        private Dictionary<string, Dictionary<string, PackIndexEntry>> _packIndexEntriesByPackSetName = new Dictionary<string, Dictionary<string, PackIndexEntry>>();
        /// <summary>
        /// Built on the first Glacier lookup and reused after that.
        /// </summary>
        private GlacierPackSet _glacierPackSet;

        public static string GetErrorDomain() {
            return "Arq5RepoErrorDomain";
        }

        public static Arq5Repo New(StorageLocation theStorageLocation, StorageLocationFS theSLFS, Arq5ObjectEncryptor theObjectEncryptor, Arq5Bucket theBucket, OpDelegate theOD, ref FError error) {
            // Both are needed by every read, so a repo is refused without them (error code -1).
            if (theObjectEncryptor == null || theBucket == null) {
                error = new FError(GetErrorDomain(), -1, "no object encryptor or bucket for Arq 5 repo");
                return null;
            }
            Arq5Repo ret = new Arq5Repo();
            ret._storageLocation = theStorageLocation;
            ret._slfs = theSLFS;
            ret._objectEncryptor = theObjectEncryptor;
            ret._bucket = theBucket;
            return ret;
        }

        public Arq5Bucket Bucket {
            get {
                return _bucket;
            }
        }

        private string ComputerUUID {
            get {
                return _bucket.ComputerUUID;
            }
        }

        /// <summary>
        /// The newest commit's key, from refs/heads/master: its SHA-1, followed by "Y" when the
        /// commit was encrypted with the stretched key. Error code -2 when the bucket has no head.
        /// </summary>
        public BlobKey HeadBlobKey(OpDelegate theOD, ref FError error) {
            // For computer "C" and bucket "B", the path is "/C/bucketdata/B/refs/heads/master".
            string relativePath = "/" + ComputerUUID + "/bucketdata/" + _bucket.BucketUUID + "/refs/heads/master";
            byte[] data = _slfs.ContentsOfFileAtRelativePath(relativePath, null, theOD, ref error);
            if (data == null) {
                return null;
            }
            // After trimming, 40 characters plus "Y" mean stretched; 40 characters plus anything
            // else mean not stretched, and only the first 40 are kept. Anything shorter than 40
            // fails the length check below.
            string text = Encoding.UTF8.GetString(data).Trim();
            bool stretched = false;
            if (text.Length > 40) {
                stretched = text.Substring(40).Equals("Y");
                text = text.Substring(0, 40);
            }
            if (text.Length != 40) {
                error = new FError(GetErrorDomain(), -1, "invalid head commit SHA1 in " + relativePath);
                return null;
            }
            // The head key is built with no compression, so its commit is returned after
            // decryption without inflating.
            return BlobKey.New(text, Arq5StorageType.S3, stretched, BlobKeyCompressionType.BlobKeyCompressionNone, ref error);
        }

        public Arq5Commit Commit(BlobKey theBlobKey, OpDelegate theOD, ref FError error) {
            byte[] data = TreesObjectData(theBlobKey, "commit", theOD, ref error);
            if (data == null) {
                return null;
            }
            using (MemoryStream stream = new MemoryStream(data)) {
                return Arq5Commit.New(stream, ref error);
            }
        }

        /// <summary>
        /// Error code -2 when the tree is in no pack and not stored loose.
        /// </summary>
        public Arq5Tree Tree(BlobKey theBlobKey, OpDelegate theOD, ref FError error) {
            byte[] data = TreesObjectData(theBlobKey, "tree", theOD, ref error);
            if (data == null) {
                return null;
            }
            return Arq5Tree.New(data, ref error);
        }

        /// <summary>
        /// Tree packs are never under the "/glacier" prefix, whatever the bucket's storage type.
        /// </summary>
        public PackIndexEntry PackIndexEntryForPackedTreeWithSHA1(string theSHA1, ref FError error) {
            return PackIndexEntryForSHA1(theSHA1, "/" + ComputerUUID + "/packsets/" + _bucket.BucketUUID + "-trees", _bucket.BucketUUID + "-trees", ref error);
        }

        public PackIndexEntry PackIndexEntryForPackedBlobWithSHA1(string theSHA1, ref FError error) {
            // Blob packs of a Glacier bucket live under "/glacier", so "B-blobs" for computer "C"
            // is read from "/glacier/C/packsets/B-blobs".
            string prefix = _bucket.StorageType == Arq5StorageType.S3Glacier ? "/glacier" : "";
            return PackIndexEntryForSHA1(theSHA1, prefix + "/" + ComputerUUID + "/packsets/" + _bucket.BucketUUID + "-blobs", _bucket.BucketUUID + "-blobs", ref error);
        }

        public GlacierPackIndexEntry GlacierPackIndexEntryForPackedSHA1(string theSHA1, ref FError error) {
            // Both Glacier lookups share one lazily built set. If building fails, the field stays
            // null and the next call tries again.
            GlacierPackSet glacierPackSet = LoadedGlacierPackSet(ref error);
            if (glacierPackSet == null) {
                return null;
            }
            return glacierPackSet.GlacierPackIndexEntryForSHA1(theSHA1, ref error);
        }

        public long? SizeOfGlacierPackWithArchiveId(string theArchiveId, ref FError error) {
            GlacierPackSet glacierPackSet = LoadedGlacierPackSet(ref error);
            if (glacierPackSet == null) {
                return null;
            }
            return glacierPackSet.SizeOfGlacierPackWithArchiveId(theArchiveId, ref error);
        }

        private Arq5Repo() {
        }

        /// <summary>
        /// Commits and trees: packed in the trees pack set, otherwise a loose object.
        /// </summary>
        private byte[] TreesObjectData(BlobKey theBlobKey, string theDescription, OpDelegate theOD, ref FError error) {
            // This text names the object in decryption and inflation errors, for example "tree
            // <sha1>".
            string description = theDescription + " " + theBlobKey.SHA1;
            FError myError = null;
            byte[] encrypted = null;
            string packDir = "/" + ComputerUUID + "/packsets/" + _bucket.BucketUUID + "-trees";
            // A separate error variable keeps a not-found result from being reported when the
            // loose-object fallback then succeeds.
            PackIndexEntry pie = PackIndexEntryForSHA1(theBlobKey.SHA1, packDir, _bucket.BucketUUID + "-trees", ref myError);
            if (pie != null) {
                string packPath = packDir + "/" + pie.PackId.PackSHA1 + ".pack";
                // The read skips the 10-byte header. An entry at offset 100 with a DataLength of
                // 50 reads bytes 110 through 159 of the pack.
                encrypted = _slfs.ContentsOfRange(pie.Offset + PACKED_OBJECT_HEADER_LENGTH, pie.DataLength, packPath, null, theOD, ref error);
            }
            else {
                // Only ObjectNotFound falls back to a loose object; a failure while loading the
                // index is returned as it is.
                if (myError.Code != FErrorCode.ObjectNotFound) {
                    error = myError;
                    return null;
                }
                encrypted = _slfs.ContentsOfFileAtRelativePath("/" + ComputerUUID + "/objects/" + theBlobKey.SHA1, null, theOD, ref error);
            }
            if (encrypted == null) {
                return null;
            }
            return DecryptedAndInflated(encrypted, theBlobKey, description, ref error);
        }

        private byte[] DecryptedAndInflated(byte[] theEncrypted, BlobKey theBlobKey, string theDescription, ref FError error) {
            using (MemoryStream inStream = new MemoryStream(theEncrypted))
            using (MemoryStream decrypted = new MemoryStream()) {
                // The whole buffer is decrypted, using the stretched key when the blob key says
                // so.
                if (!_objectEncryptor.DecryptObjectIntoBuffer(inStream, theDescription, 0, theEncrypted.Length, theBlobKey.StretchEncryptionKey, decrypted, ref error)) {
                    return null;
                }
                switch (theBlobKey.CompressionType) {
                    case BlobKeyCompressionType.BlobKeyCompressionGzip: {
                        // Writing left the position at the end, so the stream is rewound before
                        // the inflater reads it.
                        decrypted.Position = 0;
                        using (MemoryStream inflated = new MemoryStream()) {
                            if (!Streams.GzipInflate(decrypted, theDescription, inflated, "inflated " + theDescription, ref error)) {
                                return null;
                            }
                            return inflated.ToArray();
                        }
                    }
                    case BlobKeyCompressionType.BlobKeyCompressionLZ4: {
                        decrypted.Position = 0;
                        using (MemoryStream inflated = new MemoryStream()) {
                            if (!Streams.LZ4Inflate(decrypted, inflated, ref error)) {
                                return null;
                            }
                            return inflated.ToArray();
                        }
                    }
                    // Uncompressed keys, and any other compression value, return the decrypted
                    // bytes as they are.
                    default:
                        return decrypted.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads every index of the pack set folder once and keeps its entries. Error code -2 when
        /// no index holds the SHA-1.
        /// </summary>
        private PackIndexEntry PackIndexEntryForSHA1(string theSHA1, string thePackSetDir, string thePackSetName, ref FError error) {
            // The lock is held through the whole load, so concurrent first lookups of a pack set
            // read its indexes only once. Other lookups wait meanwhile, even for sets that are
            // already loaded.
            Dictionary<string, PackIndexEntry> entries = null;
            lock (_lock) {
                if (!_packIndexEntriesByPackSetName.TryGetValue(thePackSetName, out entries)) {
                    entries = LoadPackIndexEntries(thePackSetDir, thePackSetName, ref error);
                    // A failed load is not stored, so the next lookup tries again.
                    if (entries == null) {
                        return null;
                    }
                    _packIndexEntriesByPackSetName[thePackSetName] = entries;
                }
            }
            PackIndexEntry ret = null;
            if (!entries.TryGetValue(theSHA1, out ret)) {
                error = new FError(GetErrorDomain(), FErrorCode.ObjectNotFound, "object " + theSHA1 + " not found in pack set " + thePackSetName);
                return null;
            }
            return ret;
        }

        private Dictionary<string, PackIndexEntry> LoadPackIndexEntries(string thePackSetDir, string thePackSetName, ref FError error) {
            Dictionary<string, PackIndexEntry> ret = new Dictionary<string, PackIndexEntry>();
            FError myError = null;
            Dictionary<string, Item> itemsByName = _slfs.ItemsByName(thePackSetDir, null, ref myError);
            if (itemsByName == null) {
                if (myError.Code != FErrorCode.ObjectNotFound) {
                    error = myError;
                    return null;
                }
                return ret;
            }
            foreach (string name in itemsByName.Keys) {
                if (!name.EndsWith(".index")) {
                    continue;
                }
                // The pack id is the index name without ".index": "abc.index" gives "abc".
                string packSHA1 = name.Substring(0, name.Length - ".index".Length);
                // A null OpDelegate means these downloads are not polled for cancellation.
                byte[] indexData = CachedIndexData(_slfs, thePackSetDir + "/" + name, thePackSetName, name, null, ref error);
                if (indexData == null) {
                    return null;
                }
                List<PackIndexEntry> pies = new PackIndex(new PackId(thePackSetName, packSHA1), indexData).PackIndexEntries(ref error);
                if (pies == null) {
                    return null;
                }
                foreach (PackIndexEntry pie in pies) {
                    // If two indexes list the same SHA-1, the one enumerated later replaces the
                    // earlier entry.
                    ret[pie.ObjectSHA1] = pie;
                }
            }
            log.Debug("loaded " + ret.Count + " pack index entries for " + thePackSetName);
            return ret;
        }

        /// <summary>
        /// Pack indexes are kept in the storage location's local cache
        /// (.../cache.noindex/storageLocations/&lt;id&gt;/arq5/packsets/&lt;pack set&gt;, where the
        /// format-5 settings import also copies them), so each is downloaded once.
        /// </summary>
        public static byte[] CachedIndexData(StorageLocationFS theSLFS, string theRelativePath, string thePackSetName, string theIndexName, OpDelegate theOD, ref FError error) {
            // For storage location id 7 and pack set "B-trees", the file is "<app
            // support>/cache.noindex/storageLocations/7/arq5/packsets/B-trees/<index name>".
            string localPath = FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/storageLocations/" + theSLFS.StorageLocationDbId.ToString()
                + "/arq5/packsets/" + thePackSetName + "/" + theIndexName;
            FError myError = null;
            // A cached copy that cannot be read is logged, and the index is downloaded again as if
            // no copy existed.
            if (FileManager.SharedFileManager.ItemExistsAtPath(localPath)) {
                using (MemoryStream ms = new MemoryStream()) {
                    if (FileManager.SharedFileManager.GetContentsOfFile(localPath, ms, ref myError)) {
                        return ms.ToArray();
                    }
                }
                log.Debug("failed to read cached index " + localPath + ": " + myError.Description);
            }
            // Only a failed download fails the call; later cache-write problems do not.
            byte[] data = theSLFS.ContentsOfFileAtRelativePath(theRelativePath, null, theOD, ref error);
            if (data == null) {
                return null;
            }
            string localDir = Path.GetDirectoryName(localPath);
            if (!FileManager.SharedFileManager.EnsureDirectoryExists(localDir, ref myError)
                || !FileManager.SharedFileManager.WriteDataAtomicallyToFile(localDir, data, "pack index", localPath, ref myError)) {
                // Only a cache: the index was read anyway.
                log.Debug("failed to cache index " + localPath + ": " + myError.Description);
            }
            return data;
        }

        /// <summary>
        /// The Glacier pack set keeps its entries in a local database; indexes of packs not yet in
        /// it are read from "/&lt;computer&gt;/glacierpacksets/&lt;bucket&gt;-glacierblobs" first.
        /// </summary>
        private GlacierPackSet LoadedGlacierPackSet(ref FError error) {
            // The entire build runs under the same lock the pack index lookups use, so the two
            // kinds of lookup wait on each other.
            lock (_lock) {
                if (_glacierPackSet != null) {
                    return _glacierPackSet;
                }
                string suffix = "glacierblobs";
                GlacierPackSetDB db = GlacierPackSetDB.New(_slfs.StorageLocationDbId, _bucket.BucketUUID, suffix, ref error);
                if (db == null) {
                    return null;
                }
                // Pack SHA-1s already in the database are skipped below, so each index is inserted
                // only once across runs that share the database.
                HashSet<string> loaded = db.PackSHA1s(ref error);
                if (loaded == null) {
                    return null;
                }
                string dir = "/" + ComputerUUID + "/glacierpacksets/" + _bucket.BucketUUID + "-" + suffix;
                FError myError = null;
                Dictionary<string, Item> itemsByName = _slfs.ItemsByName(dir, null, ref myError);
                // A missing glacierpacksets folder is not an error; the set is then built from the
                // database alone.
                if (itemsByName == null && myError.Code != FErrorCode.ObjectNotFound) {
                    error = myError;
                    return null;
                }
                if (itemsByName != null) {
                    foreach (string name in itemsByName.Keys) {
                        if (!name.EndsWith(".index")) {
                            continue;
                        }
                        string packSHA1 = name.Substring(0, name.Length - ".index".Length);
                        if (loaded.Contains(packSHA1)) {
                            continue;
                        }
                        // These indexes are downloaded directly, not through CachedIndexData.
                        // Their entries are kept in the database instead.
                        byte[] indexData = _slfs.ContentsOfFileAtRelativePath(dir + "/" + name, null, null, ref error);
                        if (indexData == null) {
                            return null;
                        }
                        GlacierPackIndex gpi = GlacierPackIndex.New(indexData, packSHA1, ref error);
                        if (gpi == null) {
                            return null;
                        }
                        if (!db.InsertGlacierPackIndexEntries(gpi.GlacierPackIndexEntries, null, ref error)) {
                            return null;
                        }
                    }
                }
                // If New fails, the field is set to null and the error is returned, so the next
                // call rebuilds the set, skipping packs that were already inserted.
                _glacierPackSet = GlacierPackSet.New(_slfs, ComputerUUID, _bucket.BucketUUID, suffix, ref error);
                return _glacierPackSet;
            }
        }
    }
}
