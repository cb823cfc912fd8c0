using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// Identity and location of one backup folder, loaded from and written back to JSON with the
    /// same key names.
    /// </summary>
    public class BackupFolderInfo
    {
        /// <summary>
        /// Missing keys yield whatever JObjects returns for absent values; the two migration flags
        /// are plain bools, so they can never be null.
        /// </summary>
        public BackupFolderInfo(JObject theJSON) {
            this.UUID = JObjects.StringValue(theJSON, "uuid");
            this.Name = JObjects.StringValue(theJSON, "name");
            this.StorageClass = JObjects.StringValue(theJSON, "storageClass");
            this.LocalMountPoint = JObjects.StringValue(theJSON, "localMountPoint");
            this.DiskIdentifier = JObjects.StringValue(theJSON, "diskIdentifier");
            this.LocalPath = JObjects.StringValue(theJSON, "localPath");
            this.MigratedFromArq60 = JObjects.BoolValue(theJSON, "migratedFromArq60");
            this.MigratedFromArq5 = JObjects.BoolValue(theJSON, "migratedFromArq5");
        }

        public BackupFolderInfo(string theUUID, string theName, string theStorageClass, string theLocalMountPoint, string theDiskIdentifier, string theLocalPath, bool isMigratedFromArq60, bool isMigratedFromArq5) {
            this.UUID = theUUID;
            this.Name = theName;
            this.StorageClass = theStorageClass;
            this.LocalMountPoint = theLocalMountPoint;
            this.DiskIdentifier = theDiskIdentifier;
            this.LocalPath = theLocalPath;
            this.MigratedFromArq60 = isMigratedFromArq60;
            this.MigratedFromArq5 = isMigratedFromArq5;
        }

        #region Property
        /// <summary>
        /// Gets the UUID.
        /// </summary>
        /// <value>The UUID.</value>
        public string UUID { get; private set; }
        /// <summary>
        /// Gets the name.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; private set; }
        /// <summary>
        /// Returns the current mount point
        /// </summary>
        /// <value>The local mount point.</value>
        public string LocalMountPoint { get; private set; }
        /// <summary>
        /// Gets a value indicating whether this <see cref="Arq.BackupFolderInfo"/> is migrated from arq5.
        /// </summary>
        /// <value><c>true</c> if this instance is migrated from arq5; otherwise, <c>false</c>.</value>
        public bool MigratedFromArq5 { get; private set; }
        /// <summary>
        /// Gets a value indicating whether this <see cref="Arq.BackupFolderInfo"/> is migrated from arq60.
        /// </summary>
        /// <value><c>true</c> if this instance is migrated from arq60; otherwise, <c>false</c>.</value>
        public bool MigratedFromArq60 { get; private set; }
        /// <summary>
        /// Gets the device identifier.
        /// </summary>
        /// <value>The device identifier.</value>
        public string DiskIdentifier { get; private set; }
        /// <summary>
        /// Gets the local path.
        /// </summary>
        /// <value>The local path.</value>
        public string LocalPath { get; private set; }
        /// <summary>
        /// Gets the storage class.
        /// </summary>
        /// <value>The storage class.</value>
        public string StorageClass { get; private set; }
        #endregion

        /// <summary>
        /// convert back to dictionary
        /// </summary>
        /// <returns>The JSON dictionary.</returns>
        public Dictionary<string, object> ToJSON() {
            // "uuid" is always written, even when null; the other strings are left out when null,
            // while both flags are always written so a round trip keeps an explicit false.
            Dictionary<string, object> dictionary = new Dictionary<string, object>() {
                { "uuid", this.UUID }
            };
            Dictionaries.SetIfNotNil(dictionary, "name", this.Name);
            Dictionaries.SetIfNotNil(dictionary, "storageClass", this.StorageClass);
            Dictionaries.SetIfNotNil(dictionary, "localMountPoint", this.LocalMountPoint);
            Dictionaries.SetIfNotNil(dictionary, "diskIdentifier", this.DiskIdentifier);
            Dictionaries.SetIfNotNil(dictionary, "localPath", this.LocalPath);
            dictionary["migratedFromArq60"] = this.MigratedFromArq60;
            dictionary["migratedFromArq5"] = this.MigratedFromArq5;
            return dictionary;
        }
    }
}
