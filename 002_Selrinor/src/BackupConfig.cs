/*
 * Holds eleven backup settings and converts them to and from JSON: storage class, blob identifier
 * type, max packed item length, chunker version, computer name and serial, backup name, and the
 * WORM, encryption and Glacier flags plus a list of extra blob directories. New decodes UTF-8
 * bytes and reports any failure through FError. ToJSON writes the same eleven keys the JSON
 * constructor reads, with BlobIdentifierType as its int value, so JSON serialized from that
 * dictionary reads back into the same values.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using System.Reflection;
using log4net;

namespace Selrinor {
    public class BackupConfig {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Every exception, whether from a null array, bad JSON or a missing or mistyped key in the
        /// JToken constructor, is logged at debug level and returned as code -1 with the exception
        /// message.
        /// </summary>
        public static BackupConfig New(byte[] theData, ref FError error) {
            try {
                return new BackupConfig(JToken.Parse(Encoding.UTF8.GetString(theData)));
            } catch (Exception e) {
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }
        /// <summary>
        /// Stores the list reference as given, so later changes to the caller's list show through
        /// AdditionalUnpackedBlobDirs.
        /// </summary>
        public BackupConfig(string theBlobStorageClass, BlobIdentifierType theBlobIdentifierType, long theMaxPackedItemLength, int theChunkerVersion, string theComputerName, string theComputerSerial, string theBackupName, bool theIsWORM, bool theIsEncrypted, bool theContainsGlacierArchives, List<string> theAdditionalUnpackedBlobDirs) {
            this.BlobStorageClass = theBlobStorageClass;
            this.BlobIdentifierType = theBlobIdentifierType;
            this.MaxPackedItemLength = theMaxPackedItemLength;
            this.ChunkerVersion = theChunkerVersion;
            this.ComputerName = theComputerName;
            this.ComputerSerial = theComputerSerial;
            this.BackupName = theBackupName;
            this.IsWORM = theIsWORM;
            this.IsEncrypted = theIsEncrypted;
            this.ContainsGlacierArchives = theContainsGlacierArchives;
            this.AdditionalUnpackedBlobDirs = theAdditionalUnpackedBlobDirs;
        }
        /// <summary>
        /// Every key must be present, because Value&lt;T&gt; on a missing key throws. The int is
        /// cast to BlobIdentifierType with no range check, so an unknown number still yields an
        /// enum value. Called directly, this constructor throws rather than returning an FError.
        /// </summary>
        public BackupConfig(JToken theJSON) {
            this.BlobStorageClass = theJSON["blobStorageClass"].Value<string>();
            this.BlobIdentifierType = (BlobIdentifierType)theJSON["blobIdentifierType"].Value<int>();
            this.MaxPackedItemLength = theJSON["maxPackedItemLength"].Value<long>();
            this.ChunkerVersion = theJSON["chunkerVersion"].Value<int>();
            this.ComputerName = theJSON["computerName"].Value<string>();
            this.ComputerSerial = theJSON["computerSerial"].Value<string>();
            this.BackupName = theJSON["backupName"].Value<string>();
            this.IsWORM = theJSON["isWORM"].Value<bool>();
            this.IsEncrypted = theJSON["isEncrypted"].Value<bool>();
            this.ContainsGlacierArchives = theJSON["containsGlacierArchives"].Value<bool>();
            // ToObject builds a new list from the JSON array, so this instance owns it.
            this.AdditionalUnpackedBlobDirs = theJSON["additionalUnpackedBlobDirs"].ToObject<List<string>>();
        }
        /// <summary>
        /// Returns a new dictionary on each call. Its additionalUnpackedBlobDirs entry is the same
        /// list instance the config holds, not a copy.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            return new Dictionary<string, object>() {
				{"blobStorageClass", this.BlobStorageClass},
                {"blobIdentifierType", (int)this.BlobIdentifierType},
                {"maxPackedItemLength", this.MaxPackedItemLength},
                {"chunkerVersion", this.ChunkerVersion},
                {"computerName", this.ComputerName},
                {"computerSerial", this.ComputerSerial},
                {"backupName", this.BackupName},
                {"isWORM", this.IsWORM},
                {"isEncrypted", this.IsEncrypted},
                {"containsGlacierArchives", this.ContainsGlacierArchives},
                {"additionalUnpackedBlobDirs", this.AdditionalUnpackedBlobDirs}
            };
        }

        public string BlobStorageClass {
            get;
            private set;
        }
        public BlobIdentifierType BlobIdentifierType {
            get;
            private set;
        }
        public long MaxPackedItemLength {
            get;
            private set;
        }
        public int ChunkerVersion {
            get;
            private set;
        }
        /// <summary>
        /// ComputerName and BackupName are the only properties with public setters. All the others
        /// are fixed once constructed.
        /// </summary>
        public string ComputerName {
            get;
            set;
        }
        public string ComputerSerial {
            get;
            private set;
        }
        public string BackupName {
            get;
            set;
        }
        public bool IsWORM {
            get;
            private set;
        }
        public bool IsEncrypted {
            get;
            private set;
        }
        public bool ContainsGlacierArchives {
            get;
            private set;
        }
        public List<string> AdditionalUnpackedBlobDirs {
            get;
            private set;
        }
        private static string GetErrorDomain() {
            return "BackupConfigErrorDomain";
        }

        private BackupConfig() {
        }
    }
}
