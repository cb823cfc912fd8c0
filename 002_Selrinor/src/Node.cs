/*
 * Node has two public constructors, one for directories and one for files, and both share Init for
 * their common fields. The JSON constructor reads back the form that ToJSON writes. New reads back
 * the fixed field order that WriteToStream writes, where an optional BlobLoc is stored as a
 * presence flag and a list as a UInt64 count followed by its items. New takes the tree version and
 * passes it to BlobLoc.New for every BlobLoc it reads, while WriteToStream has a single layout.
 * Equals compares every field, and CopyWithDeleted is the one method here that derives a changed
 * node.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    /// <summary>
    /// One backed-up item: a directory (IsTree, its listing stored as a Tree blob at TreeBlobLoc)
    /// or a file or reparse point (its content in DataBlobLocs, in order), plus the metadata needed
    /// to restore it. Nodes are stored inside Trees (binary, WriteToStream/New) and as a backup
    /// record's root node (JSON, ToJSON/Node(JObject)). Nodes are not changed after construction.
    /// </summary>
    public class Node
    {
        /// <summary>
        /// Only WriteToStream logs, writing the caught exception at debug level.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A directory node.
        /// </summary>
        public Node(BlobLoc theTreeBlobLoc, ComputerOSType theComputerOSType, BlobLoc theAclBlobLoc, List<BlobLoc> theXAttrsBlobLocs,
            ulong theItemSize, ulong theContainedFilesCount,
            long theModificationTime_sec, long theModificationTime_nsec, long theChangeTime_sec, long theChangeTime_nsec, long theCreationTime_sec, long theCreationTime_nsec,
            string theUserName, string theGroupName, bool theDeleted,
            long theMac_st_dev, ulong theMac_st_ino, uint theMac_st_mode, uint theMac_st_nlink, uint theMac_st_uid, uint theMac_st_gid, long theMac_st_rdev, uint theMac_st_flags,
            uint theWinAttrs)
        {
            // A directory node always gets an empty DataBlobLocs, and it passes reparse tag 0 and
            // false to Init.
            IsTree = true;
            TreeBlobLoc = theTreeBlobLoc;
            // The list is empty rather than null so that ToJSON, WriteBlobLocList, ToString and
            // BlobLocListsAreEqual can walk it without a null check.
            DataBlobLocs = new List<BlobLoc>();
            Init(theComputerOSType, theAclBlobLoc, theXAttrsBlobLocs, theItemSize, theContainedFilesCount,
                theModificationTime_sec, theModificationTime_nsec, theChangeTime_sec, theChangeTime_nsec, theCreationTime_sec, theCreationTime_nsec,
                theUserName, theGroupName, theDeleted,
                theMac_st_dev, theMac_st_ino, theMac_st_mode, theMac_st_nlink, theMac_st_uid, theMac_st_gid, theMac_st_rdev, theMac_st_flags,
                theWinAttrs, 0, false);
        }

        /// <summary>
        /// A file node, or a reparse point when theWinReparseTag is not 0 (its reparse data is then
        /// the content in theDataBlobLocs).
        /// </summary>
        public Node(List<BlobLoc> theDataBlobLocs, ComputerOSType theComputerOSType, BlobLoc theAclBlobLoc, List<BlobLoc> theXAttrsBlobLocs,
            ulong theItemSize, ulong theContainedFilesCount,
            long theModificationTime_sec, long theModificationTime_nsec, long theChangeTime_sec, long theChangeTime_nsec, long theCreationTime_sec, long theCreationTime_nsec,
            string theUserName, string theGroupName, bool theDeleted,
            long theMac_st_dev, ulong theMac_st_ino, uint theMac_st_mode, uint theMac_st_nlink, uint theMac_st_uid, uint theMac_st_gid, long theMac_st_rdev, uint theMac_st_flags,
            uint theWinAttrs, uint theWinReparseTag, bool theWinReparsePointIsDirectory)
        {
            // TreeBlobLoc stays null for a file. ToJSON then leaves out the treeBlobLoc key, and
            // WriteOptionalBlobLoc writes a false presence flag.
            IsTree = false;
            // The caller's list is copied, so later changes to that list do not reach this node. A
            // null list becomes an empty one.
            DataBlobLocs = (theDataBlobLocs != null) ? new List<BlobLoc>(theDataBlobLocs) : new List<BlobLoc>();
            Init(theComputerOSType, theAclBlobLoc, theXAttrsBlobLocs, theItemSize, theContainedFilesCount,
                theModificationTime_sec, theModificationTime_nsec, theChangeTime_sec, theChangeTime_nsec, theCreationTime_sec, theCreationTime_nsec,
                theUserName, theGroupName, theDeleted,
                theMac_st_dev, theMac_st_ino, theMac_st_mode, theMac_st_nlink, theMac_st_uid, theMac_st_gid, theMac_st_rdev, theMac_st_flags,
                theWinAttrs, theWinReparseTag, theWinReparsePointIsDirectory);
        }

        /// <summary>
        /// Reads the form written by ToJSON. Missing keys give 0, false, null or an empty list.
        /// </summary>
        public Node(JObject theJSON)
        {
            // Nothing here checks that isTree agrees with whether treeBlobLoc is present. Both
            // values are taken as they are stored.
            IsTree = JObjects.BoolValue(theJSON, "isTree");
            TreeBlobLoc = BlobLocValue(theJSON, "treeBlobLoc");
            // The stored int is cast straight to the enum, so a number that names no member passes
            // through unchanged.
            ComputerOSType = (ComputerOSType)JObjects.IntValue(theJSON, "computerOSType");
            DataBlobLocs = BlobLocListValue(theJSON, "dataBlobLocs");
            AclBlobLoc = BlobLocValue(theJSON, "aclBlobLoc");
            XAttrsBlobLocs = BlobLocListValue(theJSON, "xattrsBlobLocs");
            ItemSize = JObjects.ULongValue(theJSON, "itemSize");
            ContainedFilesCount = JObjects.ULongValue(theJSON, "containedFilesCount");
            ModificationTime_sec = JObjects.LongValue(theJSON, "mtime_sec");
            ModificationTime_nsec = JObjects.LongValue(theJSON, "mtime_nsec");
            ChangeTime_sec = JObjects.LongValue(theJSON, "ctime_sec");
            ChangeTime_nsec = JObjects.LongValue(theJSON, "ctime_nsec");
            CreationTime_sec = JObjects.LongValue(theJSON, "create_time_sec");
            CreationTime_nsec = JObjects.LongValue(theJSON, "create_time_nsec");
            UserName = JObjects.StringValue(theJSON, "userName");
            GroupName = JObjects.StringValue(theJSON, "groupName");
            Deleted = JObjects.BoolValue(theJSON, "deleted");
            Mac_st_dev = JObjects.LongValue(theJSON, "mac_st_dev");
            Mac_st_ino = JObjects.ULongValue(theJSON, "mac_st_ino");
            // ToJSON writes these fields as uint values, so any stored value from 0 to 4294967295
            // fits in the long that is read and then cast back to uint.
            Mac_st_mode = (uint)JObjects.LongValue(theJSON, "mac_st_mode");
            Mac_st_nlink = (uint)JObjects.LongValue(theJSON, "mac_st_nlink");
            Mac_st_uid = (uint)JObjects.LongValue(theJSON, "mac_st_uid");
            Mac_st_gid = (uint)JObjects.LongValue(theJSON, "mac_st_gid");
            Mac_st_rdev = JObjects.LongValue(theJSON, "mac_st_rdev");
            Mac_st_flags = (uint)JObjects.LongValue(theJSON, "mac_st_flags");
            WinAttrs = (uint)JObjects.LongValue(theJSON, "winAttrs");
            WinReparseTag = (uint)JObjects.LongValue(theJSON, "winReparseTag");
            WinReparsePointIsDirectory = JObjects.BoolValue(theJSON, "winReparsePointIsDirectory");
        }

        /// <summary>
        /// Reads the binary layout written by WriteToStream, for a tree of the given version.
        /// Returns null and sets error as soon as any field fails to read.
        /// </summary>
        public static Node New(Stream theStream, uint theTreeVersion, ref FError error)
        {
            // The private constructor lets New fill fields one at a time. On any read failure ret
            // is discarded, so a caller never receives a partly read node.
            Node ret = new Node();
            bool isTree = false;
            if (!BooleanIO.Read(ref isTree, theStream, ref error))
            {
                return null;
            }
            ret.IsTree = isTree;
            BlobLoc treeBlobLoc = null;
            // A boolean flag is read first, and a BlobLoc follows only when that flag is true, so
            // a false flag leaves treeBlobLoc null.
            if (!ReadOptionalBlobLoc(ref treeBlobLoc, theStream, theTreeVersion, ref error))
            {
                return null;
            }
            ret.TreeBlobLoc = treeBlobLoc;
            uint computerOSType = 0;
            if (!IntegerIO.ReadUInt32(ref computerOSType, theStream, ref error))
            {
                return null;
            }
            ret.ComputerOSType = (ComputerOSType)computerOSType;
            // ReadBlobLocList returns null only when a read fails, so an empty list still counts
            // as success.
            ret.DataBlobLocs = ReadBlobLocList(theStream, theTreeVersion, ref error);
            if (ret.DataBlobLocs == null)
            {
                return null;
            }
            BlobLoc aclBlobLoc = null;
            if (!ReadOptionalBlobLoc(ref aclBlobLoc, theStream, theTreeVersion, ref error))
            {
                return null;
            }
            ret.AclBlobLoc = aclBlobLoc;
            ret.XAttrsBlobLocs = ReadBlobLocList(theStream, theTreeVersion, ref error);
            if (ret.XAttrsBlobLocs == null)
            {
                return null;
            }

            // All eight values are read as unsigned 64-bit integers, in the same order
            // WriteToStream writes them.
            ulong itemSize = 0, containedFilesCount = 0;
            ulong mtimeSec = 0, mtimeNsec = 0, ctimeSec = 0, ctimeNsec = 0, createSec = 0, createNsec = 0;
            if (!IntegerIO.ReadUInt64(ref itemSize, theStream, ref error)
                || !IntegerIO.ReadUInt64(ref containedFilesCount, theStream, ref error)
                || !IntegerIO.ReadUInt64(ref mtimeSec, theStream, ref error)
                || !IntegerIO.ReadUInt64(ref mtimeNsec, theStream, ref error)
                || !IntegerIO.ReadUInt64(ref ctimeSec, theStream, ref error)
                || !IntegerIO.ReadUInt64(ref ctimeNsec, theStream, ref error)
                || !IntegerIO.ReadUInt64(ref createSec, theStream, ref error)
                || !IntegerIO.ReadUInt64(ref createNsec, theStream, ref error))
            {
                return null;
            }
            ret.ItemSize = itemSize;
            ret.ContainedFilesCount = containedFilesCount;
            // Signed times are stored as their two's-complement bit pattern.
            ret.ModificationTime_sec = (long)mtimeSec;
            // The nanosecond parts use the same cast: a stored 18446744073709551615 comes back as
            // -1.
            ret.ModificationTime_nsec = (long)mtimeNsec;
            ret.ChangeTime_sec = (long)ctimeSec;
            ret.ChangeTime_nsec = (long)ctimeNsec;
            ret.CreationTime_sec = (long)createSec;
            ret.CreationTime_nsec = (long)createNsec;

            string userName = null, groupName = null;
            bool deleted = false;
            // The user name, group name and Deleted flag are read in the order WriteToStream
            // writes them. The first failed read stops the chain and leaves its error set.
            if (!StringIO.Read(ref userName, theStream, ref error)
                || !StringIO.Read(ref groupName, theStream, ref error)
                || !BooleanIO.Read(ref deleted, theStream, ref error))
            {
                return null;
            }
            ret.UserName = userName;
            ret.GroupName = groupName;
            ret.Deleted = deleted;

            ulong dev = 0, ino = 0, rdev = 0;
            uint mode = 0, nlink = 0, uid = 0, gid = 0, flags = 0, winAttrs = 0, winReparseTag = 0;
            bool winReparsePointIsDirectory = false;
            // The read order is dev and ino as 64-bit values, then mode, nlink, uid and gid as
            // 32-bit values, rdev as 64-bit, flags, attributes and reparse tag as 32-bit values,
            // and the reparse directory flag last. This order must match WriteToStream exactly, or
            // every later field is misread.
            if (!IntegerIO.ReadUInt64(ref dev, theStream, ref error)
                || !IntegerIO.ReadUInt64(ref ino, theStream, ref error)
                || !IntegerIO.ReadUInt32(ref mode, theStream, ref error)
                || !IntegerIO.ReadUInt32(ref nlink, theStream, ref error)
                || !IntegerIO.ReadUInt32(ref uid, theStream, ref error)
                || !IntegerIO.ReadUInt32(ref gid, theStream, ref error)
                || !IntegerIO.ReadUInt64(ref rdev, theStream, ref error)
                || !IntegerIO.ReadUInt32(ref flags, theStream, ref error)
                || !IntegerIO.ReadUInt32(ref winAttrs, theStream, ref error)
                || !IntegerIO.ReadUInt32(ref winReparseTag, theStream, ref error)
                || !BooleanIO.Read(ref winReparsePointIsDirectory, theStream, ref error))
            {
                return null;
            }
            // dev and rdev are signed, and like the times they are stored as their unsigned bit
            // pattern.
            ret.Mac_st_dev = (long)dev;
            ret.Mac_st_ino = ino;
            ret.Mac_st_mode = mode;
            ret.Mac_st_nlink = nlink;
            ret.Mac_st_uid = uid;
            ret.Mac_st_gid = gid;
            ret.Mac_st_rdev = (long)rdev;
            ret.Mac_st_flags = flags;
            ret.WinAttrs = winAttrs;
            ret.WinReparseTag = winReparseTag;
            ret.WinReparsePointIsDirectory = winReparsePointIsDirectory;
            return ret;
        }

        /// <summary>
        /// Setters are private, and they are only assigned in the constructors, in New and in
        /// CopyWithDeleted.
        /// </summary>
        public bool IsTree { get; private set; }
        public BlobLoc TreeBlobLoc { get; private set; }
        public ComputerOSType ComputerOSType { get; private set; }
        public List<BlobLoc> DataBlobLocs { get; private set; }
        public BlobLoc AclBlobLoc { get; private set; }
        public List<BlobLoc> XAttrsBlobLocs { get; private set; }
        /// <summary>
        /// Bytes of file content; for a directory, the sum over its tree.
        /// </summary>
        public ulong ItemSize { get; private set; }
        /// <summary>
        /// 1 for a file; for a directory, the number of files in its tree.
        /// </summary>
        public ulong ContainedFilesCount { get; private set; }
        /// <summary>
        /// Each timestamp is kept as separate seconds and nanoseconds fields, and both parts take
        /// part in Equals and in the serialized forms.
        /// </summary>
        public long ModificationTime_sec { get; private set; }
        public long ModificationTime_nsec { get; private set; }
        public long ChangeTime_sec { get; private set; }
        public long ChangeTime_nsec { get; private set; }
        public long CreationTime_sec { get; private set; }
        public long CreationTime_nsec { get; private set; }
        public string UserName { get; private set; }
        public string GroupName { get; private set; }
        /// <summary>
        /// Set on a node kept in a tree after its item disappeared (plans that keep deleted files).
        /// </summary>
        public bool Deleted { get; private set; }
        /// <summary>
        /// These fields are carried through JSON, the binary form and Equals unchanged. Only dev
        /// and rdev are signed.
        /// </summary>
        public long Mac_st_dev { get; private set; }
        public ulong Mac_st_ino { get; private set; }
        public uint Mac_st_mode { get; private set; }
        public uint Mac_st_nlink { get; private set; }
        public uint Mac_st_uid { get; private set; }
        public uint Mac_st_gid { get; private set; }
        public long Mac_st_rdev { get; private set; }
        public uint Mac_st_flags { get; private set; }
        public uint WinAttrs { get; private set; }
        public uint WinReparseTag { get; private set; }
        public bool WinReparsePointIsDirectory { get; private set; }

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the same DataBlobLocs and XAttrsBlobLocs
        /// list instances and BlobLoc objects with the original. Node never changes those lists
        /// itself.
        /// </summary>
        public Node CopyWithDeleted(bool theDeleted)
        {
            // Because Equals also compares Deleted, CopyWithDeleted(true) of a node that is not
            // deleted does not equal the original.
            Node ret = (Node)this.MemberwiseClone();
            ret.Deleted = theDeleted;
            return ret;
        }

        /// <summary>
        /// Null TreeBlobLoc, AclBlobLoc, UserName and GroupName are left out. Node(JObject) reads a
        /// missing key as null, so the round trip keeps them null. Both lists are always written,
        /// possibly empty.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret["isTree"] = IsTree;
            if (TreeBlobLoc != null)
            {
                ret["treeBlobLoc"] = TreeBlobLoc.ToJSON();
            }
            // The enum is stored as its int value, which Node(JObject) casts back.
            ret["computerOSType"] = (int)ComputerOSType;
            ret["dataBlobLocs"] = BlobLocListJSON(DataBlobLocs);
            if (AclBlobLoc != null)
            {
                ret["aclBlobLoc"] = AclBlobLoc.ToJSON();
            }
            ret["xattrsBlobLocs"] = BlobLocListJSON(XAttrsBlobLocs);
            ret["itemSize"] = ItemSize;
            ret["containedFilesCount"] = ContainedFilesCount;
            ret["mtime_sec"] = ModificationTime_sec;
            ret["mtime_nsec"] = ModificationTime_nsec;
            ret["ctime_sec"] = ChangeTime_sec;
            ret["ctime_nsec"] = ChangeTime_nsec;
            ret["create_time_sec"] = CreationTime_sec;
            ret["create_time_nsec"] = CreationTime_nsec;
            if (UserName != null)
            {
                ret["userName"] = UserName;
            }
            if (GroupName != null)
            {
                ret["groupName"] = GroupName;
            }
            ret["deleted"] = Deleted;
            ret["mac_st_dev"] = Mac_st_dev;
            ret["mac_st_ino"] = Mac_st_ino;
            ret["mac_st_mode"] = Mac_st_mode;
            ret["mac_st_nlink"] = Mac_st_nlink;
            ret["mac_st_uid"] = Mac_st_uid;
            ret["mac_st_gid"] = Mac_st_gid;
            ret["mac_st_rdev"] = Mac_st_rdev;
            ret["mac_st_flags"] = Mac_st_flags;
            ret["winAttrs"] = WinAttrs;
            ret["winReparseTag"] = WinReparseTag;
            ret["winReparsePointIsDirectory"] = WinReparsePointIsDirectory;
            return ret;
        }

        /// <summary>
        /// Field order must stay in step with New. BlobLocs are written in the layout of tree
        /// version 2 and later.
        /// </summary>
        public bool WriteToStream(MemoryStream theStream, ref FError error)
        {
            // Any exception thrown by the writes is turned into an FError in this class's domain
            // with code -1, and the method returns false.
            try
            {
                BooleanIO.Write(IsTree, theStream);
                // The presence flag comes before the BlobLoc, matching what ReadOptionalBlobLoc
                // expects.
                if (!WriteOptionalBlobLoc(TreeBlobLoc, theStream, ref error))
                {
                    return false;
                }
                IntegerIO.WriteUInt32((uint)ComputerOSType, theStream);
                // The || chain stops at the first failed write, leaving the error set by that
                // BlobLoc's WriteToStream. Bytes already written stay in the stream.
                if (!WriteBlobLocList(DataBlobLocs, theStream, ref error)
                    || !WriteOptionalBlobLoc(AclBlobLoc, theStream, ref error)
                    || !WriteBlobLocList(XAttrsBlobLocs, theStream, ref error))
                {
                    return false;
                }
                IntegerIO.WriteUInt64(ItemSize, theStream);
                IntegerIO.WriteUInt64(ContainedFilesCount, theStream);
                // Casting a long to ulong keeps the bit pattern: -1 is written as
                // 18446744073709551615, which New casts back to -1.
                IntegerIO.WriteUInt64((ulong)ModificationTime_sec, theStream);
                IntegerIO.WriteUInt64((ulong)ModificationTime_nsec, theStream);
                IntegerIO.WriteUInt64((ulong)ChangeTime_sec, theStream);
                IntegerIO.WriteUInt64((ulong)ChangeTime_nsec, theStream);
                IntegerIO.WriteUInt64((ulong)CreationTime_sec, theStream);
                IntegerIO.WriteUInt64((ulong)CreationTime_nsec, theStream);
                StringIO.Write(UserName, theStream);
                StringIO.Write(GroupName, theStream);
                BooleanIO.Write(Deleted, theStream);
                // dev and rdev are cast to unsigned in the same way as the times, and New reverses
                // the cast.
                IntegerIO.WriteUInt64((ulong)Mac_st_dev, theStream);
                IntegerIO.WriteUInt64(Mac_st_ino, theStream);
                IntegerIO.WriteUInt32(Mac_st_mode, theStream);
                IntegerIO.WriteUInt32(Mac_st_nlink, theStream);
                IntegerIO.WriteUInt32(Mac_st_uid, theStream);
                IntegerIO.WriteUInt32(Mac_st_gid, theStream);
                IntegerIO.WriteUInt64((ulong)Mac_st_rdev, theStream);
                IntegerIO.WriteUInt32(Mac_st_flags, theStream);
                IntegerIO.WriteUInt32(WinAttrs, theStream);
                IntegerIO.WriteUInt32(WinReparseTag, theStream);
                BooleanIO.Write(WinReparsePointIsDirectory, theStream);
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Both lists are compared element by element in order, so the same BlobLocs in a different
        /// order make two nodes unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            Node other = obj as Node;
            if (other == null)
            {
                return false;
            }
            return IsTree == other.IsTree
                && Objects.AreEqual(TreeBlobLoc, other.TreeBlobLoc)
                && ComputerOSType == other.ComputerOSType
                && BlobLocListsAreEqual(DataBlobLocs, other.DataBlobLocs)
                && Objects.AreEqual(AclBlobLoc, other.AclBlobLoc)
                && BlobLocListsAreEqual(XAttrsBlobLocs, other.XAttrsBlobLocs)
                && ItemSize == other.ItemSize
                && ContainedFilesCount == other.ContainedFilesCount
                && ModificationTime_sec == other.ModificationTime_sec
                && ModificationTime_nsec == other.ModificationTime_nsec
                && ChangeTime_sec == other.ChangeTime_sec
                && ChangeTime_nsec == other.ChangeTime_nsec
                && CreationTime_sec == other.CreationTime_sec
                && CreationTime_nsec == other.CreationTime_nsec
                && Objects.AreEqual(UserName, other.UserName)
                && Objects.AreEqual(GroupName, other.GroupName)
                && Deleted == other.Deleted
                && Mac_st_dev == other.Mac_st_dev
                && Mac_st_ino == other.Mac_st_ino
                && Mac_st_mode == other.Mac_st_mode
                && Mac_st_nlink == other.Mac_st_nlink
                && Mac_st_uid == other.Mac_st_uid
                && Mac_st_gid == other.Mac_st_gid
                && Mac_st_rdev == other.Mac_st_rdev
                && Mac_st_flags == other.Mac_st_flags
                && WinAttrs == other.WinAttrs
                && WinReparseTag == other.WinReparseTag
                && WinReparsePointIsDirectory == other.WinReparsePointIsDirectory;
        }

        public override int GetHashCode()
        {
            // Only fields that Equals also compares go into the hash. Directories with a
            // TreeBlobLoc hash by it, and other nodes combine size with modification seconds. For
            // example, size 5 and mtime 3 give 5 ^ 3 = 6.
            return (IsTree && TreeBlobLoc != null) ? TreeBlobLoc.GetHashCode() : (ItemSize.GetHashCode() ^ ModificationTime_sec.GetHashCode());
        }

        public override string ToString()
        {
            if (IsTree)
            {
                return "<Node tree " + TreeBlobLoc + " size=" + ItemSize + " files=" + ContainedFilesCount + (Deleted ? " deleted" : "") + ">";
            }
            // The file form reports the number of data blobs rather than their locations.
            return "<Node file blobs=" + DataBlobLocs.Count + " size=" + ItemSize + (Deleted ? " deleted" : "") + ">";
        }

        #region internal
        /// <summary>
        /// New is the only caller, and it sets every field afterwards.
        /// </summary>
        private Node()
        {
        }

        /// <summary>
        /// Init holds the fields shared by both public constructors. XAttrsBlobLocs is copied, and
        /// a null list becomes an empty one, as DataBlobLocs does in the file constructor.
        /// </summary>
        private void Init(ComputerOSType theComputerOSType, BlobLoc theAclBlobLoc, List<BlobLoc> theXAttrsBlobLocs,
            ulong theItemSize, ulong theContainedFilesCount,
            long theModificationTime_sec, long theModificationTime_nsec, long theChangeTime_sec, long theChangeTime_nsec, long theCreationTime_sec, long theCreationTime_nsec,
            string theUserName, string theGroupName, bool theDeleted,
            long theMac_st_dev, ulong theMac_st_ino, uint theMac_st_mode, uint theMac_st_nlink, uint theMac_st_uid, uint theMac_st_gid, long theMac_st_rdev, uint theMac_st_flags,
            uint theWinAttrs, uint theWinReparseTag, bool theWinReparsePointIsDirectory)
        {
            ComputerOSType = theComputerOSType;
            AclBlobLoc = theAclBlobLoc;
            XAttrsBlobLocs = (theXAttrsBlobLocs != null) ? new List<BlobLoc>(theXAttrsBlobLocs) : new List<BlobLoc>();
            ItemSize = theItemSize;
            ContainedFilesCount = theContainedFilesCount;
            ModificationTime_sec = theModificationTime_sec;
            ModificationTime_nsec = theModificationTime_nsec;
            ChangeTime_sec = theChangeTime_sec;
            ChangeTime_nsec = theChangeTime_nsec;
            CreationTime_sec = theCreationTime_sec;
            CreationTime_nsec = theCreationTime_nsec;
            UserName = theUserName;
            GroupName = theGroupName;
            Deleted = theDeleted;
            Mac_st_dev = theMac_st_dev;
            Mac_st_ino = theMac_st_ino;
            Mac_st_mode = theMac_st_mode;
            Mac_st_nlink = theMac_st_nlink;
            Mac_st_uid = theMac_st_uid;
            Mac_st_gid = theMac_st_gid;
            Mac_st_rdev = theMac_st_rdev;
            Mac_st_flags = theMac_st_flags;
            WinAttrs = theWinAttrs;
            WinReparseTag = theWinReparseTag;
            WinReparsePointIsDirectory = theWinReparsePointIsDirectory;
        }

        /// <summary>
        /// This domain is used by the errors WriteToStream creates for caught exceptions.
        /// </summary>
        private static string GetErrorDomain()
        {
            return "NodeErrorDomain";
        }

        /// <summary>
        /// Both lists are assumed non-null. That holds for nodes built by this class, since every
        /// path gives empty lists rather than null.
        /// </summary>
        private static bool BlobLocListsAreEqual(List<BlobLoc> a, List<BlobLoc> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (!Objects.AreEqual(a[i], b[i]))
                {
                    return false;
                }
            }
            return true;
        }

        private static BlobLoc BlobLocValue(JObject theJSON, string theKey)
        {
            // The "as" cast yields null when the key is missing or its value is not an object, for
            // example a JSON null, so either case gives a null BlobLoc.
            JObject o = theJSON[theKey] as JObject;
            return (o != null) ? new BlobLoc(o) : null;
        }

        private static List<BlobLoc> BlobLocListValue(JObject theJSON, string theKey)
        {
            List<BlobLoc> ret = new List<BlobLoc>();
            // A missing key or a value that is not an array leaves the returned list empty, never
            // null.
            JArray a = theJSON[theKey] as JArray;
            if (a != null)
            {
                foreach (JToken t in a)
                {
                    ret.Add(new BlobLoc((JObject)t));
                }
            }
            return ret;
        }

        /// <summary>
        /// Converts each BlobLoc in list order, so BlobLocListValue rebuilds the same order.
        /// </summary>
        private static List<Dictionary<string, object>> BlobLocListJSON(List<BlobLoc> theBlobLocs)
        {
            List<Dictionary<string, object>> ret = new List<Dictionary<string, object>>();
            foreach (BlobLoc bl in theBlobLocs)
            {
                ret.Add(bl.ToJSON());
            }
            return ret;
        }

        private static bool WriteOptionalBlobLoc(BlobLoc theBlobLoc, MemoryStream theStream, ref FError error)
        {
            // The flag is written even for null, so a reader always knows whether a BlobLoc
            // follows.
            BooleanIO.Write(theBlobLoc != null, theStream);
            return theBlobLoc == null || theBlobLoc.WriteToStream(theStream, ref error);
        }

        private static bool ReadOptionalBlobLoc(ref BlobLoc outBlobLoc, Stream theStream, uint theTreeVersion, ref FError error)
        {
            // The output is reset first, so a false flag or a failed read leaves it null.
            outBlobLoc = null;
            bool present = false;
            if (!BooleanIO.Read(ref present, theStream, ref error))
            {
                return false;
            }
            if (present)
            {
                outBlobLoc = BlobLoc.New(theStream, theTreeVersion, ref error);
                if (outBlobLoc == null)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool WriteBlobLocList(List<BlobLoc> theBlobLocs, MemoryStream theStream, ref FError error)
        {
            // The count is written as a UInt64 before the items, and ReadBlobLocList reads that
            // many back. An empty list writes only the count 0.
            IntegerIO.WriteUInt64((ulong)theBlobLocs.Count, theStream);
            foreach (BlobLoc bl in theBlobLocs)
            {
                if (!bl.WriteToStream(theStream, ref error))
                {
                    return false;
                }
            }
            return true;
        }

        private static List<BlobLoc> ReadBlobLocList(Stream theStream, uint theTreeVersion, ref FError error)
        {
            ulong count = 0;
            if (!IntegerIO.ReadUInt64(ref count, theStream, ref error))
            {
                return null;
            }
            List<BlobLoc> ret = new List<BlobLoc>();
            // The loop is bounded by the count read from the stream. A count of 0 gives an empty
            // list, and the first BlobLoc that fails to read makes the whole result null.
            for (ulong i = 0; i < count; i++)
            {
                BlobLoc bl = BlobLoc.New(theStream, theTreeVersion, ref error);
                if (bl == null)
                {
                    return null;
                }
                ret.Add(bl);
            }
            return ret;
        }
        #endregion
    }
}
