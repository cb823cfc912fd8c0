/*
 * Models one backup plan's settings and converts them between a database row, a JObject, a plain
 * dictionary and back again. New reads the "json" and "id" columns of a result set, plus the
 * optional "sync_needed" and "last_backed_up" columns. FromJSON reserializes a dictionary into a
 * JObject. Both paths funnel into LoadFromJSON, which fills every property and substitutes
 * defaults for a missing schedule, transfer-rate or email-report dictionary, a zero thread count
 * and a null free-space floor. ToJSON produces the dictionary form, and Copy round-trips through
 * it to get a new instance. Equals compares field by field and logs the first mismatch, and
 * GetHashCode relies on PlanUUID alone.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Security.Cryptography;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    /// <summary>
    /// A mutable settings object. The public parameterless constructor leaves every property at its
    /// C# default, while NewWithDefaults is the path that fills a fresh plan with usable values.
    /// </summary>
    public class BackupPlan
    {
        /// <summary>
        /// Shared logger for interface read errors in LoadFromJSON and for the debug-level mismatch
        /// messages written by Equals and DictionariesEqual.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Stamped into Version only by NewWithDefaults. LoadFromJSON keeps whatever version the
        /// stored JSON carries and never compares it to this value.
        /// </summary>
        public static readonly int CURRENT_BACKUP_PLAN_VERSION = 2;

        public bool Active { get; set; }
        public bool Managed { get; set; }
        public string ProGroupUUID { get; set; }
        public int Version { get; set; }
        /// <summary>
        /// Database row id. It is null for a plan that did not come from a row and is set from the
        /// "id" column by New. ToJSON writes it back as "id" only when present.
        /// </summary>
        public long? PlanDbId { get; set; }
        public DateTime CreationDateUtc { get; set; }
        public DateTime UpdatedDateUtc { get; set; }
        public long? StorageLocationDbId { get; set; }
        public bool IsEncrypted { get; set; }
        /// <summary>
        /// Free-form schedule settings kept as a dictionary. BackupPlanSchedule interprets them in
        /// NextScheduledBackupDateUtcWithLastSessionEndDate, and LoadFromJSON falls back to
        /// DefaultScheduleJSON when the value is null.
        /// </summary>
        public Dictionary<string, object> ScheduleJSON { get; set; }
        public bool RetainAll { get; set; }
        /// <summary>
        /// Retention counts. NewWithDefaults sets 24 hours, 30 days, 52 weeks and 60 months
        /// alongside RetainAll = true, and loading copies the stored numbers without range checks.
        /// </summary>
        public int RetainHours { get; set; }
        public int RetainDays { get; set; }
        public int RetainWeeks { get; set; }
        public int RetainMonths { get; set; }
        public bool UseAPFSSnapshots { get; set; }
        public bool KeepDeletedFiles { get; set; }
        public bool WakeForBackup { get; set; }
        public bool PreventSleep { get; set; }
        public bool NotifyOnError { get; set; }
        public bool NotifyOnSuccess { get; set; }
        public Dictionary<string, object> TransferRateJSON { get; set; }
        public bool IncludeNetworkInterfaces { get; set; }
        /// <summary>
        /// Filled only when the JSON has an "excludedNetworkInterfaces" key. Otherwise LoadFromJSON
        /// leaves this property as it was, which is null on a newly constructed plan.
        /// </summary>
        public List<ArqNetworkInterface> ExcludedNetworkInterfaces { get; set; }
        public bool IncludeWiFiNetworks { get; set; }
        public List<string> ExcludedWiFiNetworkNames { get; set; }
        public Dictionary<string, object> EmailReportJSON { get; set; }
        /// <summary>
        /// Nullable. ToJSON omits the key when it is null, and Equals treats null and any number as
        /// different.
        /// </summary>
        public int? NoBackupsAlertDays { get; set; }
        public string Name { get; set; }
        public string PlanUUID { get; set; }
        /// <summary>
        /// Loading replaces 0 with 5, while NewWithDefaults uses 2. A plan saved with 0 therefore
        /// reloads as 5.
        /// </summary>
        public int ThreadCount { get; set; }
        /// <summary>
        /// Stored in JSON as its integer position, following the enum's implicit numbering: 0 is
        /// Error, 1 is Ignore and 2 is Materialize.
        /// </summary>
        public enum DatalessFilesPolicy 
        {
            kDatalessFilesOptionError,
            kDatalessFilesOptionIgnore,
            kDatalessFilesOptionMaterialize
        }
        public DatalessFilesPolicy DatalessFilesOption { get; set; }
        /// <summary>
        /// Defaults to 10 both in NewWithDefaults and when the loaded JSON yields null. After
        /// either path it is non-null unless a caller clears it.
        /// </summary>
        public long? MinFreeSpaceForMaterializeGB { get; set; }
        public bool PauseOnBattery { get; set; }
        public bool IncludeNewVolumes { get; set; }
        public bool UseBuzhash { get; set; }
        /// <summary>
        /// Both budgets are optional. ToJSON writes each one only when it has a value, and Equals
        /// requires both plans to agree on null-ness before comparing the numbers.
        /// </summary>
        public double? BudgetGB { get; set; }
        public double? BudgetDollars { get; set; }
        /// <summary>
        /// Read through IntValue and widened to long. NewWithDefaults sets it to 25.
        /// </summary>
        public long CpuUsage { get; set; }
        public string PreflightScript { get; set; }
        public string PreflightScriptArgs { get; set; }
        public string PostflightScript { get; set; }
        public string PostflightScriptArgs { get; set; }
        public bool NeedsArq5Buckets { get; set; }
        public bool Arq5UseS3IA { get; set; }
        public bool IncludeFileListInActivityLog { get; set; }
        public bool ObjectLockAvailable { get; set; }
        /// <summary>
        /// ObjectLockDays is written back only when set, whereas ObjectLockUpdateIntervalDays is
        /// always written. NewWithDefaults gives the interval 30 days.
        /// </summary>
        public long? ObjectLockDays { get; set; }
        public long ObjectLockUpdateIntervalDays { get; set; }
        public bool BackupSetIsInitialized { get; set; }
        public bool CreatedAtProConsole { get; set; }
        /// <summary>
        /// Settable only by the database constructor, from the "sync_needed" column. ToJSON does
        /// not write it and Equals ignores it, so a plan from Copy or FromJSON reports false.
        /// </summary>
        public bool SyncNeeded { get; private set; }

        /// <summary>
        /// Keyed by folder-plan UUID. NewWithDefaults keys its single entry by that entry's own
        /// BackupFolderUUID, and Equals pairs entries by that property rather than by the
        /// dictionary key.
        /// </summary>
        public Dictionary<string, BackupFolderPlan> BackupFolderPlansByUUID { get; set; }
        /// <summary>
        /// The explicit start at 1 numbers the members 1 AllDrives, 2 SelectedFiles and 3 SMB, so 0
        /// is not a member.
        /// </summary>
        public enum FilesOption
        {
            kFilesOptionAllDrives = 1,
            kFilesOptionSelectedFiles,
            kFilesOptionSMB
        };

        /// <summary>
        /// Off is 0 and On is 1.
        /// </summary>
        public enum PathState
        {
            kBackupPlanPathOff = 0,
            kBackupPlanPathOn
        };

        /// <summary>
        /// For a plan loaded by New this comes from the "last_backed_up" column. That value
        /// replaces whatever LoadFromJSON read from the JSON's "lastBackedUp" key.
        /// </summary>
        public DateTime? LastBackedUpUtc { get; set; }
        private List<ExcludeExpression> _excludeExpressions = new List<ExcludeExpression>();
        private Dictionary<string, HashSet<string>> _slashedSelectedPathsByDiskIdentifier = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// Domain string attached to the FError values that New and FromJSON return on failure.
        /// </summary>
        public static string GetErrorDomain()
        {
            return "BackupPlanErrorDomain";
        }

        /// <summary>
        /// Builds a plan from one database result-set row. The "json" column supplies the settings
        /// and the "id" column the row id, while "sync_needed" and "last_backed_up" are read only
        /// if the result set has them. On failure it returns null with error set, either by the
        /// JSON parser or by the catch below.
        /// </summary>
        public static BackupPlan New(ArqResultSet rs, ref FError error)
        {
            try
            {
                // A null JObject means parsing failed. The parser has already filled error, so it
                // is returned untouched.
                var theJSON = JSONSerialization.JObjectWithString(rs.GetStringForColumn("json"), ref error);
                if (theJSON == null)
                    return null;

                // "id" is read unconditionally, so a result set without it throws and ends in the
                // catch below.
                var theDbid = rs.GetLongForColumn("id");
                // An absent column and a stored 0 both give false. Any other integer, for example
                // 1 or 2, gives true.
                var theSyncNeeded = rs.ContainsColumn("sync_needed") && rs.GetIntForColumn("sync_needed") != 0;
                DateTime? theLastBackedUpUtc = null;
                // Both column presence and a non-null value are checked. If either check fails,
                // the date stays null.
                if (rs.ContainsColumn("last_backed_up") && !rs.ColumnIsNull("last_backed_up"))
                {
                    theLastBackedUpUtc = Dates.UtcDateWithTimeIntervalSince1970(rs.GetDoubleForColumn("last_backed_up"));
                }
                // The private constructor runs LoadFromJSON first and then overwrites PlanDbId
                // with the row id. The column therefore wins over any "id" key inside the JSON.
                var plan = new BackupPlan(theJSON, theDbid, theSyncNeeded);
                // Set after construction so that it replaces the value LoadFromJSON took from
                // "lastBackedUp", even when the column gave null.
                plan.LastBackedUpUtc = theLastBackedUpUtc;
                return plan;
            }
            catch (Exception e)
            {
                // Any exception becomes an FError with code -1 and the exception message appended.
                // This covers a missing column and a failed cast of a required date inside
                // LoadFromJSON.
                error = new FError(GetErrorDomain(), -1, "error loading backup plan from database: " + e.Message);
                return null;
            }

        }

        /// <summary>
        /// Turns a plain dictionary, such as one produced by ToJSON, back into a plan. It returns
        /// null and sets error with code -1 if serialization, parsing or loading throws.
        /// </summary>
        public static BackupPlan FromJSON(Dictionary<string, object> theJSON, ref FError error)
        {
            try
            {
                // Serializing to a string and parsing it again gives LoadFromJSON a JObject whose
                // nested values are JTokens. That is the same shape a database row produces,
                // rather than the raw CLR objects held in the dictionary.
                return new BackupPlan(JObject.Parse(JsonConvert.SerializeObject(theJSON)));
            }
            catch (Exception e)
            {
                // Unlike the error built in New, this message is the bare exception text with no
                // prefix.
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Loads all properties from a JObject. Exceptions from LoadFromJSON propagate to the
        /// caller, unlike New and FromJSON, which catch them.
        /// </summary>
        public BackupPlan(JObject theJSON)
        {
            this.LoadFromJSON(theJSON);
        }
    
        /// <summary>
        /// Used only by New. PlanDbId is assigned after loading so the row id overrides the JSON,
        /// and this is the only place SyncNeeded can be set.
        /// </summary>
        private BackupPlan(JObject theJSON, long theDbId, bool theSyncNeeded)
        {
            this.LoadFromJSON(theJSON);
            this.PlanDbId = theDbId;
            this.SyncNeeded = theSyncNeeded;
        }

        /// <summary>
        /// Reads each property from its camel-case key, mostly straight through the JObjects
        /// helpers. The three settings dictionaries, the thread count and the free-space floor get
        /// defaults. The interface list and folder plans are built element by element. SyncNeeded
        /// is never touched here.
        /// </summary>
        private void LoadFromJSON(JObject theJSON) {
            this.Active = JObjects.BoolValue(theJSON, "active");
            this.Managed = JObjects.BoolValue(theJSON, "managed");
            this.ProGroupUUID = JObjects.StringValue(theJSON, "proGroupUUID");
            this.Version = JObjects.IntValue(theJSON, "version");
            this.PlanDbId = JObjects.LongValueOrNull(theJSON, "id");
            // The cast from a nullable DateTime throws InvalidOperationException if DateValue
            // gives null. creationTime and updateTime must therefore be readable for the load to
            // succeed.
            this.CreationDateUtc = (DateTime)JObjects.DateValue(theJSON, "creationTime");
            this.UpdatedDateUtc = (DateTime)JObjects.DateValue(theJSON, "updateTime");
            this.StorageLocationDbId = JObjects.LongValueOrNull(theJSON, "storageLocationId");
            this.IsEncrypted = JObjects.BoolValue(theJSON, "isEncrypted");
            // A null schedule is replaced with a fresh default dictionary, so ScheduleJSON is
            // non-null after loading.
            this.ScheduleJSON = JObjects.DictionaryValue(theJSON, "scheduleJSON");
            if (this.ScheduleJSON == null)
            {
                this.ScheduleJSON = BackupPlan.DefaultScheduleJSON();
            }
            this.RetainAll = JObjects.BoolValue(theJSON, "retainAll");
            this.RetainHours = JObjects.IntValue(theJSON, "retainHours");
            this.RetainDays = JObjects.IntValue(theJSON, "retainDays");
            this.RetainWeeks = JObjects.IntValue(theJSON, "retainWeeks");
            this.RetainMonths = JObjects.IntValue(theJSON, "retainMonths");
            this.UseAPFSSnapshots = JObjects.BoolValue(theJSON, "useAPFSSnapshots");
            this.KeepDeletedFiles = JObjects.BoolValue(theJSON, "keepDeletedFiles");
            this.WakeForBackup = JObjects.BoolValue(theJSON, "wakeForBackup");
            this.PreventSleep = JObjects.BoolValue(theJSON, "preventSleep");
            this.NotifyOnError = JObjects.BoolValue(theJSON, "notifyOnError");
            this.NotifyOnSuccess = JObjects.BoolValue(theJSON, "notifyOnSuccess");
            this.TransferRateJSON = JObjects.DictionaryValue(theJSON, "transferRateJSON");
            if (this.TransferRateJSON == null)
            {
                this.TransferRateJSON = BackupPlan.DefaultTransferRateJSON();
            }
            this.IncludeNetworkInterfaces = JObjects.BoolValue(theJSON, "includeNetworkInterfaces");
            // Presence is tested with the indexer, which returns null for a missing key. The token
            // is then cast to JArray, so a non-array value under this key throws out of
            // LoadFromJSON.
            if (theJSON["excludedNetworkInterfaces"] != null) {
                List<ArqNetworkInterface> theExcludedNetworkInterfaces = new List<ArqNetworkInterface>();
                foreach (var jtoken in (JArray)theJSON["excludedNetworkInterfaces"])
                {
                    // Each interface is parsed on its own. One that fails is logged and skipped,
                    // and the rest are still kept.
                    try
                    {
                        theExcludedNetworkInterfaces.Add(new ArqNetworkInterface((JObject)jtoken));
                    }
                    catch (Exception e)
                    {
                        BackupPlan.log.Error("error reading ArqNetworkInterface: " + e.Message);
                    }
                }
                // Assigned even when every element failed, which leaves an empty list rather than
                // the previous value.
                this.ExcludedNetworkInterfaces = theExcludedNetworkInterfaces;
            }
            this.IncludeWiFiNetworks = JObjects.BoolValue(theJSON, "includeWiFiNetworks");
            this.ExcludedWiFiNetworkNames = JObjects.StringListValue(theJSON, "excludedWiFiNetworkNames");
            this.EmailReportJSON = JObjects.DictionaryValue(theJSON, "emailReportJSON");
            // The raw key is tested here rather than the value DictionaryValue returned, so the
            // default applies when the key is absent.
            if (theJSON["emailReportJSON"] == null)
            {
                this.EmailReportJSON = BackupPlan.DefaultEmailReportJSON();
            }
            this.NoBackupsAlertDays = JObjects.IntValueOrNull(theJSON, "noBackupsAlertDays");
            this.Name = JObjects.StringValue(theJSON, "name");
            this.PlanUUID = JObjects.StringValue(theJSON, "planUUID");
            this.ThreadCount = JObjects.IntValue(theJSON, "threadCount");
            // A thread count of 0 is replaced with 5. For example, a stored 0 loads as 5 while a
            // stored 3 stays 3.
            if (this.ThreadCount == 0)
            {
                this.ThreadCount = 5;
            }
            // The stored integer is cast without a range check. For example, 1 becomes
            // kDatalessFilesOptionIgnore, and 7 becomes an enum value with no named member.
            this.DatalessFilesOption = (DatalessFilesPolicy)JObjects.IntValue(theJSON, "datalessFilesOption");
            this.MinFreeSpaceForMaterializeGB = JObjects.LongValueOrNull(theJSON, "minFreeSpaceForMaterializeGB");
            if (this.MinFreeSpaceForMaterializeGB == null)
            {
                this.MinFreeSpaceForMaterializeGB = 10;
            }
            this.PauseOnBattery = JObjects.BoolValue(theJSON, "pauseOnBattery");
            this.IncludeNewVolumes = JObjects.BoolValue(theJSON, "includeNewVolumes");
            this.UseBuzhash = JObjects.BoolValue(theJSON, "useBuzhash");
            this.BudgetGB = JObjects.DoubleValueOrNull(theJSON, "budgetGB");
            this.BudgetDollars = JObjects.DoubleValueOrNull(theJSON, "budgetDollars");
            // cpuUsage is read as an int and widened into the long CpuUsage.
            this.CpuUsage = JObjects.IntValue(theJSON, "cpuUsage");
            this.PreflightScript = JObjects.StringValue(theJSON, "preflightScript");
            this.PreflightScriptArgs = JObjects.StringValue(theJSON, "preflightScriptArgs");
            this.PostflightScript = JObjects.StringValue(theJSON, "postflightScript");
            this.PostflightScriptArgs = JObjects.StringValue(theJSON, "postflightScriptArgs");
            this.NeedsArq5Buckets = JObjects.BoolValue(theJSON, "needsArq5Buckets");
            this.Arq5UseS3IA = JObjects.BoolValue(theJSON, "arq5UseS3IA");
            this.IncludeFileListInActivityLog = JObjects.BoolValue(theJSON, "includeFileListInActivityLog");
            this.ObjectLockAvailable = JObjects.BoolValue(theJSON, "objectLockAvailable");
            this.ObjectLockDays = JObjects.LongValueOrNull(theJSON, "objectLockDays");
            this.ObjectLockUpdateIntervalDays = JObjects.LongValue(theJSON, "objectLockUpdateIntervalDays");
            this.BackupSetIsInitialized = JObjects.BoolValue(theJSON, "backupSetIsInitialized");
            this.CreatedAtProConsole = JObjects.BoolValue(theJSON, "createdAtProConsole");
            // Taken from the JSON here. New overwrites it afterwards from its own column.
            this.LastBackedUpUtc = JObjects.DateValue(theJSON, "lastBackedUp");
            // Always starts as an empty dictionary, so a JSON without folder plans yields an empty
            // map rather than null.
            this.BackupFolderPlansByUUID = new Dictionary<string, BackupFolderPlan>();
            // The as-cast yields null both for a missing key and for a non-object value, and
            // either case skips the loop.
            var backupFolderPlansJSON = theJSON["backupFolderPlansByUUID"] as JObject;
            if (backupFolderPlansJSON != null)
            {
                foreach (var prop in backupFolderPlansJSON.Properties())
                {
                    string bfpUUID = prop.Name;
                    // Each property name becomes the dictionary key, and its value is handed to
                    // BackupFolderPlan as a JObject. A non-object value arrives there as null.
                    var bfp = new BackupFolderPlan(prop.Value as JObject);
                    this.BackupFolderPlansByUUID[bfpUUID] = bfp;
                }
            }
        }

        /// <summary>
        /// Creates a plan ready for a first backup: active, on the hourly default schedule,
        /// notifying on error, with a single folder plan named for all drives. PlanUUID, PlanDbId
        /// and StorageLocationDbId are left null.
        /// </summary>
        public static BackupPlan NewWithDefaults()
        {
            var theBackupPlan = new BackupPlan();
            theBackupPlan.Active = true;
            // The only place the current version constant is applied.
            theBackupPlan.Version = BackupPlan.CURRENT_BACKUP_PLAN_VERSION;
            theBackupPlan.CreationDateUtc = DateTime.UtcNow;
            // Both timestamps come from the same UtcNow reading, so a new plan starts with equal
            // creation and update times.
            theBackupPlan.UpdatedDateUtc = theBackupPlan.CreationDateUtc;
            theBackupPlan.ScheduleJSON = BackupPlan.DefaultScheduleJSON();
            theBackupPlan.RetainAll = true;
            theBackupPlan.RetainHours = 24;
            theBackupPlan.RetainDays = 30;
            theBackupPlan.RetainWeeks = 52;
            theBackupPlan.RetainMonths = 60;
            theBackupPlan.UseAPFSSnapshots = true;
            theBackupPlan.KeepDeletedFiles = false;
            theBackupPlan.WakeForBackup = false;
            theBackupPlan.PreventSleep = false;
            theBackupPlan.NotifyOnError = true;
            theBackupPlan.NotifyOnSuccess = false;
            theBackupPlan.TransferRateJSON = BackupPlan.DefaultTransferRateJSON();
            theBackupPlan.ExcludedNetworkInterfaces = new List<ArqNetworkInterface>();
            theBackupPlan.ExcludedWiFiNetworkNames = new List<string>();
            theBackupPlan.EmailReportJSON = BackupPlan.DefaultEmailReportJSON();
            theBackupPlan.NoBackupsAlertDays = 5;
            theBackupPlan.Name = "Backup Plan";
            // Differs from the 5 that LoadFromJSON substitutes for a zero thread count.
            theBackupPlan.ThreadCount = 2;
            theBackupPlan.DatalessFilesOption = DatalessFilesPolicy.kDatalessFilesOptionError;
            theBackupPlan.MinFreeSpaceForMaterializeGB = 10;
            theBackupPlan.PauseOnBattery = false;
            theBackupPlan.IncludeNewVolumes = false;
            theBackupPlan.UseBuzhash = false;
            theBackupPlan.BudgetGB = null;
            theBackupPlan.BudgetDollars = null;
            theBackupPlan.CpuUsage = 25;
            // Only the interval gets a default. ObjectLockDays stays null and is therefore left
            // out of ToJSON.
            theBackupPlan.ObjectLockUpdateIntervalDays = 30;

            // The single folder plan gets a fresh random UUID. That UUID serves both as its
            // BackupFolderUUID and, below, as its key in BackupFolderPlansByUUID.
            var bfp = new BackupFolderPlan();
            bfp.BackupFolderUUID = Selrinor.Strings.StringWithRandomUUID();
            bfp.Name = "All Drives";
            bfp.SkipDuringBackup = false;
            bfp.SkipIfNotMounted = false;
            bfp.IgnoredRelativePaths = new List<string>();
            // Default exclusions. Entries with a /C/ prefix name fixed locations on the C drive,
            // while the rest, such as temp, Cache and node_modules, carry no drive prefix.
            bfp.WildcardExcludes = new List<string>()
            {
                "$RECYCLE.BIN",
                "/C/Config.Msi",
                "/C/hiberfil.sys",
                "/C/Microsoft",
                "/C/OneDriveTemp",
                "/C/pagefile.sys",
                "/C/Program Files",
                "/C/Program Files (x86)",
                "/C/Recovery",
                "/C/swapfile.sys",
                "/C/Windows",
                "System Volume Information",
                "temp",
                "LocalCache",
                "Cache",
                "Logs",
                "node_modules",
                "iTunes/iTunes Media/Downloads",
                "iTunes/iTunes Media/Podcasts",
                "iTunes/Album Artwork",
                "AppData/Local/Google/Chrome/User Data/Default/Code Cache",
                "AppData/Local/Microsoft/WindowsApps",
                "/C/ProgramData/Microsoft/Search/Data"
            };

            bfp.RegexExcludes = new List<string>();
            bfp.ExcludedDrives = new List<Dictionary<string, string>>();
            bfp.BlobStorageClass = "STANDARD";
            bfp.UseDiskIdentifier = false;
            bfp.AllDrives = true;
            // Created here because the parameterless constructor leaves BackupFolderPlansByUUID
            // null.
            theBackupPlan.BackupFolderPlansByUUID = new Dictionary<string, BackupFolderPlan>();
            theBackupPlan.BackupFolderPlansByUUID.Add(bfp.BackupFolderUUID, bfp);
            return theBackupPlan;
        }

        /// <summary>
        /// Builds the plain dictionary form that FromJSON and Copy read back. Nullable fields are
        /// written only when set, so their keys are absent rather than null. The settings
        /// dictionaries are stored by reference, so changing them in the result changes this plan.
        /// SyncNeeded is not included.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> theJSON = new Dictionary<string, object>();
            theJSON.Add("active", this.Active);
            theJSON.Add("managed", this.Managed);
            if (this.ProGroupUUID != null) {
                theJSON["proGroupUUID"] = this.ProGroupUUID;
            }
            theJSON.Add("version", this.Version);
            Dictionaries.SetDate(theJSON, "creationTime", this.CreationDateUtc);
            Dictionaries.SetDate(theJSON, "updateTime", this.UpdatedDateUtc);
            // Nullable values are unwrapped before boxing so the dictionary holds a plain number.
            // A null id leaves the key out, and the plan reloads with a null PlanDbId.
            if (this.PlanDbId != null) {
                theJSON.Add("id", (long)this.PlanDbId);
            }
            if (this.StorageLocationDbId != null) {
                theJSON.Add("storageLocationId", (long)this.StorageLocationDbId);
            }
            theJSON.Add("isEncrypted", this.IsEncrypted);
            theJSON.Add("scheduleJSON", this.ScheduleJSON);
            theJSON.Add("retainAll", this.RetainAll);
            theJSON.Add("retainHours", this.RetainHours);
            theJSON.Add("retainDays", this.RetainDays);
            theJSON.Add("retainWeeks", this.RetainWeeks);
            theJSON.Add("retainMonths", this.RetainMonths);
            theJSON.Add("useAPFSSnapshots", this.UseAPFSSnapshots);
            theJSON.Add("keepDeletedFiles", this.KeepDeletedFiles);
            theJSON.Add("wakeForBackup", this.WakeForBackup);
            theJSON.Add("preventSleep", this.PreventSleep);
            theJSON.Add("notifyOnError", this.NotifyOnError);
            theJSON.Add("notifyOnSuccess", this.NotifyOnSuccess);
            theJSON.Add("transferRateJSON", this.TransferRateJSON);
            theJSON.Add("includeNetworkInterfaces", this.IncludeNetworkInterfaces);
            List<Dictionary<string, object>> theExcludedNetworkInterfaces = new List<Dictionary<string, object>>();
            // Each interface is serialized through its own ToJSON. This loop requires
            // ExcludedNetworkInterfaces to be non-null.
            foreach (ArqNetworkInterface nic in this.ExcludedNetworkInterfaces) {
                theExcludedNetworkInterfaces.Add(nic.ToJSON());
            }
            theJSON.Add("excludedNetworkInterfaces", theExcludedNetworkInterfaces);
            theJSON.Add("includeWiFiNetworks", this.IncludeWiFiNetworks);
            theJSON.Add("excludedWiFiNetworkNames", this.ExcludedWiFiNetworkNames);
            theJSON.Add("emailReportJSON", this.EmailReportJSON);
            // A null value leaves the key out, and reloading then goes through IntValueOrNull.
            if (this.NoBackupsAlertDays != null) {
                theJSON.Add("noBackupsAlertDays", (int)this.NoBackupsAlertDays);
            }
            theJSON.Add("name", this.Name);
            theJSON.Add("planUUID", this.PlanUUID);
            theJSON.Add("threadCount", this.ThreadCount);
            theJSON.Add("datalessFilesOption", (int)this.DatalessFilesOption);
            if (this.MinFreeSpaceForMaterializeGB != null) {
                theJSON.Add("minFreeSpaceForMaterializeGB", (long)this.MinFreeSpaceForMaterializeGB);
            }
            theJSON.Add("pauseOnBattery", this.PauseOnBattery);
            theJSON.Add("includeNewVolumes", this.IncludeNewVolumes);
            theJSON.Add("useBuzhash", this.UseBuzhash);
            if (this.BudgetGB != null) {
                theJSON.Add("budgetGB", (double)this.BudgetGB);
            }
            if (this.BudgetDollars != null) {
                theJSON.Add("budgetDollars", (double)this.BudgetDollars);
            }
            theJSON.Add("cpuUsage", this.CpuUsage);

            // Scripts and their arguments go through SetIfNotNil, so null strings leave their keys
            // out.
            Dictionaries.SetIfNotNil<string, object>(theJSON, "preflightScript", this.PreflightScript);
            Dictionaries.SetIfNotNil<string, object>(theJSON, "preflightScriptArgs", this.PreflightScriptArgs);
            Dictionaries.SetIfNotNil<string, object>(theJSON, "postflightScript", this.PostflightScript);
            Dictionaries.SetIfNotNil<string, object>(theJSON, "postflightScriptArgs", this.PostflightScriptArgs);

            theJSON.Add("needsArq5Buckets", this.NeedsArq5Buckets);
            theJSON.Add("arq5UseS3IA", this.Arq5UseS3IA);
            theJSON.Add("includeFileListInActivityLog", this.IncludeFileListInActivityLog);
            theJSON.Add("objectLockAvailable", this.ObjectLockAvailable);
            if (this.ObjectLockDays != null) {
                // Stored through the indexer as the boxed long? itself, unlike the unwrapped casts
                // used for the other nullable numbers above.
                theJSON["objectLockDays"] = this.ObjectLockDays;
            }
            theJSON["objectLockUpdateIntervalDays"] = this.ObjectLockUpdateIntervalDays;
            theJSON["backupSetIsInitialized"] = this.BackupSetIsInitialized;
            theJSON["createdAtProConsole"] = this.CreatedAtProConsole;
            // Dictionaries.SetDate receives the nullable LastBackedUpUtc here, but non-nullable
            // dates for the creation and update times.
            Dictionaries.SetDate(theJSON, "lastBackedUp", this.LastBackedUpUtc);

            // backup folder plans
            var theBackupFolderPlansJSON = new Dictionary<string, object>();
            // Each folder plan is serialized under the same key it has in the map.
            foreach (var bfpUUID in this.BackupFolderPlansByUUID.Keys) {
                var bfp = this.BackupFolderPlansByUUID[bfpUUID];
                theBackupFolderPlansJSON.Add(bfpUUID, bfp.ToJSON());
            }
            theJSON.Add("backupFolderPlansByUUID", theBackupFolderPlansJSON);
            return theJSON;
        }

        /// <summary>
        /// Leaves all properties at their C# defaults, with every collection and dictionary null.
        /// </summary>
        public BackupPlan()
        {
        }

        /// <summary>
        /// Copies by round-tripping through ToJSON, a JSON string and a JObject, so the copy is
        /// built from a freshly parsed JObject rather than from this plan's objects. Fields that
        /// ToJSON leaves out, such as SyncNeeded, come back at their defaults.
        /// </summary>
        public BackupPlan Copy() {
            return new BackupPlan(JObject.Parse(JsonConvert.SerializeObject(this.ToJSON())));
        }

        /// <summary>
        /// Returns a new dictionary on each call so no two plans share one. The default is hourly
        /// at minute 0 on all seven days. Its day list is a List&lt;string&gt;, which
        /// DictionariesEqual treats as unequal to a JArray holding the same strings.
        /// </summary>
        private static Dictionary<string, object> DefaultScheduleJSON()
        {
            return new Dictionary<string, object>()
            {
                { "type", "Hourly" },
                { "everyHours", 1 },
                { "minutesAfterHour", 0 },
                { "daysOfWeek", new List<string>() { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" } },
                { "everyWeeks", 1 },
                { "dayOfWeek", "Mon" },
                { "timeOfDay", "00:00" },
                { "monthlyIndex", "first" },
                { "dayOfMonth", "day" },
                { "startWhenVolumeIsConnected", false }
            };
        }

        /// <summary>
        /// Default throttle settings with "enabled" false, built fresh on each call. The day list
        /// is a List&lt;string&gt;, as in the schedule default.
        /// </summary>
        private static Dictionary<string, object> DefaultTransferRateJSON()
        {
            return new Dictionary<string, object>()
            {
                { "enabled", false },
                { "maxKBPS", 100 },
                { "scheduleType", "Always" },
                { "startTimeOfDay", "08:00" },
                { "endTimeOfDay", "17:00" },
                { "daysOfWeek", new List<string>() { "Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun" } }
            };
        }

        /// <summary>
        /// Fresh default email-report dictionary. It is used both by NewWithDefaults and when the
        /// loaded JSON lacks the "emailReportJSON" key.
        /// </summary>
        private static Dictionary<string, object> DefaultEmailReportJSON()
        {
            return new Dictionary<string, object>()
            {
                { "when", "never" },
                { "type", "arqpremium" },
                { "port", 587 },
                { "connectionSecurity", "none" },
                { "authenticationType", "none" }
            };
        }

        /// <summary>
        /// Delegates to BackupPlanSchedule with this plan's ScheduleJSON. Any null result comes
        /// from that method.
        /// </summary>
        public DateTime? NextScheduledBackupDateUtcWithLastSessionEndDate(DateTime theLastSessionEndDateUtc) {
            return BackupPlanSchedule.NextScheduledBackupDateUtcForScheduleJSON(this.ScheduleJSON, theLastSessionEndDateUtc);
        }

        /// <summary>
        /// Field-by-field equality that logs the first differing field at debug level and returns
        /// at once. It does not compare IncludeNetworkInterfaces, IncludeWiFiNetworks,
        /// IncludeFileListInActivityLog, the three ObjectLock fields, BackupSetIsInitialized,
        /// CreatedAtProConsole, LastBackedUpUtc or SyncNeeded. Plans that differ only in those
        /// fields are equal.
        /// </summary>
        override public bool Equals(object obj) {
            if (obj == null)
            {
                return false;
            }
            if (!(obj is BackupPlan))
            {
                return false;
            }
            var theOtherPlan = obj as BackupPlan;
            if (this.Active != theOtherPlan.Active) {
                BackupPlan.log.Debug("BackupPlan.Active doesn't match");
                return false;
            }
            if (this.Managed != theOtherPlan.Managed) {
                BackupPlan.log.Debug("BackupPlan.Managed doesn't match");
                return false;
            }
            if (!Objects.AreEqual(this.ProGroupUUID, theOtherPlan.ProGroupUUID)) {
                BackupPlan.log.Debug("BackupPlan.ProGroupUUID doesn't match");
                return false;
            }

            // For each nullable field, the first test rejects a pair where only one side is null,
            // and the second compares the values once both are set. For example, null vs 5 fails
            // the first test and 4 vs 5 fails the second.
            if ((this.PlanDbId == null) != (theOtherPlan.PlanDbId == null)) {
                BackupPlan.log.Debug("BackupPlan.PlanDbId doesn't match");
                return false;
            }
            if (this.PlanDbId != null) {
                if (this.PlanDbId != theOtherPlan.PlanDbId) {
                    BackupPlan.log.Debug("BackupPlan.PlanDbId doesn't match");
                    return false;
                }
            }
            if (this.Version != theOtherPlan.Version) {
                BackupPlan.log.Debug("BackupPlan.Version doesn't match");
                return false;
            }
            // DateTime.Equals compares ticks only, so two dates with the same ticks but a
            // different Kind still match.
            if (!this.CreationDateUtc.Equals(theOtherPlan.CreationDateUtc)) {
                BackupPlan.log.Debug("BackupPlan.CreationDateUtc doesn't match");
                return false;
            }

            if (!this.UpdatedDateUtc.Equals(theOtherPlan.UpdatedDateUtc)) {
                BackupPlan.log.Debug("BackupPlan.UpdatedDateUtc " + this.UpdatedDateUtc + " doesn't match " + theOtherPlan.UpdatedDateUtc);
                return false;
            }
            if ((this.StorageLocationDbId == null) != (theOtherPlan.StorageLocationDbId == null)) {
                BackupPlan.log.Debug("BackupPlan.StorageLocationDbId doesn't match");
                return false;
            }
            if (this.StorageLocationDbId != null) {
                if (this.StorageLocationDbId != theOtherPlan.StorageLocationDbId) {
                    BackupPlan.log.Debug("BackupPlan.StorageLocationDbId doesn't match");
                    return false;
                }
            }
            if (this.IsEncrypted != theOtherPlan.IsEncrypted) {
                BackupPlan.log.Debug("BackupPlan.IsEncrypted doesn't match");
                return false;
            }

            // Settings dictionaries go through DictionariesEqual, whose result depends on the
            // runtime types of the values as well as their contents.
            if (!this.DictionariesEqual(this.ScheduleJSON, theOtherPlan.ScheduleJSON)) {
                BackupPlan.log.Debug("BackupPlan.ScheduleJSON doesn't match");
                return false;
            }
            if (this.RetainAll != theOtherPlan.RetainAll) {
                BackupPlan.log.Debug("BackupPlan.RetainAll doesn't match");
                return false;
            }
            if (this.RetainHours != theOtherPlan.RetainHours) {
                BackupPlan.log.Debug("BackupPlan.RetainHours doesn't match");
                return false;
            }
            if (this.RetainDays != theOtherPlan.RetainDays) {
                BackupPlan.log.Debug("BackupPlan.RetainDays doesn't match");
                return false;
            }
            if (this.RetainWeeks != theOtherPlan.RetainWeeks) {
                BackupPlan.log.Debug("BackupPlan.Retainweeks doesn't match");
                return false;
            }
            if (this.RetainMonths != theOtherPlan.RetainMonths) {
                BackupPlan.log.Debug("BackupPlan.RetainMonths doesn't match");
                return false;
            }

            if (this.UseAPFSSnapshots != theOtherPlan.UseAPFSSnapshots) {
                BackupPlan.log.Debug("BackupPlan.UseAPFSSnapshots doesn't match");
                return false;
            }

            if (this.KeepDeletedFiles != theOtherPlan.KeepDeletedFiles) {
                BackupPlan.log.Debug("BackupPlan.KeepDeletedFiles doesn't match");
                return false;
            }

            if (this.WakeForBackup != theOtherPlan.WakeForBackup) {
                BackupPlan.log.Debug("BackupPlan.WakeForBackup doesn't match");
                return false;
            }
            if (this.PreventSleep != theOtherPlan.PreventSleep) {
                BackupPlan.log.Debug("BackupPlan.PreventSleep doesn't match");
                return false;
            }
            if (this.NotifyOnError != theOtherPlan.NotifyOnError) {
                BackupPlan.log.Debug("BackupPlan.NotifyOnError doesn't match");
                return false;
            }
            if (this.NotifyOnSuccess != theOtherPlan.NotifyOnSuccess) {
                BackupPlan.log.Debug("BackupPlan.NotifyOnSuccess doesn't match");
                return false;
            }

            if (!this.DictionariesEqual(this.TransferRateJSON, theOtherPlan.TransferRateJSON)) {
                BackupPlan.log.Debug("BackupPlan.TransferRateJSON doesn't match");
                return false;
            }

            // Order matters here: the same interfaces in a different order are unequal. Elements
            // are compared with their own Equals.
            if (!this.ExcludedNetworkInterfaces.SequenceEqual(theOtherPlan.ExcludedNetworkInterfaces)) {
                BackupPlan.log.Debug("BackupPlan.ExcludedNetworkInterfaces doesn't match");
                return false;
            }

            if (!this.ExcludedWiFiNetworkNames.SequenceEqual(theOtherPlan.ExcludedWiFiNetworkNames)) {
                BackupPlan.log.Debug("BackupPlan.ExcludedWiFiNetworkNames doesn't match");
                return false;
            }

            if (!this.DictionariesEqual(this.EmailReportJSON, theOtherPlan.EmailReportJSON)) {
                BackupPlan.log.Debug("BackupPlan.EmailReportJSON doesn't match");
                return false;
            }

            if ((this.NoBackupsAlertDays == null) != (theOtherPlan.NoBackupsAlertDays == null)) {
                BackupPlan.log.Debug("BackupPlan.NoBackupsAlertDays doesn't match");
                return false;
            }
            if (this.NoBackupsAlertDays != null) {
                if (this.NoBackupsAlertDays != theOtherPlan.NoBackupsAlertDays) {
                    BackupPlan.log.Debug("BackupPlan.NoBackupsAlertDays doesn't match");
                    return false;
                }
            }

            // Name and PlanUUID use instance Equals, while ProGroupUUID and the script fields go
            // through Objects.AreEqual.
            if (!this.Name.Equals(theOtherPlan.Name)) {
                BackupPlan.log.Debug("BackupPlan.Name doesn't match");
                return false;
            }

            if (!this.PlanUUID.Equals(theOtherPlan.PlanUUID)) {
                BackupPlan.log.Debug("BackupPlan.PlanUUID doesn't match");
                return false;
            }

            if (this.ThreadCount != theOtherPlan.ThreadCount) {
                BackupPlan.log.Debug("BackupPlan.ThreadCount doesn't match");
                return false;
            }

            if (this.DatalessFilesOption != theOtherPlan.DatalessFilesOption) {
                BackupPlan.log.Debug("BackupPlan.DatalessFilesOption doesn't match");
                return false;
            }

            if ((this.MinFreeSpaceForMaterializeGB == null) != (theOtherPlan.MinFreeSpaceForMaterializeGB == null)) {
                BackupPlan.log.Debug("BackupPlan.MinFreeSpaceForMaterializeGB doesn't match");
                return false;
            }
            if (this.MinFreeSpaceForMaterializeGB != null) {
                if (this.MinFreeSpaceForMaterializeGB != theOtherPlan.MinFreeSpaceForMaterializeGB) {
                    BackupPlan.log.Debug("BackupPlan.MinFreeSpaceForMaterializeGB doesn't match");
                    return false;
                }
            }

            if (this.PauseOnBattery != theOtherPlan.PauseOnBattery) {
                BackupPlan.log.Debug("BackupPlan.PauseOnBattery doesn't match");
                return false;
            }
            if (this.IncludeNewVolumes != theOtherPlan.IncludeNewVolumes) {
                BackupPlan.log.Debug("BackupPlan.IncludeNewVolumes doesn't match");
                return false;
            }

            if (this.UseBuzhash != theOtherPlan.UseBuzhash) {
                BackupPlan.log.Debug("BackupPlan.UseBuzhash doesn't match");
                return false;
            }

            if ((this.BudgetGB == null) != (theOtherPlan.BudgetGB == null)) {
                BackupPlan.log.Debug("BackupPlan.BudgetGB doesn't match");
                return false;
            }
            if (this.BudgetGB != null) {
                if (this.BudgetGB != theOtherPlan.BudgetGB) {
                    BackupPlan.log.Debug("BackupPlan.BudgetGB doesn't match");
                    return false;
                }
            }

            if ((this.BudgetDollars == null) != (theOtherPlan.BudgetDollars == null)) {
                BackupPlan.log.Debug("BackupPlan.BudgetDollars doesn't match");
                return false;
            }
            if (this.BudgetDollars != null) {
                if (this.BudgetDollars != theOtherPlan.BudgetDollars) {
                    BackupPlan.log.Debug("BackupPlan.BudgetDollars doesn't match");
                    return false;
                }
            }

            if (this.CpuUsage != theOtherPlan.CpuUsage) {
                BackupPlan.log.Debug("BackupPlan.CpuUsage doesn't match");
                return false;
            }
            if (!Objects.AreEqual(this.PreflightScript, theOtherPlan.PreflightScript)) {
                BackupPlan.log.Debug("BackupPlan.PreflightScript doesn't match");
                return false;
            }
            if (!Objects.AreEqual(this.PreflightScriptArgs, theOtherPlan.PreflightScriptArgs)) {
                BackupPlan.log.Debug("BackupPlan.PreflightScriptArgs doesn't match");
                return false;
            }
            if (!Objects.AreEqual(this.PostflightScript, theOtherPlan.PostflightScript)) {
                BackupPlan.log.Debug("BackupPlan.PostflightScript doesn't match");
                return false;
            }
            if (!Objects.AreEqual(this.PostflightScriptArgs, theOtherPlan.PostflightScriptArgs)) {
                BackupPlan.log.Debug("BackupPlan.PostflightScriptArgs doesn't match");
                return false;
            }

            if (this.NeedsArq5Buckets != theOtherPlan.NeedsArq5Buckets) {
                BackupPlan.log.Debug("BackupPlan.NeedsArq5Buckets doesn't match");
                return false;
            }
            if (this.Arq5UseS3IA != theOtherPlan.Arq5UseS3IA) {
                BackupPlan.log.Debug("BackupPlan.Arq5UseS3IA doesn't match");
                return false;
            }
            // The folder plans must match in number first. The comparison below then ignores
            // dictionary order.
            if (this.BackupFolderPlansByUUID.Count != theOtherPlan.BackupFolderPlansByUUID.Count) {
                BackupPlan.log.Debug("BackupPlan.BackupFolderPlansByUUID.Count doesn't match");
                return false;
            }
            // Both lists are sorted by BackupFolderUUID with string.CompareTo, so entries pair up
            // by UUID whatever their insertion order. For keys inserted as B, A in one plan and A,
            // B in the other, both lists become A, B.
            var folderPlanList = new List<BackupFolderPlan>(this.BackupFolderPlansByUUID.Values);
            folderPlanList.Sort((x, y) => x.BackupFolderUUID.CompareTo(y.BackupFolderUUID));
            var folderPlanList2 = new List<BackupFolderPlan>(theOtherPlan.BackupFolderPlansByUUID.Values);
            folderPlanList2.Sort((x, y) => x.BackupFolderUUID.CompareTo(y.BackupFolderUUID));
            if (folderPlanList.Count != folderPlanList2.Count) {
                BackupPlan.log.Debug("count of backup folder plans doesn't match");
                return false;
            }
            // Pairs are compared by position after sorting. If the UUID sets differ, the first
            // misaligned pair is handed to BackupFolderPlan.Equals, and a false there ends the
            // comparison.
            for (int i = 0; i < folderPlanList.Count; i++) {
                BackupFolderPlan plan1 = folderPlanList[i];
                BackupFolderPlan plan2 = folderPlanList2[i];
                if (!plan1.Equals(plan2)) {
                    BackupPlan.log.Debug("backup folder plan " + plan1.BackupFolderUUID + " doesn't match");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses PlanUUID only. Because Equals requires equal PlanUUIDs, equal plans always hash
        /// alike, while plans sharing a UUID but differing elsewhere simply collide.
        /// </summary>
        public override int GetHashCode()
        {
            return this.PlanUUID.GetHashCode();
        }

        /// <summary>
        /// Compares two settings dictionaries. First the sorted key lists must be identical, then
        /// each value is compared according to its kind. JArray values and List&lt;string&gt;
        /// values are compared element by element in order. All other values use object.Equals,
        /// under which boxed numbers of different types differ, for example an int 1 and a long 1.
        /// </summary>
        private bool DictionariesEqual(Dictionary<string, object> a, Dictionary<string, object> b) {
            var aKeys = new List<string>(a.Keys);
            aKeys.Sort();
            var bKeys = new List<string>(b.Keys);
            bKeys.Sort();
            // Sorting both key lists makes insertion order irrelevant. Since dictionary keys are
            // unique, equal sorted lists mean the same key set.
            if (!aKeys.SequenceEqual(bKeys)) {
                BackupPlan.log.Debug("dictionary keys don't match: " + aKeys + ", " + bKeys);
                return false;
            }
            foreach (string key in aKeys) {
                object aValue = a[key];
                object bValue = b[key];

                // A JArray on this side needs a JArray on the other. Their elements are compared
                // pairwise in order with the default equality comparer.
                if (aValue is JArray) {
                    if (!(bValue is JArray)) {
                        BackupPlan.log.Debug("bValue is not JArray");
                        return false;
                    }
                    var aArray = aValue as JArray;
                    var bArray = bValue as JArray;
                    if (!aArray.SequenceEqual(bArray)) {
                        BackupPlan.log.Debug("aArray not equal to bArray JArray");
                        return false;
                    }
                }
                else if (aValue is List<string>) {
                    // A List<string> on this side needs a List<string> on the other. A JArray
                    // holding the same strings does not count.
                    if (!(bValue is List<string>)) {
                        BackupPlan.log.Debug("bValue isn't List<string>");
                        return false;
                    }
                    var aList = aValue as List<string>;
                    var bList = bValue as List<string>;
                    if (!aList.SequenceEqual(bList)) {
                        BackupPlan.log.Debug("aArray not equal to bArray list<string>");
                        return false;
                    }
                }
                else {
                    // Strings, booleans and numbers compare by value here. A nested dictionary or
                    // list of another type matches only the same instance.
                    if (!a[key].Equals(b[key])) {
                        BackupPlan.log.Debug("a[key] doesn't equal b[key]");
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
