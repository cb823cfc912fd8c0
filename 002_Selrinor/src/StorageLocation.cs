using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    /// <summary>
    /// A backup destination: provider type, where (host, port, path, region) and how to log in.
    /// Stored as JSON in the storage_locations table's json column, with the row id as DbId;
    /// secrets are kept apart (Secret), so only HasPassword and HasPrivateKeyPassphrase are stored
    /// here. A FOLDER location's Path is either a local path or "diskIdentifier:/path" on a volume,
    /// or "//host/share:/path" on a network volume.
    /// </summary>
    public class StorageLocation
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain()
        {
            return "StorageLocationErrorDomain";
        }

        /// <summary>
        /// Builds a location from a database row: the json column supplies the settings, and the
        /// id and sync_needed columns are taken from the row (a database older than the migration
        /// that adds sync_needed reads as not needing sync).
        /// </summary>
        public static StorageLocation New(ArqResultSet rs, ref FError error)
        {
            try
            {
                JObject json = JSONSerialization.JObjectWithString(rs.GetStringForColumn("json"), ref error);
                if (json == null)
                {
                    return null;
                }
                return new StorageLocation(json, rs.GetLongForColumn("id"), rs.ContainsColumn("sync_needed") && rs.GetIntForColumn("sync_needed") != 0);
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, "error loading storage location from database: " + e.Message);
                return null;
            }
        }

        public StorageLocation()
        {
        }

        /// <summary>
        /// Reads the form written by ToJSON.
        /// </summary>
        public StorageLocation(JObject theJSON)
        {
            LoadFromJSON(theJSON);
        }

        /// <summary>
        /// The row id replaces any "id" in the JSON.
        /// </summary>
        public StorageLocation(JObject theJSON, long theDbId, bool theSyncNeeded)
        {
            LoadFromJSON(theJSON);
            DbId = theDbId;
            SyncNeeded = theSyncNeeded;
        }

        public long? DbId { get; set; }
        public string UUID { get; set; }
        public bool Active { get; set; }
        public DateTime? CreationDateUtc { get; set; }
        public DateTime? UpdatedDateUtc { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// "backup" for an ordinary destination.
        /// </summary>
        public string PlanType { get; set; }
        /// <summary>
        /// One of the ProviderType values.
        /// </summary>
        public string ProviderType { get; set; }
        public string Username { get; set; }
        public bool HasPassword { get; set; }
        public string PrivateKeyPath { get; set; }
        public bool HasPrivateKeyPassphrase { get; set; }
        public string Hostname { get; set; }
        public long? Port { get; set; }
        public bool UseSSL { get; set; }
        public string Path { get; set; }
        public string RegionName { get; set; }
        /// <summary>
        /// Null until the bucket has been checked (StorageLocationFS does that on first use).
        /// </summary>
        public bool? S3BucketVersioningIsOn { get; set; }
        /// <summary>
        /// Set for locations managed from the Pro console.
        /// </summary>
        public bool Managed { get; set; }
        /// <summary>
        /// Which OAuth client a Google Drive location's refresh token was issued to.
        /// </summary>
        public string OauthClientName { get; set; }
        /// <summary>
        /// Only set when loaded from the database.
        /// </summary>
        public bool SyncNeeded { get; private set; }

        /// <summary>
        /// A short text naming where the data goes, for logs and messages.
        /// </summary>
        public string DisplayDescription
        {
            get
            {
                if (Selrinor.ProviderType.SFTP.Equals(ProviderType))
                {
                    return "sftp://" + (Username != null ? Username + "@" : "") + Hostname + (Port != null ? ":" + Port.Value.ToString() : "") + Path;
                }
                if (Hostname != null)
                {
                    return Hostname + Path;
                }
                return Path ?? ProviderType;
            }
        }

        public bool IsS3Compatible()
        {
            return Selrinor.ProviderType.S3.Equals(ProviderType)
                || Selrinor.ProviderType.WASABI.Equals(ProviderType)
                || Selrinor.ProviderType.FILEBASE.Equals(ProviderType)
                || Selrinor.ProviderType.MEGAS4.Equals(ProviderType)
                || Selrinor.ProviderType.STORJ.Equals(ProviderType)
                || Selrinor.ProviderType.S3_COMPATIBLE.Equals(ProviderType);
        }

        /// <summary>
        /// Where a private key generated for this SFTP location is kept.
        /// </summary>
        public string GeneratedPrivateKeyPath()
        {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/sftpkeys/" + UUID;
        }

        /// <summary>
        /// Saves this location's current settings to the database.
        /// </summary>
        public bool Save(ref FError error)
        {
            return ArqServer.TheServer.SaveStorageLocation(this, ref error) != null;
        }

        /// <summary>
        /// Asks the premium storage service for this location's region, saves it and returns the
        /// saved location. Returns null and sets error on failure.
        /// </summary>
        public StorageLocation UpdateSelrinorPremiumRegionName(ref FError error)
        {
            Secret password = Secret.ExistingPasswordForStorageLocationId(DbId.Value, ref error);
            if (password == null)
            {
                return null;
            }
            ArqLicense license = ArqLicense.NewFromLocalFile(ref error);
            if (license == null)
            {
                return null;
            }
            string regionName = new ArqService().GetArqPremiumRegionName(password.StringValue, license.ComputerSerial, ref error);
            if (regionName == null)
            {
                return null;
            }
            log.Info("region name for storage location " + DbId.Value.ToString() + " is " + regionName);
            RegionName = regionName;
            return ArqServer.TheServer.SaveStorageLocation(this, ref error);
        }

        /// <summary>
        /// Null values are left out.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            if (DbId != null)
            {
                ret["id"] = DbId.Value;
            }
            Dictionaries.SetIfNotNil(ret, "uuid", UUID);
            ret["active"] = Active;
            if (CreationDateUtc != null)
            {
                Dictionaries.SetDate(ret, "creationTime", CreationDateUtc);
            }
            if (UpdatedDateUtc != null)
            {
                Dictionaries.SetDate(ret, "updateTime", UpdatedDateUtc);
            }
            Dictionaries.SetIfNotNil(ret, "name", Name);
            Dictionaries.SetIfNotNil(ret, "planType", PlanType);
            Dictionaries.SetIfNotNil(ret, "providerType", ProviderType);
            Dictionaries.SetIfNotNil(ret, "username", Username);
            ret["hasPassword"] = HasPassword;
            Dictionaries.SetIfNotNil(ret, "privateKeyPath", PrivateKeyPath);
            ret["hasPrivateKeyPassphrase"] = HasPrivateKeyPassphrase;
            Dictionaries.SetIfNotNil(ret, "hostname", Hostname);
            if (Port != null)
            {
                ret["port"] = Port.Value;
            }
            ret["useSSL"] = UseSSL;
            Dictionaries.SetIfNotNil(ret, "path", Path);
            Dictionaries.SetIfNotNil(ret, "regionName", RegionName);
            if (S3BucketVersioningIsOn != null)
            {
                ret["s3BucketVersioningIsOn"] = S3BucketVersioningIsOn.Value;
            }
            ret["managed"] = Managed;
            Dictionaries.SetIfNotNil(ret, "oauthClientName", OauthClientName);
            return ret;
        }

        #region internal
        private void LoadFromJSON(JObject theJSON)
        {
            DbId = JObjects.LongValueOrNull(theJSON, "id");
            UUID = JObjects.StringValue(theJSON, "uuid");
            Active = JObjects.BoolValue(theJSON, "active");
            CreationDateUtc = JObjects.DateValue(theJSON, "creationTime");
            UpdatedDateUtc = JObjects.DateValue(theJSON, "updateTime");
            Name = JObjects.StringValue(theJSON, "name");
            PlanType = JObjects.StringValue(theJSON, "planType");
            ProviderType = JObjects.StringValue(theJSON, "providerType");
            Username = JObjects.StringValue(theJSON, "username");
            HasPassword = JObjects.BoolValue(theJSON, "hasPassword");
            PrivateKeyPath = JObjects.StringValue(theJSON, "privateKeyPath");
            HasPrivateKeyPassphrase = JObjects.BoolValue(theJSON, "hasPrivateKeyPassphrase");
            Hostname = JObjects.StringValue(theJSON, "hostname");
            Port = JObjects.LongValueOrNull(theJSON, "port");
            UseSSL = JObjects.BoolValue(theJSON, "useSSL");
            Path = JObjects.StringValue(theJSON, "path");
            RegionName = JObjects.StringValue(theJSON, "regionName");
            JToken versioning = theJSON["s3BucketVersioningIsOn"];
            S3BucketVersioningIsOn = (versioning == null || versioning.Type == JTokenType.Null) ? (bool?)null : versioning.Value<bool>();
            Managed = JObjects.BoolValue(theJSON, "managed");
            OauthClientName = JObjects.StringValue(theJSON, "oauthClientName");
        }
        #endregion
    }
}
