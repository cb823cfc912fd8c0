/*
 * Wraps a stored storage-location record in one file-system facade. Init reads the location's
 * provider type and loads its password and key passphrase. It then builds the matching backend
 * into _itemFS and fixes a PathPrefix. Most public operations join the caller's relative path onto
 * PathPrefix and forward to that backend, so callers work only with relative paths. Instances come
 * only from the New factories, because the constructor is private and Init must fill _itemFS
 * first. CreateFile is the one operation that inspects data before forwarding: it refuses buffers
 * that begin with long runs of zero bytes.
 */
using Selrinor;
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor
{
    public class StorageLocationFS
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Limit on a run of leading zero bytes in CreateFile's second scan. An all-zero run of
        /// exactly 128 bytes still passes, while 129 or more is refused with code -139.
        /// </summary>
        private const int MAX_ALLOWED_NULLS = 128;

        /// <summary>
        /// Backend chosen by Init from the provider type; every forwarding method below goes
        /// through it.
        /// </summary>
        private ItemFS _itemFS;

        /// <summary>
        /// Uses "/temp" as the temp relative path. Returns null with error set when Init fails, but
        /// an unrecognized provider type throws instead.
        /// </summary>
        public static StorageLocationFS New(StorageLocation theStorageLocation, OpDelegate theOD, ref FError error) {
            return new StorageLocationFS().Init(theStorageLocation, "/temp", theOD, ref error);
        }
        /// <summary>
        /// The temp path is handed as given to the SFTP and network-volume backends, and joined
        /// onto PathPrefix for local folders.
        /// </summary>
        public static StorageLocationFS New(StorageLocation theStorageLocation, string theTempRelativePath, OpDelegate theOD, ref FError error) {
            return new StorageLocationFS().Init(theStorageLocation, theTempRelativePath, theOD, ref error);
        }

        public long StorageLocationDbId { get; private set; }
        /// <summary>
        /// Stays null when the location has no password, or when the lookup failed with code -2,
        /// which Init tolerates.
        /// </summary>
        public string Password { get; private set; }
        public string PrivateKeyPassphrase { get; private set; }
        /// <summary>
        /// Set in every branch of Init to record which backend was built.
        /// </summary>
        public SLFSType SLFSType { get; private set; }
        /// <summary>
        /// True only for the SFTP, network-volume and local-folder branches, the ones that pass a
        /// temp path to their backend.
        /// </summary>
        public bool UsesTempFiles { get; private set; }
        /// <summary>
        /// Root that relative paths are joined onto. For folders it is built from a volume's mount
        /// point or UNC path; for every other provider it is copied from the location's Path.
        /// </summary>
        public string PathPrefix { get; private set; }
        /// <summary>
        /// Left true for every provider except non-network local folders, where Init sets it to
        /// false.
        /// </summary>
        public bool CachesPacksLocally { get; private set; }



        public Dictionary<string, Item> ItemsByName(string theRelativePath, OpDelegate theOD, ref FError error) {
            return _itemFS.ItemsByNameInDirectory(Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), theOD, ref error);
        }
        public Item ItemAtRelativePath(string theRelativePath, OpDelegate theOD, ref FError error) {
            return _itemFS.ItemAtPath(Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), theOD, ref error);
        }
        public byte[] ContentsOfFileAtRelativePath(string theRelativePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return ContentsOfFileAtRelativePath(theRelativePath, true, theDTD, theOD, ref error);
        }
        /// <summary>
        /// The one-argument-shorter overload above passes true for theRefreshItemIdCacheIfNotFound;
        /// this one lets the caller choose.
        /// </summary>
        public byte[] ContentsOfFileAtRelativePath(string theRelativePath, bool theRefreshItemIdCacheIfNotFound, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return _itemFS.ContentsOfFile(Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), theRefreshItemIdCacheIfNotFound, theDTD, theOD, ref error);
        }
        public byte[] ContentsOfRange(long offset, long length, string theRelativePath, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return _itemFS.ContentsOfRange(offset, length, Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), theDTD, theOD, ref error);
        }
        /// <summary>
        /// Unlike ContentsOfRange, the bytes go into the caller's stream and only success or
        /// failure is returned.
        /// </summary>
        public bool ReadContentsOfRange(long offset, long length, string theRelativePath, MemoryStream theStream, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return _itemFS.ReadContentsOfRange(offset, length, Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), theStream, theDTD, theOD, ref error);
        }
        /// <summary>
        /// Wraps all of theData in a MemoryStream (offset 0, length theData.Length) and disposes it
        /// once the stream overload returns.
        /// </summary>
        public Item CreateFile(string theStreamDescription, byte[] theData, string theRelativePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            using (MemoryStream replyBody = new MemoryStream(theData)) {
                return CreateFile(replyBody, theStreamDescription, 0, theData.Length, theRelativePath, theStorageClass, theLockUntilUtc, theWorkBuffer, theDTD, theOD, ref error);
            }
        }
        /// <summary>
        /// Two scans run before any write. CheckBuffer fails if the first min(length, 100) bytes
        /// from offset are all zero. The loop below then counts the leading zero run and refuses it
        /// past MAX_ALLOWED_NULLS. Only then does the backend receive the stream, offset and
        /// length.
        /// </summary>
        public Item CreateFile(MemoryStream theStream, string theStreamDescription, long offset, long length, string theRelativePath, string theStorageClass, DateTime? theLockUntilUtc, MemoryStream theWorkBuffer, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            FError err = null;
            string thePath = Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath);
            // CheckBuffer fails with code -47 for an all-zero prefix and with code -1 if reading
            // the stream throws. Either way nothing is written.
            if(!CheckBuffer(theStream, offset, length, ref err)) {
                error = err;
                log.Error("failed to write bytes (offset " + offset.ToString() + ",length " + length.ToString() + "): " + err.Description);
                return null;
            }
            bool foundNonNull = false;
            long nullCount = 0;
            byte[] buf = new byte[1];

            // Check for more than MAX_ALLOWED_NULLS null bytes.
            theStream.Position = offset;
            // Reads one byte at a time from offset. nullCount ends as the number of leading zero
            // bytes seen, or length if all are zero. For example, bytes 00 00 05 stop with
            // nullCount 2 and foundNonNull set.
            for (nullCount = 0; nullCount < length; nullCount++) {
                // A stream that ends early stops the scan without failing. foundNonNull stays
                // false, so the count so far is still compared with the limit.
                if (theStream.Read(buf, 0, 1) < 1) {
                    log.Warn("unexpected EOF checking for nulls in " + theStreamDescription);
                    break;
                }
                if (buf[0] != 0) {
                    foundNonNull = true;
                    break;
                }
            }
            // Both conditions must hold to refuse. A buffer containing any non-zero byte passes
            // however many zeros lead it, and an all-zero buffer of at most 128 bytes also passes.
            if(!foundNonNull && nullCount > MAX_ALLOWED_NULLS) {
                error = new FError(GetErrorDomain(), -139, "Encountered " + nullCount.ToString() + " unexpected null(s) from " + theStreamDescription + " when creating " + theRelativePath);
                return null;
            }

            // The scans have moved theStream.Position past offset, so the offset and length are
            // passed on explicitly.
            return _itemFS.CreateFile(theStream, theStreamDescription, offset, length, thePath, theStorageClass, theLockUntilUtc, theWorkBuffer, theDTD, theOD, ref error);
        }
        public bool RemoveFileAtRelativePath(string theRelativePath, string theVersionIds, OpDelegate theOD, ref FError error) {
            string path = Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath);
            // Logs the full joined path before the backend deletes it.
            log.Info("deleting file " + path);
            return _itemFS.RemoveFileAtPath(path, theVersionIds, theOD, ref error);
        }
        public bool RemoveDirectoryAtRelativePath(string theRelativePath, OpDelegate theOD, ref FError error) {
            return _itemFS.RemoveDirectoryAtPath(Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), theOD, ref error);
        }
        public ulong? FreeBytesAtRelativePath(string theRelativePath, ref FError error) {
            return _itemFS.FreeBytesAtPath(Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), ref error);
        }
        public bool ClearItemIdCache(ref FError error) {
            return _itemFS.ClearItemIdCache(ref error);
        }
        public bool? IsObjectLockEnabled(ref FError error) {
            // Queries the location's root, PathPrefix itself, rather than a path beneath it.
            return _itemFS.IsObjectLockEnabledForPath(PathPrefix, ref error);
        }
        public bool LockFileAtRelativePath(string theRelativePath, DateTime theLockUntilUtc, OpDelegate theOD, ref FError error) {
            return _itemFS.LockFileAtPath(Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), theLockUntilUtc, theOD, ref error);
        }
        public bool? OAuthTokenIsValidAtPath(string thePath, ref FError storageLocationError, ref FError error) {
            // Unlike the other forwarders, thePath reaches the backend unchanged, without
            // PathPrefix. The backend fills the location error and the general error separately.
            return _itemFS.OAuthTokenIsvalidAtPath(thePath, ref storageLocationError, ref error);
        }
        /// <summary>
        /// Same listing as ItemsByName, but also forwards the include-deleted flag.
        /// </summary>
        public Dictionary<string, Item> ItemsByNameIncludingDeleted(string theRelativePath, bool theIncludeDeletedItems, OpDelegate theOD, ref FError error) {
            return _itemFS.ItemsByNameInDirectory(Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), theIncludeDeletedItems, theOD, ref error);
        }
        public byte[] ContentsOfFileAtRelativePathWithGeneration(string theRelativePath, string theGeneration, DataTransferDelegate theDTD, OpDelegate theOD, ref FError error) {
            return _itemFS.ContentsOfFileWithGeneration(Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), theGeneration, theDTD, theOD, ref error);
        }
        public bool RewriteFileAtRelativePath(string theRelativePath, string theGeneration, DateTime? theLockUntilUtc, OpDelegate theOD, ref FError error) {
            return _itemFS.RewriteFileAtPath(Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), theGeneration, theLockUntilUtc, theOD, ref error);
        }
        public bool RecoverDeletedFileAtRelativePath(string theRelativePath, string theVersionIds, OpDelegate theOD, ref FError error) {
            return _itemFS.RecoverDeletedFileAtPath(Strings.GetStringByAppendingPathComponent(PathPrefix, theRelativePath), theVersionIds, theOD, ref error);
        }

        #region internal
        /// <summary>
        /// Private, so an instance exists only through New, which runs Init straight after.
        /// </summary>
        private StorageLocationFS() {
        }

        /// <summary>
        /// Domain attached to every FError created in this class.
        /// </summary>
        private string GetErrorDomain() {
            return "StorageLocationFSErrorDomain";
        }

        /// <summary>
        /// Fills the properties and _itemFS for one provider type. Returns this on success, or null
        /// with error set. Secrets are loaded first because most branches pass Password, and SFTP
        /// passes PrivateKeyPassphrase, into their backend. theStorageLocation.DbId must have a
        /// value, since Nullable.Value throws otherwise.
        /// </summary>
        private StorageLocationFS Init(StorageLocation theStorageLocation, string theTempRelativePath, OpDelegate theOD, ref FError error) {

            StorageLocationDbId = theStorageLocation.DbId.Value;
            // Defaults that only the SFTP and folder branches change.
            CachesPacksLocally = true;
            UsesTempFiles = false;

            if (theStorageLocation.HasPassword) {
                FError secretError = null;
                Secret password = Secret.ExistingPasswordForStorageLocationId(theStorageLocation.DbId.Value, ref secretError);
                if (password == null) {
                    // A missing password with lookup code -2 is tolerated and leaves Password
                    // null. Any other code ends Init with that error.
                    if (secretError.Code != -2) {
                        error = secretError;
                        return null;
                    }
                } else {
                    Password = password.StringValue;
                }
            }
            if (theStorageLocation.HasPrivateKeyPassphrase) {
                // Unlike the password, any failure here ends Init, and the lookup writes straight
                // into the caller's error.
                Secret privKeyPassphrase = Secret.ExistingPrivateKeyPassphraseForStorageLocationId(theStorageLocation.DbId.Value, ref error);
                if (privKeyPassphrase == null) {
                    return null;
                }
                PrivateKeyPassphrase = privKeyPassphrase.StringValue;
            }
            // The six S3-style types share one pattern. UpdateBucketVersioningForStorageLocation
            // runs first because S3ItemFS is given S3BucketVersioningIsOn.Value. The backend is
            // then built from the location's host, port, SSL flag, username, Password and region.
            if (theStorageLocation.ProviderType.Equals(ProviderType.S3)) {
                if (!UpdateBucketVersioningForStorageLocation(theStorageLocation, theOD, ref error)) {
                    return null;
                }
                SLFSType = SLFSType.kSLFSTypeS3;
                // Within the S3-style group, only this branch checks that a username and password
                // are present before building the backend.
                if (theStorageLocation.Username == null) {
                    error = new FError(GetErrorDomain(), -1, "missing username");
                    return null;
                }
                if (Password == null) {
                    error = new FError(GetErrorDomain(), -1, "missing password");
                    return null;
                }
                _itemFS = new S3ItemFS(theStorageLocation.Hostname, theStorageLocation.Port, theStorageLocation.UseSSL, theStorageLocation.Username, Password, theStorageLocation.RegionName, true, theStorageLocation.S3BucketVersioningIsOn.Value);
                // The location's Path becomes the prefix; its second '/'-separated segment is what
                // the versioning check reads as the bucket name.
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.WASABI)) {
                if (!UpdateBucketVersioningForStorageLocation(theStorageLocation, theOD, ref error)) {
                    return null;
                }
                SLFSType = SLFSType.kSLFSTypeWasabi;
                _itemFS = new S3ItemFS(theStorageLocation.Hostname, theStorageLocation.Port, theStorageLocation.UseSSL, theStorageLocation.Username, Password, theStorageLocation.RegionName, true, theStorageLocation.S3BucketVersioningIsOn.Value);
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.FILEBASE)) {
                if (!UpdateBucketVersioningForStorageLocation(theStorageLocation, theOD, ref error)) {
                    return null;
                }
                SLFSType = SLFSType.kSLFSTypeFilebase;
                _itemFS = new S3ItemFS(theStorageLocation.Hostname, theStorageLocation.Port, theStorageLocation.UseSSL, theStorageLocation.Username, Password, theStorageLocation.RegionName, true, theStorageLocation.S3BucketVersioningIsOn.Value);
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.MEGAS4)) {
                if (!UpdateBucketVersioningForStorageLocation(theStorageLocation, theOD, ref error)) {
                    return null;
                }
                SLFSType = SLFSType.kSLFSTypeMegaS4;
                _itemFS = new S3ItemFS(theStorageLocation.Hostname, theStorageLocation.Port, theStorageLocation.UseSSL, theStorageLocation.Username, Password, theStorageLocation.RegionName, true, theStorageLocation.S3BucketVersioningIsOn.Value);
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.STORJ)) {
                if (!UpdateBucketVersioningForStorageLocation(theStorageLocation, theOD, ref error)) {
                    return null;
                }
                SLFSType = SLFSType.kSLFSTypeStorj;
                _itemFS = new S3ItemFS(theStorageLocation.Hostname, theStorageLocation.Port, theStorageLocation.UseSSL, theStorageLocation.Username, Password, theStorageLocation.RegionName, true, theStorageLocation.S3BucketVersioningIsOn.Value);
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.S3_COMPATIBLE)) {
                if (!UpdateBucketVersioningForStorageLocation(theStorageLocation, theOD, ref error)) {
                    return null;
                }
                SLFSType = SLFSType.kSLFSTypeS3Compatible;
                _itemFS = new S3ItemFS(theStorageLocation.Hostname, theStorageLocation.Port, theStorageLocation.UseSSL, theStorageLocation.Username, Password, theStorageLocation.RegionName, true, theStorageLocation.S3BucketVersioningIsOn.Value);
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.AMAZON_DRIVE)) {
                SLFSType = SLFSType.kSLFSTypeAmazonDrive;
                // Backends built through a New factory can return null with error set, so this
                // branch and the B2, pCloud and Google Drive branches check for null before
                // continuing.
                _itemFS = AmazonDriveItemFS.New(theStorageLocation.DbId.Value, Password, theOD, ref error);
                if (_itemFS == null) {
                    return null;
                }
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.B2)) {
                SLFSType = SLFSType.kSLFSTypeB2;
                _itemFS = B2ItemFS.New(theStorageLocation.DbId.Value, theStorageLocation.Username, Password, ref error);
                if (_itemFS == null) {
                    return null;
                }
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.DROPBOX)) {
                SLFSType = SLFSType.kSLFSTypeDropbox;
                _itemFS = new Dropbox(Password);
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.ONE_DRIVE)) {
                SLFSType = SLFSType.kSLFSTypeOneDrive;
                // Password is passed as the refresh-token argument. The second argument is false
                // here and true in the SharePoint branch.
                _itemFS = MSGraphFactory.Shared.MSGraphWithRefreshToken(Password, false);
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.SHARE_POINT)) {
                SLFSType = SLFSType.kSLFSTypeSharePoint;
                _itemFS = MSGraphFactory.Shared.MSGraphWithRefreshToken(Password, true);
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.PCLOUD)) {
                SLFSType = SLFSType.kSLFSTypePCloud;
                _itemFS = PCloudItemFS.New(theStorageLocation.DbId.Value, Password, theStorageLocation.Hostname, ref error);
                if (_itemFS == null) {
                    return null;
                }
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.GOOGLE_CLOUD_STORAGE)) {
                // Versioning for this provider comes from a separate helper. If
                // S3BucketVersioningIsOn is still null afterwards, the ternary below passes false.
                if (!UpdateGCSBucketVersioningForStorageLocation(theStorageLocation, theOD, ref error)) {
                    return null;
                }
                SLFSType = SLFSType.kSLFSTypeGoogleCloudStorage;
                _itemFS = new GoogleCloudStorageItemFS(Password, theStorageLocation.S3BucketVersioningIsOn != null ? (bool)theStorageLocation.S3BucketVersioningIsOn : false);
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.GOOGLE_DRIVE)) {
                SLFSType = SLFSType.kSLFSTypeGoogleDrive;
                _itemFS = GoogleDriveItemFS.New(theStorageLocation.DbId.Value, theStorageLocation.Path, theStorageLocation.Username, Password, theStorageLocation.OauthClientName, ref error);
                if (_itemFS == null) {
                    return null;
                }
                PathPrefix = theStorageLocation.Path;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.SFTP)) {
                SLFSType = SLFSType.kSLFSTypeSFTP;
                // Receives both the location's Path and the temp relative path; the temp path is
                // not joined onto PathPrefix here.
                _itemFS = new SFTPItemFS(theStorageLocation.Hostname, theStorageLocation.Port, theStorageLocation.Username, Password, theStorageLocation.PrivateKeyPath, PrivateKeyPassphrase, false, theStorageLocation.Path, theTempRelativePath);
                PathPrefix = theStorageLocation.Path;
                UsesTempFiles = true;
            } else if (theStorageLocation.ProviderType.Equals(ProviderType.FOLDER)) {
                SLFSType = SLFSType.kSLFSTypeFolder;
                if (theStorageLocation.Path.StartsWith("//")) {
                    // Network volume. Expect the form "//networkVolumeName:/path", similar to DiskIdentifier's format.
                    // networkVolumeName can be an IP address or DNS name.
                    string[] parts = theStorageLocation.Path.Split(new char[] { ':' });
                    // Exactly one ':' is required. For example, "//host:/backups" splits into
                    // "//host" and "/backups", while "//host" or "//a:/b:c" fail.
                    if (parts.Length != 2) {
                        error = new FError(GetErrorDomain(), -1, "unexpected network-volume storage location path: " + theStorageLocation.Path);
                        return null;
                    }
                    string networkVolumeUNCPath = parts[0];
                    string volumePath = parts[1];
                    NetworkVolume networkVolume = NetworkVolume.ExistingWithUNCPath(networkVolumeUNCPath, ref error);
                    if (networkVolume == null) {
                        return null;
                    }
                    // Same rule as the location password: a missing secret with code -2 is allowed
                    // and means no password is passed.
                    FError secretError = null;
                    Secret networkVolumePassword = Secret.ExistingPasswordForUNCPath(networkVolumeUNCPath, ref secretError);
                    if (networkVolumePassword == null && secretError.Code != -2) {
                        error = secretError;
                        return null;
                    }
                    string passwordString = networkVolumePassword != null ? networkVolumePassword.StringValue : null;
                    UNCItemFS itemFS = UNCItemFS.New(networkVolume.Protocol, networkVolume.UNCPath, theTempRelativePath, networkVolume.Username, passwordString, ref error);
                    if (itemFS == null) {
                        return null;
                    }
                    _itemFS = itemFS;
                    // In the "//host:/backups" example, the prefix is the NetworkVolume's recorded
                    // UNC path joined with "/backups".
                    PathPrefix = Strings.GetStringByAppendingPathComponent(networkVolume.UNCPath, volumePath);
                    UsesTempFiles = true;
                } else {
                    Volume volume = null;
                    if (theStorageLocation.Path.Contains(":")) {
                        // Path looks like "disk341s1:/path" which is DiskIdentifier.
                        string[] parts = theStorageLocation.Path.Split(new char[] { ':' });
                        if (parts.Length != 2) {
                            error = new FError(GetErrorDomain(), -1, "invalid folder storage location path: " + theStorageLocation.Path);
                            return null;
                        }
                        string diskIdentifier = parts[0];
                        string _path = parts[1];
                        // An identifier followed by ':' with nothing after it refers to the volume
                        // root.
                        if (_path.Equals("")) {
                            _path = "/";
                        }
                        // The volume lookup runs synchronously on the main queue. volume is
                        // captured by the lambda and read only after ProcessSync returns.
                        DispatchQueue.GetMainQueue().ProcessSync(() => {
                            volume = VolumeManager.Shared.VolumeForDiskIdentifier(diskIdentifier);
                            if (volume == null) {
                                // Attempt to get a volume for the path itself.
                                FError getVolForPathError = null;
                                // Falls back to treating the identifier text as a path. This
                                // lookup's error is discarded; only a still-null volume is
                                // reported below.
                                volume = VolumeManager.Shared.VolumeForPath(parts[0], ref getVolForPathError);
                            }
                        });
                        if (volume == null) {
                            log.Error("volume " + parts[0] + " not found for storage location " + theStorageLocation.Name);
                            error = new FError(GetErrorDomain(), -1, "volume not found for storage location " + theStorageLocation.Name);
                            return null;
                        }
                        // The prefix is rebuilt from the volume's current mount point plus the
                        // path part, rather than taken from Path.
                        PathPrefix = Strings.GetStringByAppendingPathComponent(volume.MountPoint, _path);
                    } else {
                        // A path without ':' must lie on a volume the manager knows; the prefix
                        // then stays the path as given.
                        FError volumeError = null;
                        DispatchQueue.GetMainQueue().ProcessSync(() => {
                            volume = VolumeManager.Shared.VolumeForPath(theStorageLocation.Path, ref volumeError);
                        });
                        if (volume == null) {
                            log.Error("volume for path " + theStorageLocation.Path + ": " + volumeError.Description);
                            error = new FError(GetErrorDomain(), -1, "volume not found for storage location " + theStorageLocation.Name);
                            return null;
                        }
                        PathPrefix = theStorageLocation.Path;
                    }
                    // Both local cases meet here. The backend gets the volume's mount point and a
                    // temp folder under PathPrefix, for example PathPrefix plus "/temp" with the
                    // default New.
                    _itemFS = new LocalItemFS(volume.MountPoint, Strings.GetStringByAppendingPathComponent(PathPrefix, theTempRelativePath));
                    UsesTempFiles = true;
                    CachesPacksLocally = false;
                }
            } else if (theStorageLocation.ProviderType.Equals("arqpremium")) {
                // This branch is matched by a string literal rather than a ProviderType constant.
                SLFSType = SLFSType.kSLFSTypeArqPremium;
                // When the region is missing, the code tries to fetch it and replaces the local
                // theStorageLocation with the returned record. A failure is only logged here; the
                // next check decides.
                if (theStorageLocation.RegionName == null) {
                    FError regionError = null;
                    StorageLocation newStorageLocation = theStorageLocation.UpdateSelrinorPremiumRegionName(ref regionError);
                    if (newStorageLocation == null) {
                        log.Error("failed to get region name for Selrinor Premium: " + regionError.Description);
                    } else {
                        theStorageLocation = newStorageLocation;
                    }
                }
                if (theStorageLocation.RegionName == null) {
                    error = new FError(GetErrorDomain(), -1, "Missing Selrinor Premium region name. Please email support@vendor.example for assistance.");
                    return null;
                }
                // Reads the license from a local file; its ComputerSerial is passed to the backend
                // with Password and the region.
                ArqLicense license = ArqLicense.NewFromLocalFile(ref error);
                if (license == null) {
                    return null;
                }
                _itemFS = new ArqPremiumItemFS(Password, license.ComputerSerial, theStorageLocation.RegionName);
                if (_itemFS == null) {
                    return null;
                }
                PathPrefix = theStorageLocation.Path;
            } else {
                // Throws instead of returning null, so a caller of New gets an exception for an
                // unrecognized provider type.
                throw new Exception("unknown StorageLocation type " + theStorageLocation.ProviderType);
            }
            return this;
        }

        /// <summary>
        /// Returns true as soon as any of the first min(length, 100) bytes from offset is non-zero.
        /// Otherwise it counts the full zero run, only for logging, and fails with code -47. A zero
        /// length reads nothing and fails. For example, length 5000 with 300 leading zeros fails
        /// after 100 reads and logs a full count of 300. Any exception while reading becomes code
        /// -1.
        /// </summary>
        private bool CheckBuffer(MemoryStream theStream, long offset, long length, ref FError error) {
            try {
                long placesToCheck = length;
                if (placesToCheck > 100) {
                    placesToCheck = 100;
                }
                theStream.Position = offset;
                byte[] buf = new byte[1];
                for (long i = 0; i < placesToCheck; i++) {
                    theStream.Read(buf, 0, 1);
                    if (buf[0] != 0) {
                        return true;
                    }
                }
                log.Error("found " + placesToCheck.ToString() + " leading nulls in buffer");
                long fullCount = placesToCheck;
                for (fullCount = placesToCheck; fullCount < length; fullCount++) {
                    theStream.Read(buf, 0, 1);
                    if (buf[0] != 0) {
                        break;
                    }
                }
                log.Error("full count: found " + fullCount.ToString() + " leading nulls in " + length.ToString() + "-byte buffer");
                error = new FError(GetErrorDomain(), -47, "A critical error has occurred with your backup data. Please email support@vendor.example immediately so we can resolve it.");
                return false;
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "CheckBuffer: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Acts only while versioning is unknown (null). It takes the bucket name from the second
        /// '/'-separated segment of Path, asks the endpoint, then stores and saves the answer, so
        /// later Inits skip the query. For example, "/mybucket/backups" splits into "", "mybucket"
        /// and "backups". A failed query is logged and stored as false. Only a failed Save returns
        /// false, and a Path with no '/' returns true with the value left null.
        /// </summary>
        private bool UpdateBucketVersioningForStorageLocation(StorageLocation theStorageLocation, OpDelegate theOD, ref FError error) {
            if (theStorageLocation.S3BucketVersioningIsOn == null) {
                string[] pathcs = theStorageLocation.Path.Split(new char[] { '/' });
                if (pathcs.Length > 1) {
                    // Path = "/<bucketname>/path"
                    string bucketName = pathcs[1];
                    log.Info("checking for versioning on bucket " + bucketName);
                    // Signs requests with the username, Password and region. Password must already
                    // be loaded, which is why Init reads secrets before any provider branch.
                    S3Service s3svc = new S3Service(new SignatureV4AuthorizationProvider(theStorageLocation.Username, Password, theStorageLocation.RegionName), theStorageLocation.Hostname, theStorageLocation.Port, theStorageLocation.UseSSL, true);
                    FError getVersioningError = null;
                    bool? versioningIsOn = s3svc.IsVersioningEnabledForS3BucketName(bucketName, theOD, ref getVersioningError);
                    if (versioningIsOn == null) {
                        log.Error("error getting versioning for bucket " + bucketName + ": " + getVersioningError.Description);
                        versioningIsOn = false;
                    }
                    theStorageLocation.S3BucketVersioningIsOn = (bool)versioningIsOn;
                    if (!theStorageLocation.Save(ref error)) {
                        return false;
                    }
                    log.Info("bucket versioning for storage location " + theStorageLocation.DbId.Value.ToString() + " is " + ((bool)versioningIsOn ? "ON" : "OFF"));
                }
            }
            return true;
        }

        /// <summary>
        /// Same flow as the S3 helper, but the bucket is the third segment. For example,
        /// "/google-cloud-storage/mybucket/x" yields "mybucket", and a Path with fewer than three
        /// segments leaves the value null.
        /// </summary>
        private bool UpdateGCSBucketVersioningForStorageLocation(StorageLocation theStorageLocation, OpDelegate theOD, ref FError error) {
            if (theStorageLocation.S3BucketVersioningIsOn == null) {
                string[] pathcs = theStorageLocation.Path.Split(new char[] { '/' });
                if (pathcs.Length > 2) {
                    // Path = "/google-cloud-storage/<bucketname>/path"
                    string bucketName = pathcs[2];
                    log.Info("checking for versioning on GCS bucket " + bucketName);
                    var gcs = new GoogleCloudStorage(Password);
                    FError getVersioningError = null;
                    // The flag stored in S3BucketVersioningIsOn is the result of
                    // IsObjectRetentionEnabledForBucket; a failed query is stored as false.
                    bool? versioningIsOn = gcs.IsObjectRetentionEnabledForBucket(bucketName, theOD, ref getVersioningError);
                    if (versioningIsOn == null) {
                        log.Error("error checking GCS bucket versioning for " + bucketName + ": " + getVersioningError.Description);
                        versioningIsOn = false;
                    }
                    theStorageLocation.S3BucketVersioningIsOn = (bool)versioningIsOn;
                    if (!theStorageLocation.Save(ref error)) {
                        return false;
                    }
                    log.Info("GCS bucket versioning for storage location " + theStorageLocation.DbId.Value.ToString() + " is " + ((bool)versioningIsOn ? "ON" : "OFF"));
                }
            }
            return true;
        }
        #endregion
    }
}
