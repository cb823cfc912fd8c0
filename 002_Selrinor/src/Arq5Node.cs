/*
 * Decodes one binary tree entry whose layout depends on the tree version. Fields are read in a
 * fixed order: the folder flag, a missing-items flag from version 18, three compression types, the
 * data blob keys and size, two legacy keys up to version 18, the xattrs and ACL keys, then a fixed
 * block of owner, mode, time and stat fields. New returns the node only when every read succeeds;
 * otherwise the half-read node is dropped and error holds the failing reader's message.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor {
    /// <summary>
    /// One entry of a format-5 tree: a file (its data blob keys) or a folder (its first data blob
    /// key is the key of the subtree). Read with the tree's version, as Arq5Tree reads it.
    /// </summary>
    public class Arq5Node {
        public bool IsTree { get; private set; }
        public bool TreeContainsMissingItems { get; private set; }
        public List<BlobKey> DataBlobKeys { get; private set; }
        public ulong UncompressedDataSize { get; private set; }
        public BlobKey XAttrsBlobKey { get; private set; }
        public ulong XAttrsSize { get; private set; }
        public BlobKey AclBlobKey { get; private set; }
        public int Uid { get; private set; }
        public int Gid { get; private set; }
        public int Mode { get; private set; }
        public long Mtime_sec { get; private set; }
        public long Mtime_nsec { get; private set; }
        public long Flags { get; private set; }
        public int FinderFlags { get; private set; }
        public int ExtendedFinderFlags { get; private set; }
        public string FinderFileType { get; private set; }
        public string FinderFileCreator { get; private set; }
        public bool IsFileExtensionHidden { get; private set; }
        public int St_dev { get; private set; }
        public int St_ino { get; private set; }
        public uint St_nlink { get; private set; }
        public int St_rdev { get; private set; }
        public long Ctime_sec { get; private set; }
        public long Ctime_nsec { get; private set; }
        public long CreateTime_sec { get; private set; }
        public long CreateTime_nsec { get; private set; }
        public long St_blocks { get; private set; }
        public uint St_blksize { get; private set; }

        /// <summary>
        /// The key of the subtree of a folder node; null for a file.
        /// </summary>
        public BlobKey TreeBlobKey {
            get {
                // A folder whose key list is empty also yields null.
                return IsTree && DataBlobKeys.Count > 0 ? DataBlobKeys[0] : null;
            }
        }

        /// <summary>
        /// Returns null with error set on a short or malformed record.
        /// </summary>
        public static Arq5Node New(Stream theStream, int theTreeVersion, ref FError error) {
            // Instances come only from New, so any node a caller receives has been read
            // completely.
            Arq5Node ret = new Arq5Node();
            if (!ret.Read(theStream, theTreeVersion, ref error)) {
                return null;
            }
            return ret;
        }

        private Arq5Node() {
        }

        /// <summary>
        /// The order of reads must match the stored layout exactly. Each read advances the stream,
        /// so a skipped or reordered field misaligns everything after it, including the next node
        /// in the same stream.
        /// </summary>
        private bool Read(Stream s, int v, ref FError error) {
            bool isTree = false;
            if (!BooleanIO.Read(ref isTree, s, ref error)) {
                return false;
            }
            IsTree = isTree;
            // At version 17 this flag is absent and stays false; from version 18 one boolean is
            // read.
            if (v >= 18) {
                bool missing = false;
                if (!BooleanIO.Read(ref missing, s, ref error)) {
                    return false;
                }
                TreeContainsMissingItems = missing;
            }
            BlobKeyCompressionType dataCompression = BlobKeyCompressionType.BlobKeyCompressionNone;
            BlobKeyCompressionType xattrsCompression = BlobKeyCompressionType.BlobKeyCompressionNone;
            BlobKeyCompressionType aclCompression = BlobKeyCompressionType.BlobKeyCompressionNone;
            // The three compression types come first, in the order data, xattrs, ACL. Each is then
            // passed to the matching key reads below.
            if (!Arq5Tree.ReadCompressionType(ref dataCompression, s, v, ref error)
                || !Arq5Tree.ReadCompressionType(ref xattrsCompression, s, v, ref error)
                || !Arq5Tree.ReadCompressionType(ref aclCompression, s, v, ref error)) {
                return false;
            }
            uint count = 0;
            // The number of data blob keys, stored as an unsigned 32-bit value; the loop reads
            // exactly that many keys.
            if (!IntegerIO.ReadUInt32(ref count, s, ref error)) {
                return false;
            }
            DataBlobKeys = new List<BlobKey>();
            for (uint i = 0; i < count; i++) {
                BlobKey dataBlobKey = null;
                if (!BlobKeyIO.Read(ref dataBlobKey, s, v, dataCompression, ref error)) {
                    return false;
                }
                // A null key is read but not added, so DataBlobKeys.Count can be smaller than the
                // stored count.
                if (dataBlobKey != null) {
                    DataBlobKeys.Add(dataBlobKey);
                }
            }
            ulong dataSize = 0;
            if (!IntegerIO.ReadUInt64(ref dataSize, s, ref error)) {
                return false;
            }
            UncompressedDataSize = dataSize;
            // The legacy fields are read and thrown away to stay aligned. At version 16 the
            // sequence is string, bool, string, bool; at version 12 it is two strings; from
            // version 19 it is nothing.
            if (v <= 18) {
                // Unused thumbnail and preview keys of older versions.
                for (int i = 0; i < 2; i++) {
                    string unusedSHA1 = null;
                    if (!StringIO.Read(ref unusedSHA1, s, ref error)) {
                        return false;
                    }
                    if (v >= 14) {
                        bool unusedStretched = false;
                        if (!BooleanIO.Read(ref unusedStretched, s, ref error)) {
                            return false;
                        }
                    }
                }
            }
            // The xattrs key, the xattrs size and the ACL key follow in this fixed order, each key
            // using the compression type read earlier.
            BlobKey xattrsBlobKey = null;
            if (!BlobKeyIO.Read(ref xattrsBlobKey, s, v, xattrsCompression, ref error)) {
                return false;
            }
            XAttrsBlobKey = xattrsBlobKey;
            ulong xattrsSize = 0;
            if (!IntegerIO.ReadUInt64(ref xattrsSize, s, ref error)) {
                return false;
            }
            XAttrsSize = xattrsSize;
            BlobKey aclBlobKey = null;
            if (!BlobKeyIO.Read(ref aclBlobKey, s, v, aclCompression, ref error)) {
                return false;
            }
            AclBlobKey = aclBlobKey;

            int uid = 0, gid = 0, mode = 0, finderFlags = 0, extendedFinderFlags = 0, stDev = 0, stIno = 0, stRdev = 0;
            long mtimeSec = 0, mtimeNsec = 0, flags = 0, ctimeSec = 0, ctimeNsec = 0, createSec = 0, createNsec = 0, blocks = 0;
            uint nlink = 0, blksize = 0;
            string finderFileType = null, finderFileCreator = null;
            bool extensionHidden = false;
            // The chained conditions stop at the first failed read, leaving that reader's error.
            // The link count and block size are read as unsigned values through IntegerIO, while
            // the other numbers go through Arq5Tree's helpers.
            if (!Arq5Tree.ReadInt32(ref uid, s, ref error) || !Arq5Tree.ReadInt32(ref gid, s, ref error) || !Arq5Tree.ReadInt32(ref mode, s, ref error)
                || !Arq5Tree.ReadInt64(ref mtimeSec, s, ref error) || !Arq5Tree.ReadInt64(ref mtimeNsec, s, ref error)
                || !Arq5Tree.ReadInt64(ref flags, s, ref error)
                || !Arq5Tree.ReadInt32(ref finderFlags, s, ref error) || !Arq5Tree.ReadInt32(ref extendedFinderFlags, s, ref error)
                || !StringIO.Read(ref finderFileType, s, ref error) || !StringIO.Read(ref finderFileCreator, s, ref error)
                || !BooleanIO.Read(ref extensionHidden, s, ref error)
                || !Arq5Tree.ReadInt32(ref stDev, s, ref error) || !Arq5Tree.ReadInt32(ref stIno, s, ref error)
                || !IntegerIO.ReadUInt32(ref nlink, s, ref error) || !Arq5Tree.ReadInt32(ref stRdev, s, ref error)
                || !Arq5Tree.ReadInt64(ref ctimeSec, s, ref error) || !Arq5Tree.ReadInt64(ref ctimeNsec, s, ref error)
                || !Arq5Tree.ReadInt64(ref createSec, s, ref error) || !Arq5Tree.ReadInt64(ref createNsec, s, ref error)
                || !Arq5Tree.ReadInt64(ref blocks, s, ref error) || !IntegerIO.ReadUInt32(ref blksize, s, ref error)) {
                return false;
            }
            // The properties are set only after the whole block has been read, so a failure in it
            // leaves them at their defaults on the discarded node.
            Uid = uid;
            Gid = gid;
            Mode = mode;
            Mtime_sec = mtimeSec;
            Mtime_nsec = mtimeNsec;
            Flags = flags;
            FinderFlags = finderFlags;
            ExtendedFinderFlags = extendedFinderFlags;
            FinderFileType = finderFileType;
            FinderFileCreator = finderFileCreator;
            IsFileExtensionHidden = extensionHidden;
            St_dev = stDev;
            St_ino = stIno;
            St_nlink = nlink;
            St_rdev = stRdev;
            Ctime_sec = ctimeSec;
            Ctime_nsec = ctimeNsec;
            CreateTime_sec = createSec;
            CreateTime_nsec = createNsec;
            St_blocks = blocks;
            St_blksize = blksize;
            return true;
        }
    }
}
