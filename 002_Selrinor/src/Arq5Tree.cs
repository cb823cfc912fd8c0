/*
 * Parses a decrypted tree record from a byte array into folder metadata and a name-to-node map.
 * New wraps the bytes in a stream, and Read consumes the fields in a fixed order. The version from
 * the header decides which optional fields exist, and the same version is passed on to the blob
 * key and child node readers. Every read stops at the first failure, and New then returns null.
 * ReadCompressionType, ReadInt32 and ReadInt64 are internal static helpers, so other readers in
 * the assembly can call them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Selrinor {
    /// <summary>
    /// A format-5 tree (one folder): its own metadata and its named child nodes. The record
    /// begins with "TreeV" and a three-digit version; like Arq5Commit, the fields present depend
    /// on that version (BlobKeyIO reads the keys with the same version).
    /// </summary>
    public class Arq5Tree {
        /// <summary>
        /// Highest accepted version; "TreeV023" and above are rejected. No lower bound is checked.
        /// </summary>
        private const int MAX_TREE_VERSION = 22;

        public int TreeVersion { get; private set; }
        public BlobKey XattrsBlobKey { get; private set; }
        public ulong XattrsSize { get; private set; }
        public BlobKey AclBlobKey { get; private set; }
        public int Uid { get; private set; }
        public int Gid { get; private set; }
        public int Mode { get; private set; }
        public long Mtime_sec { get; private set; }
        public long Mtime_nsec { get; private set; }
        public long Flags { get; private set; }
        public int FinderFlags { get; private set; }
        public int ExtendedFinderFlags { get; private set; }
        public int St_dev { get; private set; }
        public int St_ino { get; private set; }
        public uint St_nlink { get; private set; }
        public int St_rdev { get; private set; }
        public long Ctime_sec { get; private set; }
        public long Ctime_nsec { get; private set; }
        public long St_blocks { get; private set; }
        public uint St_blksize { get; private set; }
        public long CreateTime_sec { get; private set; }
        public long CreateTime_nsec { get; private set; }
        public List<string> MissingNodeNames { get; private set; }
        public List<string> ChildNodeNames { get; private set; }

        /// <summary>
        /// Filled only by Read. A name seen twice keeps the node parsed last.
        /// </summary>
        private Dictionary<string, Arq5Node> _nodesByName = new Dictionary<string, Arq5Node>();

        public static string GetErrorDomain() {
            return "Arq5TreeErrorDomain";
        }

        /// <summary>
        /// Parses a decrypted, uncompressed tree. Returns null with error set on a bad header or a
        /// short record.
        /// </summary>
        public static Arq5Tree New(byte[] theData, ref FError error) {
            using (MemoryStream stream = new MemoryStream(theData)) {
                Arq5Tree ret = new Arq5Tree();
                if (!ret.Read(stream, ref error)) {
                    return null;
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns null for an unknown name. Lookups use the dictionary's default comparer, which
        /// is ordinal and case-sensitive.
        /// </summary>
        public Arq5Node GetChildNodeWithName(string theName) {
            Arq5Node ret = null;
            _nodesByName.TryGetValue(theName, out ret);
            return ret;
        }

        private Arq5Tree() {
        }

        private bool Read(Stream s, ref FError error) {
            // "TreeV" plus three digits is exactly 8 bytes. For example, "TreeV022" yields v = 22.
            byte[] header = Streams.ReadExactly(s, 8, ref error);
            if (header == null) {
                return false;
            }
            string headerString = Encoding.ASCII.GetString(header);
            Match match = Regex.Match(headerString, "^TreeV(\\d{3})$");
            if (!match.Success) {
                error = new FError(GetErrorDomain(), -1, "invalid tree header: " + headerString);
                return false;
            }
            int v = int.Parse(match.Groups[1].Value);
            if (v > MAX_TREE_VERSION) {
                error = new FError(GetErrorDomain(), -1, "invalid Tree version: " + v);
                return false;
            }
            TreeVersion = v;

            BlobKeyCompressionType xattrsCompression = BlobKeyCompressionType.BlobKeyCompressionNone;
            BlobKeyCompressionType aclCompression = BlobKeyCompressionType.BlobKeyCompressionNone;
            // Both compression fields come before both keys. The order is xattrs compression, ACL
            // compression, xattrs key, xattrs size, ACL key.
            if (!ReadCompressionType(ref xattrsCompression, s, v, ref error) || !ReadCompressionType(ref aclCompression, s, v, ref error)) {
                return false;
            }
            BlobKey xattrsBlobKey = null;
            if (!BlobKeyIO.Read(ref xattrsBlobKey, s, v, xattrsCompression, ref error)) {
                return false;
            }
            XattrsBlobKey = xattrsBlobKey;
            ulong xattrsSize = 0;
            if (!IntegerIO.ReadUInt64(ref xattrsSize, s, ref error)) {
                return false;
            }
            XattrsSize = xattrsSize;
            BlobKey aclBlobKey = null;
            if (!BlobKeyIO.Read(ref aclBlobKey, s, v, aclCompression, ref error)) {
                return false;
            }
            AclBlobKey = aclBlobKey;

            int uid = 0, gid = 0, mode = 0, finderFlags = 0, extendedFinderFlags = 0, stDev = 0, stIno = 0, stRdev = 0;
            long mtimeSec = 0, mtimeNsec = 0, flags = 0, ctimeSec = 0, ctimeNsec = 0, blocks = 0, createSec = 0, createNsec = 0;
            uint nlink = 0, blksize = 0;
            // This fixed block is read in the same order for every version. Signed fields are read
            // unsigned and reinterpreted through ReadInt32 and ReadInt64.
            if (!ReadInt32(ref uid, s, ref error) || !ReadInt32(ref gid, s, ref error) || !ReadInt32(ref mode, s, ref error)
                || !ReadInt64(ref mtimeSec, s, ref error) || !ReadInt64(ref mtimeNsec, s, ref error)
                || !ReadInt64(ref flags, s, ref error)
                || !ReadInt32(ref finderFlags, s, ref error) || !ReadInt32(ref extendedFinderFlags, s, ref error)
                || !ReadInt32(ref stDev, s, ref error) || !ReadInt32(ref stIno, s, ref error)
                || !IntegerIO.ReadUInt32(ref nlink, s, ref error) || !ReadInt32(ref stRdev, s, ref error)
                || !ReadInt64(ref ctimeSec, s, ref error) || !ReadInt64(ref ctimeNsec, s, ref error)
                || !ReadInt64(ref blocks, s, ref error) || !IntegerIO.ReadUInt32(ref blksize, s, ref error)) {
                return false;
            }
            // Only versions 11 to 16 carry these extra 8 bytes, which are read and discarded to
            // keep the stream aligned.
            if (v >= 11 && v <= 16) {
                // Obsolete aggregate size on disk.
                ulong unused = 0;
                if (!IntegerIO.ReadUInt64(ref unused, s, ref error)) {
                    return false;
                }
            }
            // Versions before 15 have no creation time, so both fields stay 0.
            if (v >= 15) {
                if (!ReadInt64(ref createSec, s, ref error) || !ReadInt64(ref createNsec, s, ref error)) {
                    return false;
                }
            }
            Uid = uid;
            Gid = gid;
            Mode = mode;
            Mtime_sec = mtimeSec;
            Mtime_nsec = mtimeNsec;
            Flags = flags;
            FinderFlags = finderFlags;
            ExtendedFinderFlags = extendedFinderFlags;
            St_dev = stDev;
            St_ino = stIno;
            St_nlink = nlink;
            St_rdev = stRdev;
            Ctime_sec = ctimeSec;
            Ctime_nsec = ctimeNsec;
            St_blocks = blocks;
            St_blksize = blksize;
            CreateTime_sec = createSec;
            CreateTime_nsec = createNsec;

            MissingNodeNames = new List<string>();
            // Versions before 18 have no missing-name list, which leaves MissingNodeNames empty.
            if (v >= 18) {
                uint missingCount = 0;
                if (!IntegerIO.ReadUInt32(ref missingCount, s, ref error)) {
                    return false;
                }
                for (uint i = 0; i < missingCount; i++) {
                    string name = null;
                    if (!StringIO.Read(ref name, s, ref error)) {
                        return false;
                    }
                    MissingNodeNames.Add(name);
                }
            }
            uint nodeCount = 0;
            if (!IntegerIO.ReadUInt32(ref nodeCount, s, ref error)) {
                return false;
            }
            ChildNodeNames = new List<string>();
            for (uint i = 0; i < nodeCount; i++) {
                string name = null;
                if (!StringIO.Read(ref name, s, ref error)) {
                    return false;
                }
                Arq5Node node = Arq5Node.New(s, v, ref error);
                if (node == null) {
                    return false;
                }
                // ChildNodeNames keeps first-seen order with one entry per distinct name. A
                // repeated name replaces the node but keeps its original position.
                if (!_nodesByName.ContainsKey(name)) {
                    ChildNodeNames.Add(name);
                }
                _nodesByName[name] = node;
            }
            return true;
        }

        /// <summary>
        /// Versions 12 to 18 store a "compressed" flag (gzip or none), later versions the
        /// compression type; earlier versions have no field (none).
        /// </summary>
        internal static bool ReadCompressionType(ref BlobKeyCompressionType theType, Stream s, int theTreeVersion, ref FError error) {
            // For example, version 12 with the flag true gives gzip. From version 19 the stored
            // uint is cast without a range check. Below version 12 nothing is read and theType
            // keeps the caller's value.
            if (theTreeVersion >= 12 && theTreeVersion <= 18) {
                bool compressed = false;
                if (!BooleanIO.Read(ref compressed, s, ref error)) {
                    return false;
                }
                theType = compressed ? BlobKeyCompressionType.BlobKeyCompressionGzip : BlobKeyCompressionType.BlobKeyCompressionNone;
            }
            else if (theTreeVersion >= 19) {
                uint type = 0;
                if (!IntegerIO.ReadUInt32(ref type, s, ref error)) {
                    return false;
                }
                theType = (BlobKeyCompressionType)type;
            }
            return true;
        }

        internal static bool ReadInt32(ref int theValue, Stream s, ref FError error) {
            uint value = 0;
            if (!IntegerIO.ReadUInt32(ref value, s, ref error)) {
                return false;
            }
            // Reinterprets the bits rather than converting; 0xFFFFFFFF becomes -1.
            theValue = unchecked((int)value);
            return true;
        }

        internal static bool ReadInt64(ref long theValue, Stream s, ref FError error) {
            ulong value = 0;
            if (!IntegerIO.ReadUInt64(ref value, s, ref error)) {
                return false;
            }
            // Same bit reinterpretation for 64 bits; 0xFFFFFFFFFFFFFFFF becomes -1.
            theValue = unchecked((long)value);
            return true;
        }
    }
}
