/*
 * Reads backup data and imported settings for an ArqServer. Three read methods resolve a storage
 * location by database id, open it through StorageLocationFS, find an encryption password and
 * build a Decryptor. They then return snapshot, backup-record or tree data, mostly as dictionaries
 * ready for JSON. LoadArq5Settings reads the app_config.plist and target files under
 * Arq5LibraryDir. It turns license, logging, network, throttle and email settings and each target
 * into licenses, storage locations, secrets and backup plans. LoadArq5NetworkVolumes supplies the
 * network volumes that target paths are matched against. Errors come back through ref FError with
 * a null or false result.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    public partial class ArqServer:AgentDelegate,FenneDorConfigDelegate {

        /// <summary>
        /// Returns a dictionary whose shape depends on the top-level items in the backup set
        /// folder. A "backupfolders.json" item is checked first, then any of "snapshots", "blobs",
        /// "blobpacks" or "treepacks", then "buckets". If none of these is present, the result is
        /// an empty dictionary. Returns null with error set on failure.
        /// </summary>
        public Dictionary<string,object> SnapshotJSONData(string theBackupSetUUID,long theStorageLocationDbId,string theEncryptionPassword,long theLimit,ref FError error) {
            // Scratch error for calls where an ERROR_NOT_FOUND code is tolerated; it is copied
            // into error only when the code is something else.
            FError e4 = null;
            StorageLocation sl = this.StorageLocationWithDbId(theStorageLocationDbId,ref error);
            if(sl == null) {
                return null;
            }
            StorageLocationFS sfs = StorageLocationFS.New(sl,null,ref error);
            if(sfs == null) {
                return null;
            }
            // With no password given, the active backup plan's password for this location and set
            // is used. A not-found result leaves the password null, and any other failure aborts.
            if(theEncryptionPassword == null) {
                theEncryptionPassword = this.EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(theStorageLocationDbId,theBackupSetUUID,ref e4);
                if(theEncryptionPassword == null && e4.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                    error = e4;
                    return null;
                }
            }

            // Lists the backup set's folder by item name; the keys decide which of the branches
            // below runs.
            Dictionary<string,Item> itemsByName = sfs.ItemsByName("/" + theBackupSetUUID,null,ref error);
            if(itemsByName == null) {
                return null;
            }
            // backupfolders.json layout: one backupfolder.json per folder UUID under
            // "/<set>/backupfolders", each optionally encrypted.
            if(itemsByName.ContainsKey("backupfolders.json")) {
                // An ERROR_NOT_FOUND result leaves dec null, and later steps read the files
                // without decrypting them.
                Decryptor dec = this.DecryptorForBackupSetUUID(theBackupSetUUID,sfs,theEncryptionPassword,ref e4);
                if(dec == null && e4.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                    error = e4;
                    return null;
                }
                // Each key of this listing is taken as a folder UUID and used to build that
                // folder's JSON path.
                Dictionary<string,Item> itemsByFolder = sfs.ItemsByName("/" + theBackupSetUUID + "/backupfolders",null,ref error);
                if(itemsByFolder == null) {
                    return null;
                }
                List<Dictionary<string,object>> backupFolderInfos = new List<Dictionary<string,object>>();
                // One BufferSet is reused for every folder, so each read overwrites the previous
                // folder's data; it is disposed when the loop ends or a return leaves it.
                using(BufferSet bs = new BufferSet()) {
                    foreach(String folderUUID in itemsByFolder.Keys) {
                        string path = "/" + theBackupSetUUID + "/backupfolders/" + folderUUID + "/backupfolder.json";
                        // Fills bs.EncryptedCompressedBuffer with the file's bytes; on failure
                        // only an ERROR_NOT_FOUND code lets the loop continue.
                        if(!sfs.ReadContentsOfRange(-1,-1,path,bs.EncryptedCompressedBuffer,null,null,ref e4)) {
                            if(e4.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                                error = e4;
                                return null;
                            }
                            else {
                                log.Warn("backup folder json file missing: " + path);
                                BackupFolderInfo fi;
                                // With no decryptor but an encryptedkeyset.dat present, the set is
                                // treated as encrypted without a password and the call fails with
                                // CANCELED.
                                if(dec == null) {
                                    string encKeySetFilePath = "/" + theBackupSetUUID + "/encryptedkeyset.dat";
                                    Item encKeySetItem = sfs.ItemAtRelativePath(encKeySetFilePath,null,ref error);
                                    if(encKeySetItem != null) {
                                        error = new FError(GetErrorDomain(),FErrorCode.CANCELED,"no encryption password given");
                                        return null;
                                    }
                                }
                                // A missing backupfolder.json still yields an entry: a
                                // BackupFolderInfo holding only the folder UUID and "STANDARD",
                                // with the rest null or false.
                                fi = new BackupFolderInfo(folderUUID,null,"STANDARD",null,null,null,false,false);
                                backupFolderInfos.Add(fi.ToJSON());
                            }
                        }
                        else {
                            MemoryStream ms = bs.EncryptedCompressedBuffer;
                            if(dec != null) {
                                // Decrypts the whole buffer (offset 0 to ms.Length) into
                                // bs.CompressedBuffer; ms is then switched to that buffer so the
                                // parse below reads the plaintext.
                                if(!dec.Decrypt(ms,"backupfolder JSON " + path,0,ms.Length,true,bs.CompressedBuffer,ref error)) {
                                    log.Debug("failed to decrypt " + path + ": " + error.Description);
                                    return null;
                                }
                                ms = bs.CompressedBuffer;
                            }
                            else {
                                // Same encrypted-set check as the missing-file case: reading a
                                // file without a decryptor is refused when the set has an
                                // encryptedkeyset.dat.
                                string encKeySetFilePath = "/" + theBackupSetUUID + "/encryptedkeyset.dat";
                                Item encKeySetItem = sfs.ItemAtRelativePath(encKeySetFilePath,null,ref error);
                                if(encKeySetItem != null) {
                                    error = new FError(GetErrorDomain(),FErrorCode.CANCELED,"no encryption password given");
                                    return null;
                                }
                            }
                            // The buffer's bytes are parsed directly as a JSON object; any parse
                            // failure ends the whole call with null.
                            Newtonsoft.Json.Linq.JObject folderDict = JSONSerialization.JObjectWithData(ms.ToArray(),ref error);
                            if(folderDict == null) {
                                return null;
                            }
                            BackupFolderInfo fi = new BackupFolderInfo(folderDict);
                            backupFolderInfos.Add(fi.ToJSON());
                        }
                    }
                }
                // Result for this layout: a single key, "backupFolderInfos", holding one entry per
                // folder in listing order.
                return new Dictionary<string,object>() {
                    { "backupFolderInfos",backupFolderInfos }
                };
            }
            else if(itemsByName.ContainsKey("snapshots") || itemsByName.ContainsKey("blobs") || itemsByName.ContainsKey("blobpacks") || itemsByName.ContainsKey("treepacks")) {
                Decryptor dec = this.DecryptorForBackupSetUUID(theBackupSetUUID,sfs,theEncryptionPassword,ref e4);
                if(dec == null && e4.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                    error = e4;
                    return null;
                }
                SnapshotList list = SnapshotList.New(sfs,theBackupSetUUID,dec,theLimit,null,ref error);
                if(list == null) {
                    return null;
                }
                // Grouping keeps the reverse-chronological order inside each bucket's list, since
                // snapshots are appended in that order.
                List<Snapshot> snapshots = list.ReverseChronoSnapshots();
                Dictionary<string,List<Dictionary<string,object>>> snapshotsByBucketUUID = new Dictionary<string,List<Dictionary<string,object>>>();
                List<Dictionary<string,object>> latestSnapshots = new List<Dictionary<string,object>>();
                // "latestSnapshots" is always present, possibly as an empty list, and collects
                // snapshots whose Arq5BucketUUID is null.
                snapshotsByBucketUUID.Add("latestSnapshots",latestSnapshots);
                foreach(Snapshot snapshot in snapshots) {
                    string arq5BucketUUID = snapshot.Arq5BucketUUID;
                    if(arq5BucketUUID == null) {
                        latestSnapshots.Add(snapshot.ToJSON());
                    }
                    else {
                        // Creates a bucket's list on its first snapshot. For example, snapshots
                        // with buckets A, null, A give {"latestSnapshots":[s2], "A":[s1,s3]}.
                        List<Dictionary<string,object>> bucketSnapshots = null;
                        if(snapshotsByBucketUUID.ContainsKey(arq5BucketUUID)) {
                            bucketSnapshots = snapshotsByBucketUUID[arq5BucketUUID];
                        }
                        else {
                            bucketSnapshots = new List<Dictionary<string,object>>();
                            snapshotsByBucketUUID[arq5BucketUUID] = bucketSnapshots;
                        }
                        bucketSnapshots.Add(snapshot.ToJSON());
                    }
                }
                // Copies each entry into a Dictionary<string,object> so the return type matches
                // the other branches; keys and lists are unchanged.
                Dictionary<string,object> d = new Dictionary<string,object>();
                foreach(string arq5BucketUUID in snapshotsByBucketUUID.Keys) {
                    d[arq5BucketUUID] = snapshotsByBucketUUID[arq5BucketUUID];
                }
                return d;
            }
            else if(itemsByName.ContainsKey("buckets")) {
                List<Arq5Bucket> buckets = Arq5Bucket.Buckets(sfs,theBackupSetUUID,theEncryptionPassword,null,ref error);
                if(buckets == null) {
                    return null;
                }
                List<Dictionary<string,object>> listOfDicts = new List<Dictionary<string,object>>();
                foreach(Arq5Bucket bucket in buckets) {
                    listOfDicts.Add(bucket.ToJSON());
                }
                return new Dictionary<string,object>() {
                    { "arq5Buckets",listOfDicts }
                };
            }
            return new Dictionary<string,object>();
        }
        /// <summary>
        /// Returns one page of backup records for one backup folder, newest first, starting at
        /// theStartDateUtc and capped at theLimit. The result is {"backupRecords": [...]}, plus
        /// "nextStartDate" when the reader reports a further page.
        /// </summary>
        public Dictionary<string,object> BackupRecordsJSON(string theBackupSetUUID,long theSLDbId,string theBackupFolderUUID,string theEncryptionPassword,DateTime? theStartDateUtc,int theLimit,ref FError error) {
            StorageLocation sl = this.StorageLocationWithDbId(theSLDbId,ref error);
            if(sl == null) {
                return null;
            }
            StorageLocationFS sfs = StorageLocationFS.New(sl,null,ref error);
            if(sfs == null) {
                return null;
            }
            FError e4 = null;
            // Same password lookup as SnapshotJSONData: a not-found password stays null, and any
            // other error aborts.
            if(theEncryptionPassword == null) {
                theEncryptionPassword = this.EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(theSLDbId,theBackupSetUUID,ref e4);
                if(theEncryptionPassword == null && e4.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                    error = e4;
                    return null;
                }
            }
            // An ERROR_NOT_FOUND decryptor result leaves dec null, and the reader is given null.
            Decryptor dec = this.DecryptorForBackupSetUUID(theBackupSetUUID,sfs,theEncryptionPassword,ref e4);
            if(dec == null && e4.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                error = e4;
                return null;
            }
            BackupRecordReader reader = new BackupRecordReader(sfs,theBackupSetUUID,dec);
            DateTime? nextStartDateUtc;
            // The reader sets nextStartDateUtc through the out parameter; a caller can pass it
            // back as theStartDateUtc to fetch the following page.
            List<BackupRecord> backupRecords = reader.ReverseChronoBackupRecords(theBackupFolderUUID,theStartDateUtc,theLimit,out nextStartDateUtc,null,ref error);
            if(backupRecords == null) {
                return null;
            }
            List<Dictionary<string,object>> list = new List<Dictionary<string,object>>();
            foreach(BackupRecord backupRecord in backupRecords) {
                list.Add(backupRecord.ToJSON());
            }
            Dictionary<string,object> dict = new Dictionary<string,object>();
            dict["backupRecords"] = list;
            log.Debug("found " + list.Count + " backup record(s)");
            // The key is left out entirely when there is no next page, so callers test for its
            // presence rather than for a null value.
            if(nextStartDateUtc != null) {
                Dictionaries.SetDate(dict,"nextStartDate",nextStartDateUtc);
                log.Debug("nextStartDate: " + nextStartDateUtc);
            }
            return dict;
        }
        /// <summary>
        /// Loads the Tree stored at theBlobLoc in a backup set, using the same location, password
        /// and decryptor steps as the other read methods. Returns null with error set on failure.
        /// </summary>
        public Tree Tree(BlobLoc theBlobLoc,string theBackupSetUUID,long theStorageLocationDbId,string theEncryptionPassword,ref FError error) {
            StorageLocation sl = this.StorageLocationWithDbId(theStorageLocationDbId,ref error);
            if(sl == null) {
                return null;
            }
            StorageLocationFS sfs = StorageLocationFS.New(sl,null,ref error);
            if(sfs == null) {
                return null;
            }
            FError e4 = null;
            if(theEncryptionPassword == null) {
                theEncryptionPassword = this.EncryptionPasswordForActiveBackupPlanWithStorageLocationDbIdAndBackupSetUUID(theStorageLocationDbId,theBackupSetUUID,ref e4);
                if(theEncryptionPassword == null && e4.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                    error = e4;
                    return null;
                }
            }
            Decryptor dec = this.DecryptorForBackupSetUUID(theBackupSetUUID,sfs,theEncryptionPassword,ref e4);
            if(dec == null && e4.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                error = e4;
                return null;
            }
            BlobLocReader reader = new BlobLocReader(sfs,theBackupSetUUID,dec);
            // The BufferSet lives only for this one read and is disposed once TreeWithBlobLoc
            // returns.
            using(BufferSet bs = new BufferSet()) {
                return reader.TreeWithBlobLoc(theBlobLoc,bs,null,ref error);
            }
        }

        /// <summary>
        /// Forwards the plan and its day count to the delegate's ArqServerBackupPlanNoBackups
        /// without other work.
        /// </summary>
        public void NotifyListenersNoBackups(BackupPlan theBackupPlan,uint theDays) {
            this.Delegate.ArqServerBackupPlanNoBackups(theBackupPlan,theDays);
        }

        /// <summary>
        /// Imports settings from Arq5LibraryDir and returns a dictionary. "errors" holds per-plan
        /// import failures, and "arqLicense" is present when a license was imported. A missing
        /// app_config.plist, a failed read of it or of a target file, a storage-location or secret
        /// save failure, or a keychain error other than not-found all end the call with null. A
        /// failed plan import is instead added to "errors" and the loop goes on.
        /// </summary>
        public Dictionary<string,object> LoadArq5Settings(ref FError error) {
            FError e2 = null;

            // errorMessages is stored by reference, so messages added later in the target loop
            // show up in the returned dictionary.
            Dictionary<string,object> theReturnDict = new Dictionary<string,object>();
            List<string> errorMessages = new List<string>();
            theReturnDict["errors"] = errorMessages;

            string arq6AppInfoPath = Strings.GetStringByAppendingPathComponent(FenneDorConstants.Shared.ApplicationSupportDir,"app_info.json");
            string arq5AppInfoPath = Strings.GetStringByAppendingPathComponent(FenneDorConstants.Shared.Arq5LibraryDir,"app_info.json");
            // An app_info.json in Arq5LibraryDir replaces any copy in ApplicationSupportDir: the
            // old one is removed, then this one is moved over. A failed move is only logged.
            if(FileManager.SharedFileManager.ItemExistsAtPath(arq5AppInfoPath)) {
                if(FileManager.SharedFileManager.ItemExistsAtPath(arq6AppInfoPath)) {
                    FileManager.SharedFileManager.RemoveItemAtPath(arq6AppInfoPath,ref e2);
                }
                if(!FileManager.SharedFileManager.MoveItem(arq5AppInfoPath,arq6AppInfoPath,ref e2)) {
                    log.Error("failed to copy Arq 5's app_info.json: " + e2.Description);
                }
            }

            // This is the only file whose absence ends the import with an error; every setting
            // read from it below is optional and has a default.
            string plistPath = FenneDorConstants.Shared.Arq5LibraryDir + "/config/app_config.plist";
            if(!FileManager.SharedFileManager.ItemExistsAtPath(plistPath)) {
                error = new FError(GetErrorDomain(),FileManagerErrorDomain.GENERIC,"Arq 5 configuration file not found");
                return null;
            }

            DictNode rootDict = null;
            // The plist bytes are read into memory and parsed as an XML property list; the stream
            // is disposed before the null check below.
            using(MemoryStream plistData = new MemoryStream()) {
                if(!FileManager.SharedFileManager.GetContentsOfFile(plistPath,plistData,ref error)) {
                    return null;
                }
                rootDict = DictNode.DictNodeWithXMLData(plistData.ToArray(),ref error);
            }
            if(rootDict == null) {
                return null;
            }

            // Each of the three license strings stays null when its key is missing, which skips
            // the license import below.
            string licenseUser = null;
            if(rootDict.ContainsKey("licenseUser")) {
                licenseUser = rootDict.StringNodeForKey("licenseUser").StringValue();
            }
            string licenseKey = null;
            if(rootDict.ContainsKey("licenseKey")) {
                licenseKey = rootDict.StringNodeForKey("licenseKey").StringValue();
            }
            string productCode = null;
            if(rootDict.ContainsKey("productCode")) {
                productCode = rootDict.StringNodeForKey("productCode").StringValue();
            }
            // A license is imported only when all three strings exist, productCode contains "life"
            // and Arq5.CommitAll returns true for them.
            if((licenseUser != null) && (licenseKey != null) && (productCode != null) && productCode.Contains("life") && Arq5.CommitAll(licenseKey,licenseUser,productCode)) {
                // An existing ArqPremiumStorageLocation is deleted before the new license is
                // saved; not finding one is not an error.
                StorageLocation sl = this.ArqPremiumStorageLocation(ref e2);
                if(sl == null) {
                    if(e2.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                        error = e2;
                        return null;
                    }
                }
                else {
                    if(!DeleteStorageLocation(sl.DbId.Value,ref error)) {
                        return null;
                    }
                }

                // The new license gets a fresh random UUID. It is saved, then passed to
                // LicenseDidChange, and its JSON is returned under "arqLicense".
                ArqLicense license = new ArqLicense(true,productCode,licenseUser,licenseKey,Strings.StringWithRandomUUID());
                if(!license.Save(ref error)) {
                    return null;
                }
                if(!this.LicenseDidChange(license,ref error)) {
                    return null;
                }
                Dictionary<string,object> d = license.ToJSON(ref error);
                if(d == null) {
                    return null;
                }
                theReturnDict["arqLicense"] = d;
            }

            bool thinBackups = false;
            if(rootDict.ContainsKey("thinBackups")) {
                thinBackups = rootDict.BooleanNodeForKey("thinBackups").BoolValue();
            }
            bool saveUploadFileLists = false;
            if(rootDict.ContainsKey("saveUploadFileLists")) {
                saveUploadFileLists = rootDict.BooleanNodeForKey("saveUploadFileLists").BoolValue();
            }
            // logLevel defaults to 3 and, when present, is forced to 3 or 5. For example, 1
            // becomes 3, 3 stays 3, and 4 becomes 5.
            int logLevel = 3;
            if(rootDict.ContainsKey("logLevel")) {
                logLevel = rootDict.IntegerNodeForKey("logLevel").IntValue();
                if(logLevel < 3) {
                    logLevel = 3;
                }
                if(logLevel > 3) {
                    logLevel = 5;
                }
            }
            if(!SetLogLevel((HSLogLevel)logLevel,ref error)) {
                return null;
            }

            // Wireless networks.
            List<string> wirelessNetworksOfInterest = new List<string>();
            bool useSpecificWirelessNetworks = false;
            if(rootDict.ContainsKey("useSpecificWirelessNetworks")) {
                useSpecificWirelessNetworks = rootDict.BooleanNodeForKey("useSpecificWirelessNetworks").BoolValue();
            }
            // If the wireless network list can't be read, the error is logged and an empty list is
            // used, so the import goes on.
            if(useSpecificWirelessNetworks) {
                wirelessNetworksOfInterest = ReadArq5WirelessNetworksJSON(ref e2);
                if(wirelessNetworksOfInterest == null) {
                    log.Error("failed to read Arq 5 wireless networks JSON: " + e2.Description);
                    wirelessNetworksOfInterest = new List<string>();
                }
            }

            // Network interfaces.
            List<ArqNetworkInterface> networkInterfacesOfInterest = new List<ArqNetworkInterface>();
            bool useSpecificNetworkInterfaces = false;
            if(rootDict.ContainsKey("useSpecificNetworkInterfaces")) {
                useSpecificNetworkInterfaces = rootDict.BooleanNodeForKey("useSpecificNetworkInterfaces").BoolValue();
            }
            // Same fallback as the wireless list: a failed read is logged and replaced by an empty
            // list.
            if(useSpecificNetworkInterfaces) {
                networkInterfacesOfInterest = ReadArq5NetworkInterfacesJSON(ref e2);
                if(networkInterfacesOfInterest == null) {
                    log.Error("failed to read Arq 5 selected network interfaces: " + e2.Description);
                    networkInterfacesOfInterest = new List<ArqNetworkInterface>();
                }
            }

            int? maxKBPS = null;
            // Throttle type 2 is the only type that carries a throttleKBPS value. The number is
            // copied as it is into maxKBPS, the plan's limit in KBPS.
            if(rootDict.ContainsKey("selectedThrottleType") && (rootDict.IntegerNodeForKey("selectedThrottleType").IntValue() == 2) && rootDict.ContainsKey("throttleKBPS")) {
                maxKBPS = rootDict.IntegerNodeForKey("throttleKBPS").IntValue();
            }

            // Email.
            bool emailEnabled = false;
            if(rootDict.ContainsKey("emailEnabled")) {
                emailEnabled = rootDict.BooleanNodeForKey("emailEnabled").BoolValue();
            }
            Dictionary<string,object> emailSettings = new Dictionary<string,object>();
            string emailPassword = null;
            // emailSettings is built once and handed to every imported plan. "when" is "never"
            // when email is disabled, otherwise "always" or "only when errors occur".
            if(emailEnabled) {
                bool emailErrorsOnly = false;
                if(rootDict.ContainsKey("emailErrorsOnly")) {
                    emailErrorsOnly = rootDict.BooleanNodeForKey("emailErrorsOnly").BoolValue();
                }
                if(emailErrorsOnly) {
                    emailSettings["when"] = "only when errors occur";
                }
                else {
                    emailSettings["when"] = "always";
                }

                bool emailAuthenticate = false;
                if(rootDict.ContainsKey("emailAuthenticate")) {
                    emailAuthenticate = rootDict.BooleanNodeForKey("emailAuthenticate").BoolValue();
                }
                // With authentication on, the type is "sasllogin", and the username and keychain
                // password are added when present.
                if(!emailAuthenticate) {
                    emailSettings["authenticationType"] = "none";
                }
                else {
                    emailSettings["authenticationType"] = "sasllogin";
                    if(rootDict.ContainsKey("emailUsername")) {
                        emailSettings["username"] = rootDict.StringNodeForKey("emailUsername").StringValue();
                    }
                    // A missing keychain entry leaves emailPassword null; any other keychain error
                    // aborts the import.
                    string pw = this.ReadArq5KeychainEntry(FenneDorConstants.Shared.Arq5LibraryDir,"Arq","Arq Email",ref e2);
                    if(pw == null) {
                        if(e2.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                            error = e2;
                            return null;
                        }
                    }
                    else {
                        emailPassword = pw;
                    }
                }

                if(rootDict.ContainsKey("emailFromAddress")) {
                    emailSettings["fromAddress"] = rootDict.StringNodeForKey("emailFromAddress").StringValue();
                }
                if(rootDict.ContainsKey("emailToAddress")) {
                    emailSettings["toAddress"] = rootDict.StringNodeForKey("emailToAddress").StringValue();
                }
                if(rootDict.ContainsKey("emailSubject")) {
                    emailSettings["subject"] = rootDict.StringNodeForKey("emailSubject").StringValue();
                }
                if(rootDict.ContainsKey("emailSMTPHostname")) {
                    emailSettings["hostname"] = rootDict.StringNodeForKey("emailSMTPHostname").StringValue();
                }
                if(rootDict.ContainsKey("emailSMTPPort")) {
                    emailSettings["port"] = rootDict.IntegerNodeForKey("emailSMTPPort").IntValue();
                }
                if(rootDict.ContainsKey("emailUseTLS")) {
                    emailSettings["startTLS"] = rootDict.BooleanNodeForKey("emailUseTLS").BoolValue();
                }
            }
            else {
                emailSettings["when"] = "never";
            }

            // The existing plans and storage locations are loaded once and used to skip duplicates
            // while targets are imported.
            List<BackupPlan> existingBackupPlans = AllBackupPlans(ref error);
            if(existingBackupPlans == null) {
                return null;
            }
            List<StorageLocation> existingSLs = AllStorageLocations(ref error);
            if(existingSLs == null) {
                return null;
            }

            // Maps each target's "uuid" to the UUID later used as the backup plan UUID; targets
            // missing from this map get a storage location but no plan.
            Dictionary<string,string> computerUUIDsByTargetUUID = new Dictionary<string,string>();
            DictNode dict = rootDict.DictNodeForKey("computerUUIDsByTargetUUID");
            foreach(String targetUUID in dict.GetOrderedKeys()) {
                computerUUIDsByTargetUUID[targetUUID] = dict.StringNodeForKey(targetUUID).StringValue();
            }

            // Loading the network volumes also saves them and their passwords; the result is used
            // to rewrite UNC target paths below.
            List<NetworkVolume> extantNetworkVolumes = this.LoadArq5NetworkVolumes(ref error);
            if(extantNetworkVolumes == null) {
                return null;
            }

            // A missing targets folder leaves the list empty, and then no storage locations or
            // plans are imported.
            string targetsDir = FenneDorConstants.Shared.Arq5LibraryDir + "/config/targets";
            List<string> targetJSONPaths = new List<string>();
            if(FileManager.SharedFileManager.ItemExistsAtPath(targetsDir)) {
                targetJSONPaths = FileManager.SharedFileManager.GetContentsOfDirectory(targetsDir,ref error);
                if(targetJSONPaths == null) {
                    return null;
                }
            }

            // Each directory entry is read and parsed as an XML property list, like
            // app_config.plist; a read or parse failure ends the whole import.
            foreach(String targetJSONLastPathComponent in targetJSONPaths) {
                string targetJSONPath = FenneDorConstants.Shared.Arq5LibraryDir + "/config/targets/" + targetJSONLastPathComponent;
                DictNode targetDict = null;
                using(MemoryStream ms = new MemoryStream()) {
                    if(!FileManager.SharedFileManager.GetContentsOfFile(targetJSONPath,ms,ref error)) {
                        return null;
                    }
                    targetDict = DictNode.DictNodeWithXMLData(ms.ToArray(),ref error);
                }
                if(targetDict == null) {
                    return null;
                }

                // "uuid" keys the keychain entries and the plan map, and "endpointDescription" is
                // the target URL that every location field below comes from.
                string computerUUID = targetDict.StringNodeForKey("uuid").StringValue();
                string url = targetDict.StringNodeForKey("endpointDescription").StringValue();
                Uri uri = new Uri(url);
                string scheme = uri.Scheme;
                // providerType starts as the URL scheme and name as the full URL; the branches
                // below override them for known schemes, and other schemes keep these values.
                string providerType = scheme;
                string name = url;
                string wasabiRegionName = null;
                string path = Uris.GetPath(uri);

                // Provider-specific:
                if(scheme.Equals(ProviderType.AMAZON_DRIVE)) {
                    name = "Amazon Drive";
                }
                else if(scheme.Equals(ProviderType.S3)) {
                    name = "S3";
                }
                else if(scheme.Equals(ProviderType.B2)) {
                    name = "B2";
                }
                else if(scheme.Equals(ProviderType.DROPBOX)) {
                    name = "Dropbox";
                }
                else if(scheme.Equals(ProviderType.GOOGLE_CLOUD_STORAGE)) {
                    name = "Google Cloud Storage";
                }
                else if(scheme.Equals(ProviderType.GOOGLE_DRIVE)) {
                    name = "Google Drive";
                    // Rewrites the Google Drive prefix: "/appdata/" is 9 characters, so
                    // "/appdata/x" becomes "/appDataFolder/x".
                    if(path.StartsWith("/appdata/")) {
                        path = "/appDataFolder/" + path.Substring(9);
                    }
                }
                else if(scheme.Equals(ProviderType.ONE_DRIVE)) {
                    name = "OneDrive";
                }
                else if(scheme.Equals(ProviderType.S3_COMPATIBLE)) {
                    name = "S3-Compatible";
                }
                else if(scheme.Equals(ProviderType.SHARE_POINT)) {
                    name = "SharePoint";
                }
                else if(scheme.Equals(ProviderType.SFTP)) {
                    name = "SFTP";
                }
                else if(scheme.Equals(ProviderType.WASABI)) {
                    name = "Wasabi";
                }
                else if(scheme.Equals(ProviderType.FILEBASE)) {
                    name = "Filebase";
                }
                else if(scheme.Equals(ProviderType.MEGAS4)) {
                    name = "Mega S4";
                }
                else if(scheme.Equals("file")) {
                    // A file URL becomes a folder location named by its last path component, or
                    // "Folder" when there is none.
                    providerType = ProviderType.FOLDER;
                    name = Strings.GetLastPathComponent(path);
                    if(name == null) {
                        name = "Folder";
                    }
                    // A path starting with "//" is compared against every saved network volume,
                    // and the loop does not stop at the first match.
                    if(path.StartsWith("//")) {
                        foreach(NetworkVolume volume in extantNetworkVolumes) {
                            if(volume.UNCPath.Equals(path) || path.StartsWith(Strings.Slashed(volume.UNCPath))) {
                                log.Debug("found matching network volume " + volume.UNCPath + " for path " + path);
                                // Puts a colon after the volume's UNC root. For example,
                                // "//srv/share/backups" with volume "//srv/share" becomes
                                // "//srv/share:/backups".
                                path = volume.UNCPath + ":" + path.Substring(volume.UNCPath.Length);
                            }
                        }
                    }
                }
                else if(scheme.Equals("https") || scheme.Equals("http")) {
                    // A plain HTTP(S) endpoint is sorted by host: a known Wasabi endpoint, then a
                    // known AWS S3 endpoint, else S3-compatible with region "us-east-1".
                    // wasabiRegionName holds the region in all three cases.
                    WasabiRegion wasabiRegion = WasabiRegion.GetWasabiRegionWithS3Endpoint(uri);
                    if(wasabiRegion != null) {
                        providerType = ProviderType.WASABI;
                        name = "Wasabi";
                        wasabiRegionName = wasabiRegion.RegionName;
                    }
                    else {
                        AWSRegion awsRegion = AWSRegion.GetAWSRegionWithS3Endpoint(uri);
                        if(awsRegion != null) {
                            providerType = ProviderType.S3;
                            name = "AWS";
                            wasabiRegionName = awsRegion.RegionName;
                        }
                        else {
                            providerType = ProviderType.S3_COMPATIBLE;
                            name = "S3-Compatible";
                            wasabiRegionName = "us-east-1";
                        }
                    }
                }

                // The target's keychain entry is looked up by its uuid; not-found leaves pw null,
                // and any other error aborts.
                string pw = this.ReadArq5KeychainEntry(FenneDorConstants.Shared.Arq5LibraryDir,"Arq Target",computerUUID,ref e2);
                if(pw == null && e2.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                    error = e2;
                    return null;
                }
                string privateKeyPath = null;
                string privateKeyPassphrase = null;
                // If the stored value is a path to an existing file, it is taken as a private key
                // path rather than a password. Its passphrase is then read from a separate
                // keychain entry.
                if(pw != null && FileManager.SharedFileManager.ItemExistsAtPath(pw)) {
                    privateKeyPath = pw;
                    pw = null;
                    privateKeyPassphrase = this.ReadArq5KeychainEntry(FenneDorConstants.Shared.Arq5LibraryDir,"Arq Passphrase",computerUUID,ref e2);
                    if(privateKeyPassphrase == null && e2.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                        error = e2;
                        return null;
                    }
                }

                // The new location gets a fresh UUID, and the HasPassword and
                // HasPrivateKeyPassphrase flags reflect what the keychain held.
                StorageLocation sl = new StorageLocation();
                sl.Active = true;
                sl.UUID = Strings.StringWithRandomUUID();
                sl.HasPassword = pw != null;
                sl.HasPrivateKeyPassphrase = (privateKeyPassphrase != null);
                sl.PrivateKeyPath = privateKeyPath;
                sl.Name = name;
                sl.PlanType = "backup";
                sl.ProviderType = providerType;
                // The user part of the URL is URL-decoded, and the port is stored only when it
                // differs from the scheme's default.
                sl.Username = HttpUtility.UrlDecode(uri.UserInfo);
                sl.Hostname = uri.Host;
                if(!uri.IsDefaultPort) {
                    sl.Port = uri.Port;
                }
                // SSL is on for every scheme except exactly "http", including file and provider
                // schemes.
                sl.UseSSL = !scheme.Equals("http");
                sl.RegionName = wasabiRegionName;
                sl.Path = path;
                StorageLocation dbSL = null;
                // An existing location with the same provider type, name, username and path is
                // reused instead of saved again, so a repeated import adds no duplicate.
                foreach(StorageLocation existingSL in existingSLs) {
                    if(existingSL.ProviderType.Equals(sl.ProviderType) && Objects.AreEqual(existingSL.Name,sl.Name) && Objects.AreEqual(existingSL.Username,sl.Username) && Objects.AreEqual(existingSL.Path,sl.Path)) {
                        log.Info("reusing existing storage location: " + existingSL.DisplayDescription);
                        dbSL = existingSL;
                        break;
                    }
                }
                if(dbSL == null) {
                    sl = this.SaveStorageLocation(sl,ref error);
                    if(sl == null) {
                        return null;
                    }
                }
                else {
                    sl = dbSL;
                }

                // Secrets are saved against the DbId of the saved or reused location, so a reused
                // location gets the imported password and passphrase too.
                if(pw != null && !Secret.NewPasswordForStorageLocationId(pw,sl.DbId.Value).Save(ref error)) {
                    return null;
                }
                if(privateKeyPassphrase != null && !Secret.NewPrivateKeyPassphraseForStorageLocationId(privateKeyPassphrase,sl.DbId.Value).Save(ref error)) {
                    return null;
                }

                string backupPlanUUID = null;
                string encPassword = null;
                // The plan UUID comes from the app_config map. The encryption password's keychain
                // service name joins "Arq Encryption_", the last component of the target URL's
                // path, "_" and the plan UUID.
                if(computerUUIDsByTargetUUID.ContainsKey(computerUUID)) {
                    backupPlanUUID = computerUUIDsByTargetUUID[computerUUID];
                    encPassword = this.ReadArq5KeychainEntry(FenneDorConstants.Shared.Arq5LibraryDir,"Arq Encryption_" + Strings.GetLastPathComponent(Uris.GetPath(uri)) + "_" + backupPlanUUID,backupPlanUUID,ref error);
                }
                // A plan is imported only when both the plan UUID and its encryption password were
                // found; otherwise the target yields only its storage location.
                if((backupPlanUUID != null) && (encPassword != null)) {
                    log.Debug("found computerUUID " + backupPlanUUID + " for targetUUID " + computerUUID);
                    BackupPlan existingBackupPlan = null;
                    // A plan counts as already imported when an existing plan has the same
                    // PlanUUID and points at this storage location.
                    foreach(BackupPlan eBackupPlan in existingBackupPlans) {
                        if(eBackupPlan.PlanUUID.Equals(backupPlanUUID) && (eBackupPlan.StorageLocationDbId == sl.DbId)) {
                            existingBackupPlan = eBackupPlan;
                            break;
                        }
                    }
                    if(existingBackupPlan != null) {
                        log.Info("already imported backup plan " + existingBackupPlan.PlanUUID + " for " + sl);
                    }
                    else {
                        // All shared settings are passed to LoadArq5BackupPlan. A failure adds its
                        // description, or "Unknown error" when e2 is null, to errorMessages, and
                        // the loop goes on.
                        if(!this.LoadArq5BackupPlan(backupPlanUUID,computerUUID,targetDict,sl,encPassword,maxKBPS,thinBackups,useSpecificNetworkInterfaces,networkInterfacesOfInterest,useSpecificWirelessNetworks,wirelessNetworksOfInterest,emailSettings,emailPassword,saveUploadFileLists,ref e2)) {
                            string description = "Unknown error";
                            if(e2 != null) {
                                description = e2.Description;
                            }
                            errorMessages.Add(description);
                        }
                    }
                }
            }
            // Returned after every target is processed, with any collected plan errors under
            // "errors".
            return theReturnDict;
        }

        /// <summary>
        /// Reads every file in config/networkvolumes as JSON, saves a NetworkVolume for each and
        /// returns them. A missing folder gives an empty list, and any single failure makes the
        /// whole call return null.
        /// </summary>
        private List<NetworkVolume> LoadArq5NetworkVolumes(ref FError error) {
            List<NetworkVolume> ret = new List<NetworkVolume>();

            string path = FenneDorConstants.Shared.Arq5LibraryDir + "/config/networkvolumes";
            if(FileManager.SharedFileManager.ItemExistsAtPath(path)) {
                List<string> names = FileManager.SharedFileManager.GetContentsOfDirectory(path,ref error);
                if(names == null) {
                    return null;
                }
                foreach(String theLPC in names) {
                    string jsonPath = Strings.GetStringByAppendingPathComponent(path,theLPC);

                    using(MemoryStream ms = new MemoryStream()) {
                        if(!FileManager.SharedFileManager.GetContentsOfFile(jsonPath,ms,ref error)) {
                            return null;
                        }
                        try {
                            // Any exception while parsing or reading fields is caught below and
                            // turned into a GENERIC error, so a malformed file fails the whole
                            // load.
                            JToken volJSON = JToken.Parse(Encoding.UTF8.GetString(ms.ToArray()));
                            string uuid = volJSON["uuid"].Value<string>();
                            string unixPath = volJSON["unixPath"].Value<string>();
                            string windowsPath = volJSON["windowsPath"].Value<string>();
                            string username = volJSON["username"].Value<string>();

                            FError e2 = null;
                            // The volume's password is found by its "uuid" in the keychain;
                            // not-found means the volume has no password, and any other error
                            // aborts.
                            string pass = this.ReadArq5KeychainEntry(FenneDorConstants.Shared.Arq5LibraryDir,"Arq Network Volume",uuid,ref e2);
                            if(pass == null && e2.Code != FileManagerErrorDomain.ERROR_NOT_FOUND) {
                                error = e2;
                                return null;
                            }
                            if(pass != null) {
                                // The password is saved as a secret keyed by unixPath, the same
                                // string used as the volume's UNC path.
                                if(!Secret.NewPasswordForUNCPath(pass,unixPath).Save(ref error)) {
                                    return null;
                                }
                            }
                            // The volume is built with unixPath, the "smb" type, the username and
                            // a flag for whether a password was found, and it is saved before
                            // being added.
                            NetworkVolume vol = new NetworkVolume(unixPath,"smb",username,(pass != null));
                            if(!vol.Save(ref error)) {
                                return null;
                            }
                            ret.Add(vol);
                        }
                        catch(Exception e) {
                            log.Debug("exception in GetNetworkVolumeWithJSONPath: " + e.Message + "; " + e.StackTrace);
                            error = new FError(GetErrorDomain(),FileManagerErrorDomain.GENERIC,e.Message);
                            return null;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Three-valued result: null means error is set, while true or false is the token check
        /// result for the location's path. storageLocationError is passed through to the check
        /// untouched.
        /// </summary>
        public bool? OAuthTokenIsValidForStorageLocationDbId(long theSlDbId,ref FError storageLocationError,ref FError error) {
            StorageLocation sl = this.StorageLocationWithDbId(theSlDbId,ref error);
            if(sl == null) {
                return null;
            }
            StorageLocationFS sfs = StorageLocationFS.New(sl,null,ref error);
            if(sfs == null) {
                return null;
            }
            return sfs.OAuthTokenIsValidAtPath(sl.Path,ref storageLocationError,ref error);
        }
    }
}
