/*
 * Holds one backup snapshot's metadata (per-disk volumes, creation time, plan identity, errors and
 * imported-bucket details) and converts it to and from JSON. A newly built snapshot derives its
 * name and storage path from its creation time, while a parsed one takes both as stored. ToJSON
 * writes the same keys that the JObject constructor reads, so a snapshot survives a round trip,
 * with optional string fields left out when null. The properties hand out the internal volume
 * dictionary and error list themselves, so changes made through them alter the snapshot.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public class Snapshot
    {
        #region Public

        /// <summary>
        /// Builds a snapshot ready to be written; the volume dictionary and error list are stored
        /// by reference, so later changes to them by the caller show up here.
        /// </summary>
        public Snapshot(Dictionary<string, SnapshotVolume> theSVsByDiskIdentifier,
            DateTime theCreationDateUtc, bool theIsComplete, string thePlanUUID, Dictionary<string, object> thePlanJSON, List<SnapshotError> theSnapshotErrors,
            string theArqVersion, ComputerOSType theComputerOSType, bool theIsImportedFromArq5, string theArq5BucketUUID, string theArq5BucketName, bool theIsArchived)
        {
            // New snapshots always take the current format version; parsed ones keep whatever
            // version was stored.
            _version = CURRENT_SNAPSHOT_VERSION;
            _snapshotVolumesByDiskIdentifier = theSVsByDiskIdentifier;
            _creationDateUtc = theCreationDateUtc;
            // The interval since 1970 is truncated to a whole number and zero-padded to at least
            // twelve digits, so names of equal length sort in time order. Example: 1600000000
            // becomes "001600000000".
            _name = ((ulong)Dates.TimeIntervalSince1970(theCreationDateUtc)).ToString("D12");
            _isComplete = theIsComplete;
            _planUUID = thePlanUUID;
            _arq5BucketUUID = theArq5BucketUUID;
            _arq5BucketName = theArq5BucketName;
            _isArchived = theIsArchived;
            // Copying first leaves the caller's dictionary untouched while the
            // "encryption_password" entry is dropped, so it never reaches ToJSON output. A null
            // plan dictionary makes the Dictionary constructor throw ArgumentNullException.
            var planJSON = new Dictionary<string, object>(thePlanJSON);
            planJSON.Remove("encryption_password");
            _planJSON = planJSON;
            _snapshotErrors = theSnapshotErrors;
            _arqVersion = theArqVersion;
            _computerOSType = theComputerOSType;
            _isImportedFromArq5 = theIsImportedFromArq5;

            // The first five characters name a subdirectory and the rest name the file. Continuing
            // the example, "001600000000" gives "/<plan>/snapshots/00160/0000000.snapshot", which
            // is the layout SnapshotList walks when loading.
            var dirName = _name.Substring(0, 5);
            var fileName = _name.Substring(5);
            _relativePath = "/" + thePlanUUID + "/snapshots/" + dirName + "/" + fileName + ".snapshot";
        }

        /// <summary>
        /// Rebuilds a snapshot from stored JSON. Version, volumes, creationDate, name, isComplete,
        /// planUUID, computerOSType, snapshotErrors and relativePath are read with no presence
        /// check; the other keys are optional and leave their field null or false when absent.
        /// </summary>
        public Snapshot(JObject theJSON)
        {
            _version = JObjects.IntValue(theJSON, "version");

            _snapshotVolumesByDiskIdentifier = new Dictionary<string, SnapshotVolume>();
            var svJSONs = theJSON["snapshotVolumesByDiskIdentifier"];
            // Each property name is a disk identifier, and its value is parsed by SnapshotVolume.
            foreach (JProperty j in svJSONs)
            {
                var sv = new SnapshotVolume(j.Value);
                _snapshotVolumesByDiskIdentifier.Add(j.Name, sv);
            }

            // creationDate is held as a double interval since 1970, the same form ToJSON writes.
            _creationDateUtc = Dates.UtcDateWithTimeIntervalSince1970(theJSON["creationDate"].Value<double>());
            // Name and relative path are taken as stored and are not recomputed from creationDate.
            _name = theJSON["name"].Value<string>();
            _isComplete = theJSON["isComplete"].Value<bool>();
            _planUUID = theJSON["planUUID"].Value<string>();

            if (theJSON["arq5BucketUUID"] != null)
            {
                _arq5BucketUUID = theJSON["arq5BucketUUID"].Value<string>();
            }

            if (theJSON["arq5BucketName"] != null)
            {
                _arq5BucketName = theJSON["arq5BucketName"].Value<string>();
            }

            if (theJSON["isArchived"] != null)
            {
                _isArchived = theJSON["isArchived"].Value<bool>();
            }

            if (theJSON["planJSON"] != null)
            {
                _planJSON = theJSON["planJSON"].ToObject<Dictionary<string, object>>();
            }
            else
            {
                log.Debug("no planJSON in Snapshot JSON");
            }

            if (theJSON["arqVersion"] != null)
            {
                _arqVersion = theJSON["arqVersion"].Value<string>();
            }
            else
            {
                log.Debug("no arqVersion in Snapshot JSON");
            }

            // Stored as an unsigned number and cast straight to the enum, so unknown values are
            // not rejected.
            _computerOSType = (ComputerOSType)theJSON["computerOSType"].Value<UInt32>();

            if (theJSON["isImportedFromArq5"] != null)
            {
                _isImportedFromArq5 = theJSON["isImportedFromArq5"].Value<bool>();
            }

            _snapshotErrors = new List<SnapshotError>();
            var errJSONs = theJSON["snapshotErrors"];
            foreach (JToken j in errJSONs)
            {
                var err = new SnapshotError(j);
                _snapshotErrors.Add(err);
            }

            _relativePath = theJSON["relativePath"].Value<string>();
        }

        /// <summary>
        /// Produces a plain dictionary for serialization, using the keys the JObject constructor
        /// reads. isArchived and isImportedFromArq5 are always written; planJSON and arqVersion are
        /// skipped, with a debug log, when null.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            var ret = new Dictionary<string, object>();
            ret.Add("version", _version);

            var svJSONs = new Dictionary<string, object>();
            foreach (var diskIdentifier in _snapshotVolumesByDiskIdentifier.Keys)
            {
                SnapshotVolume sv = _snapshotVolumesByDiskIdentifier[diskIdentifier];
                svJSONs.Add(diskIdentifier, sv.ToJSON());
            }
            ret.Add("snapshotVolumesByDiskIdentifier", svJSONs);
            ret.Add("creationDate", Dates.TimeIntervalSince1970(_creationDateUtc));
            ret.Add("name", _name);
            ret.Add("isComplete", _isComplete);
            ret.Add("planUUID", _planUUID);
            if (_arq5BucketUUID != null)
            {
                ret.Add("arq5BucketUUID", _arq5BucketUUID);
            }
            if (_arq5BucketName != null)
            {
                ret.Add("arq5BucketName", _arq5BucketName);
            }
            ret.Add("isArchived", _isArchived);
            if (_planJSON == null)
            {
                log.Debug("_planJSON is null");
            }
            else
            {
                ret.Add("planJSON", _planJSON);
            }

            if (_arqVersion == null)
            {
                log.Debug("_arqVersion is null");
            }
            else
            {
                ret.Add("arqVersion", _arqVersion);
            }
            // Written as an int and read back as UInt32 by the JObject constructor.
            ret.Add("computerOSType", (int)_computerOSType);
            ret.Add("isImportedFromArq5", _isImportedFromArq5);

            var errJSONs = new List<Dictionary<string, object>>();
            foreach (var err in _snapshotErrors)
            {
                errJSONs.Add(err.ToJSON());
            }
            ret.Add("snapshotErrors", errJSONs);
            ret.Add("relativePath", _relativePath);

            return ret;
        }

        public int Version { get { return _version; } }
        public Dictionary<string, SnapshotVolume> SnapshotVolumesByDiskIdentifier { get { return _snapshotVolumesByDiskIdentifier; } }
        public DateTime CreationDateUtc { get { return _creationDateUtc; } }
        public string Name { get { return _name; } }
        public bool IsComplete { get { return _isComplete; } }
        public string PlanUUID { get { return _planUUID; } }
        public Dictionary<string, object> PlanJSON { get { return _planJSON; } }
        public List<SnapshotError> SnapshotErrors { get { return _snapshotErrors; } }
        public string ArqVersion { get { return _arqVersion; } }
        public ComputerOSType ComputerOSType { get { return _computerOSType; } }
        public bool IsImportedFromArq5 { get { return _isImportedFromArq5; } }
        public string RelativePath { get { return _relativePath; } }
        public string Arq5BucketUUID { get { return _arq5BucketUUID; } }
        public string Arq5BucketName { get { return _arq5BucketName; } }
        public bool IsArchived { get { return _isArchived; } }
        /// <summary>
        /// Sum of every volume's Node.ItemSize; zero when there are no volumes.
        /// </summary>
        public long TotalBytes
        {
            get
            {
                long ret = 0;
                foreach (var sv in _snapshotVolumesByDiskIdentifier.Values)
                {
                    ret += (long)sv.Node.ItemSize;
                }
                return ret;
            }
        }
        /// <summary>
        /// Sum of every volume's Node.ContainedFilesCount; zero when there are no volumes.
        /// </summary>
        public long TotalFiles
        {
            get
            {
                long ret = 0;
                foreach (var sv in _snapshotVolumesByDiskIdentifier.Values)
                {
                    ret += (long)sv.Node.ContainedFilesCount;
                }
                return ret;
            }
        }

        #endregion

        #region Private

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Version stamped on snapshots built by the first constructor.
        /// </summary>
        private readonly int CURRENT_SNAPSHOT_VERSION = 1;

        private int _version;
        private Dictionary<string, SnapshotVolume> _snapshotVolumesByDiskIdentifier;
        private DateTime _creationDateUtc;
        private string _name;
        private bool _isComplete;
        private string _planUUID;
        private Dictionary<string, object> _planJSON;
        private List<SnapshotError> _snapshotErrors;
        private string _arqVersion;
        private ComputerOSType _computerOSType;
        private bool _isImportedFromArq5;
        private string _relativePath;
        private string _arq5BucketUUID;
        private string _arq5BucketName;
        private bool _isArchived;

        #endregion
    }
}
