/*
 * Loads the per-folder backup settings that a format-5 computer keeps as one property list per
 * bucket. Buckets lists the computer's buckets folder in ordinal name order, skips subfolders and
 * dot-names, creates one object encryptor on the first real bucket, and hands that encryptor to
 * Init for every bucket. Init reads the file and passes it through DecryptedData, which strips an
 * optional ASCII prefix, decrypts blob-headed data and returns plain property lists unchanged.
 * Init then parses the XML and fills the properties with small helpers that turn missing keys into
 * null, false or empty lists. ToJSON flattens a bucket back into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// Exclude-rule kind of a format-5 bucket (the "type" of one exclude condition).
    /// </summary>
    public enum Selrinor5BucketExcludeType {
        /// <summary>
        /// These integers are what the "type" key of a condition holds and what ToJSON writes back;
        /// Init casts any integer it finds, so values outside 1 to 5 can still appear.
        /// </summary>
        FileNameIs = 1,
        FileNameContains = 2,
        FileNameStartsWith = 3,
        FileNameEndsWith = 4,
        PathMatchesRegex = 5
    }

    /// <summary>
    /// One exclude condition of a format-5 bucket.
    /// </summary>
    public class Arq5BucketExclude {
        public Arq5BucketExclude(Selrinor5BucketExcludeType theExcludeType, string theText) {
            ExcludeType = theExcludeType;
            Text = theText;
        }

        public Selrinor5BucketExcludeType ExcludeType { get; private set; }
        public string Text { get; private set; }

        /// <summary>
        /// Mirrors one plist condition: "type" is written as the enum's integer, and "text" is
        /// written unchanged.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret["type"] = (int)ExcludeType;
            ret["text"] = Text;
            return ret;
        }
    }

    /// <summary>
    /// A format-5 "bucket": the settings of one backed-up folder, stored as a property list at
    /// /&lt;computerUUID&gt;/buckets/&lt;bucketUUID&gt; (encrypted with the computer's object encryptor
    /// when it begins with "encrypted" or with the encrypted-object header).
    /// </summary>
    public class Arq5Bucket {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A 9-byte ASCII prefix that DecryptedData skips before decrypting the rest.
        /// </summary>
        private const string ENCRYPTED_HEADER = "encrypted";

        public static string GetErrorDomain() {
            return "Arq5BucketErrorDomain";
        }

        /// <summary>
        /// All buckets of a computer. Returns null with error set when the list or any bucket
        /// can't be read; a computer without a buckets folder has no buckets.
        /// </summary>
        public static List<Arq5Bucket> Buckets(StorageLocationFS theSLFS, string theComputerUUID, string theEncryptionPassword, OpDelegate theOD, ref FError error) {
            // A local error is used so that a missing buckets folder can be told apart from a real
            // failure before anything is reported to the caller.
            FError myError = null;
            Dictionary<string, Item> itemsByName = theSLFS.ItemsByName("/" + theComputerUUID + "/buckets", theOD, ref myError);
            if (itemsByName == null) {
                if (myError.Code != FErrorCode.ObjectNotFound) {
                    error = myError;
                    return null;
                }
                // ObjectNotFound means the computer has no buckets folder, so the loop runs over
                // nothing and an empty list is returned rather than null.
                itemsByName = new Dictionary<string, Item>();
            }
            // Created lazily, so a computer whose folder holds no bucket files never needs its
            // encryptor read or its password checked. Once created, the one instance is shared by
            // every bucket in the list.
            Arq5ObjectEncryptor objectEncryptor = null;
            List<Arq5Bucket> ret = new List<Arq5Bucket>();
            List<string> names = new List<string>(itemsByName.Keys);
            // An ordinal sort makes the result order independent of culture and of the
            // dictionary's enumeration order.
            names.Sort(StringComparer.Ordinal);
            foreach (string name in names) {
                if (itemsByName[name].IsDirectory || name.StartsWith(".")) {
                    continue;
                }
                if (objectEncryptor == null) {
                    objectEncryptor = Arq5ObjectEncryptor.New(theSLFS, theComputerUUID, theEncryptionPassword, theOD, ref error);
                    if (objectEncryptor == null) {
                        return null;
                    }
                }
                // One unreadable bucket fails the whole list. The error has already been set by
                // Init or its callees.
                Arq5Bucket bucket = new Arq5Bucket().Init(theSLFS, theComputerUUID, name, objectEncryptor, theOD, ref error);
                if (bucket == null) {
                    return null;
                }
                ret.Add(bucket);
            }
            return ret;
        }

        /// <summary>
        /// Reads a single bucket by UUID and builds a fresh encryptor for it. A null result carries
        /// the error from whichever step failed.
        /// </summary>
        public static Arq5Bucket New(StorageLocationFS theSLFS, string theComputerUUID, string theBucketUUID, string theEncryptionPassword, OpDelegate theOD, ref FError error) {
            Arq5ObjectEncryptor objectEncryptor = Arq5ObjectEncryptor.New(theSLFS, theComputerUUID, theEncryptionPassword, theOD, ref error);
            if (objectEncryptor == null) {
                return null;
            }
            return new Arq5Bucket().Init(theSLFS, theComputerUUID, theBucketUUID, objectEncryptor, theOD, ref error);
        }

        public string ComputerUUID { get; private set; }
        public string BucketUUID { get; private set; }
        public string BucketName { get; private set; }
        public string LocalPath { get; private set; }
        public string LocalMountPoint { get; private set; }
        public Arq5StorageType StorageType { get; private set; }
        public string VaultName { get; private set; }
        public DateTime? VaultCreatedDateUtc { get; private set; }
        public DateTime? PlistDeletedDateUtc { get; private set; }
        public bool SkipDuringBackup { get; private set; }
        public bool SkipIfNotMounted { get; private set; }
        public List<string> IgnoredRelativePaths { get; private set; }
        public List<Arq5BucketExclude> BucketExcludes { get; private set; }
        public byte[] XMLData { get; private set; }

        /// <summary>
        /// Dates appear as seconds since 1970, and only when present, so a missing date means a
        /// missing key rather than a null value. The ignored-paths list is put in as the same list
        /// object.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret["computerUUID"] = ComputerUUID;
            ret["bucketUUID"] = BucketUUID;
            ret["bucketName"] = BucketName;
            ret["localPath"] = LocalPath;
            ret["localMountPoint"] = LocalMountPoint;
            ret["storageType"] = (int)StorageType;
            ret["vaultName"] = VaultName;
            if (VaultCreatedDateUtc.HasValue) {
                ret["vaultCreatedDate"] = Dates.TimeIntervalSince1970(VaultCreatedDateUtc.Value);
            }
            if (PlistDeletedDateUtc.HasValue) {
                ret["plistDeletedDate"] = Dates.TimeIntervalSince1970(PlistDeletedDateUtc.Value);
            }
            ret["skipDuringBackup"] = SkipDuringBackup;
            ret["skipIfNotMounted"] = SkipIfNotMounted;
            ret["ignoredRelativePaths"] = IgnoredRelativePaths;
            List<Dictionary<string, object>> excludes = new List<Dictionary<string, object>>();
            foreach (Arq5BucketExclude exclude in BucketExcludes) {
                excludes.Add(exclude.ToJSON());
            }
            ret["excludes"] = excludes;
            return ret;
        }

        /// <summary>
        /// Instances come only from Buckets and New, which always run Init before returning one.
        /// </summary>
        private Arq5Bucket() {
        }

        /// <summary>
        /// Returns this on success, or null with error set. A failed instance may be partly filled,
        /// but neither caller keeps it.
        /// </summary>
        private Arq5Bucket Init(StorageLocationFS theSLFS, string theComputerUUID, string theBucketUUID, Arq5ObjectEncryptor theObjectEncryptor, OpDelegate theOD, ref FError error) {
            ComputerUUID = theComputerUUID;
            BucketUUID = theBucketUUID;
            // For computer "C" and bucket "B", the path is "/C/buckets/B".
            string relativePath = "/" + theComputerUUID + "/buckets/" + theBucketUUID;
            byte[] data = theSLFS.ContentsOfFileAtRelativePath(relativePath, null, theOD, ref error);
            if (data == null) {
                return null;
            }
            byte[] xmlData = DecryptedData(data, relativePath, theObjectEncryptor, ref error);
            if (xmlData == null) {
                return null;
            }
            // Keeps the decrypted XML bytes exactly as read, before any parsing.
            XMLData = xmlData;
            DictNode plist = DictNode.DictNodeWithXMLData(xmlData, ref error);
            if (plist == null) {
                return null;
            }
            // A BucketUUID inside the plist replaces the one taken from the file name; without it,
            // the file name stays.
            string plistBucketUUID = StringValue(plist, "BucketUUID");
            if (plistBucketUUID != null) {
                BucketUUID = plistBucketUUID;
            }
            BucketName = StringValue(plist, "BucketName");
            LocalPath = StringValue(plist, "LocalPath");
            LocalMountPoint = StringValue(plist, "LocalMountPoint");
            IntegerNode storageTypeNode = plist.IntegerNodeForKey("StorageType");
            // A missing StorageType means S3. Any stored integer is cast without a range check.
            StorageType = storageTypeNode == null ? Arq5StorageType.S3 : (Arq5StorageType)storageTypeNode.IntValue();
            VaultName = StringValue(plist, "VaultName");
            VaultCreatedDateUtc = DateValue(plist, "VaultCreatedTime");
            PlistDeletedDateUtc = DateValue(plist, "PlistDeletedTime");
            SkipDuringBackup = BoolValue(plist, "SkipDuringBackup");
            SkipIfNotMounted = BoolValue(plist, "SkipIfNotMounted");

            // After Init both lists are non-null, even when the plist has no such keys.
            IgnoredRelativePaths = new List<string>();
            ArrayNode ignored = plist.GetNodeForKey("IgnoredRelativePaths") as ArrayNode;
            if (ignored != null) {
                for (int i = 0; i < ignored.Size; i++) {
                    // Entries that are not strings are skipped silently, so the list can be
                    // shorter than the array.
                    StringNode sn = ignored.GetPListNodeAtIndex(i) as StringNode;
                    if (sn != null) {
                        IgnoredRelativePaths.Add(sn.StringValue());
                    }
                }
            }

            BucketExcludes = new List<Arq5BucketExclude>();
            DictNode excludes = plist.DictNodeForKey("Excludes");
            // The conditions sit under Excludes/Conditions. If either level is missing or of
            // another node type, the exclude list stays empty.
            ArrayNode conditions = excludes == null ? null : excludes.GetNodeForKey("Conditions") as ArrayNode;
            if (conditions != null) {
                for (int i = 0; i < conditions.Size; i++) {
                    DictNode condition = conditions.GetPListNodeAtIndex(i) as DictNode;
                    if (condition == null) {
                        continue;
                    }
                    IntegerNode typeNode = condition.IntegerNodeForKey("type");
                    string text = StringValue(condition, "text");
                    // A condition needs both an integer "type" and a string "text"; one lacking
                    // either is dropped rather than failing the bucket.
                    if (typeNode == null || text == null) {
                        continue;
                    }
                    BucketExcludes.Add(new Arq5BucketExclude((Selrinor5BucketExcludeType)typeNode.IntValue(), text));
                }
            }
            return this;
        }

        /// <summary>
        /// Handles three cases. Data that begins with "encrypted" is decrypted from byte 9 for
        /// length minus 9 bytes. Data that begins with the blob header is decrypted whole from
        /// offset 0. Anything else is returned as the same array.
        /// </summary>
        private static byte[] DecryptedData(byte[] theData, string theDescription, Arq5ObjectEncryptor theObjectEncryptor, ref FError error) {
            int offset = 0;
            // Data shorter than the prefix cannot match, and the length check keeps GetString from
            // reading past the end.
            if (theData.Length >= ENCRYPTED_HEADER.Length && Encoding.ASCII.GetString(theData, 0, ENCRYPTED_HEADER.Length).Equals(ENCRYPTED_HEADER)) {
                offset = ENCRYPTED_HEADER.Length;
            }
            else if (!Encryptor.DataHasEncryptedBlobHeader(theData)) {
                // A plain property list.
                return theData;
            }
            using (MemoryStream inStream = new MemoryStream(theData))
            using (MemoryStream outStream = new MemoryStream()) {
                // The offset and length select the slice of inStream to decrypt. For example, 100
                // bytes of prefixed data decrypt bytes 9 to 99.
                if (!theObjectEncryptor.DecryptObjectIntoBuffer(inStream, theDescription, offset, theData.Length - offset, outStream, ref error)) {
                    return null;
                }
                return outStream.ToArray();
            }
        }

        private static string StringValue(DictNode theDict, string theKey) {
            StringNode node = theDict.StringNodeForKey(theKey);
            return node == null ? null : node.StringValue();
        }

        /// <summary>
        /// A missing key, or a non-boolean node, reads as false.
        /// </summary>
        private static bool BoolValue(DictNode theDict, string theKey) {
            BooleanNode node = theDict.BooleanNodeForKey(theKey);
            return node != null && node.BoolValue();
        }

        /// <summary>
        /// Dates are stored as seconds since 1970 (real or integer).
        /// </summary>
        private static DateTime? DateValue(DictNode theDict, string theKey) {
            // A real node is tried first, then an integer node, and null comes back when neither
            // exists. A real value of 1500000000.5 keeps its half second; an integer value gives
            // whole seconds.
            RealNode realNode = theDict.RealNodeForKey(theKey);
            if (realNode != null) {
                return Dates.UtcDateWithTimeIntervalSince1970(realNode.DoubleValue());
            }
            IntegerNode intNode = theDict.IntegerNodeForKey(theKey);
            if (intNode != null) {
                return Dates.UtcDateWithTimeIntervalSince1970(intNode.LongValue());
            }
            return null;
        }
    }
}
