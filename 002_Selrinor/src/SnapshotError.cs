/*
 * Records one failure met while making a snapshot, optionally tied to a disk, a volume and a path,
 * and converts it to and from JSON. The three location strings are optional in both directions:
 * the JSON constructor leaves them null when absent, and ToJSON omits them when null. errorMessage
 * and isDirectory are always written and always read.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace Selrinor
{
    public class SnapshotError
    {
        public SnapshotError(string theErrorMessage, string theDiskIdentifier, string theVolumeName, string theRelativePath, bool thePathIsDirectory)
        {
            this.DiskIdentifier = theDiskIdentifier;
            this.VolumeName = theVolumeName;
            this.RelativePath = theRelativePath;
            this.PathIsDirectory = thePathIsDirectory;
            this.ErrorMessage = theErrorMessage;
        }

        /// <summary>
        /// Parses the form ToJSON writes, where the directory flag sits under "isDirectory".
        /// isDirectory and errorMessage are read with no presence check.
        /// </summary>
        public SnapshotError(JToken theJSON)
        {
            if (theJSON["diskIdentifier"] != null)
            {
                this.DiskIdentifier = theJSON["diskIdentifier"].Value<string>();
            }
            if (theJSON["volumeName"] != null)
            {
                this.VolumeName = theJSON["volumeName"].Value<string>();
            }
            if (theJSON["relativePath"] != null)
            {
                this.RelativePath = theJSON["relativePath"].Value<string>();
            }
            this.PathIsDirectory = theJSON["isDirectory"].Value<bool>();
            this.ErrorMessage = theJSON["errorMessage"].Value<string>();
        }

        public string DiskIdentifier { get; private set; }

        public string VolumeName { get; private set; }

        public string RelativePath { get; private set; }

        public bool PathIsDirectory { get; private set; }

        public string ErrorMessage { get; private set; }

        /// <summary>
        /// The key set mirrors the JSON constructor, so an error round-trips unchanged.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            var ret = new Dictionary<string, object>();
            if (this.DiskIdentifier != null)
            {
                ret.Add("diskIdentifier", this.DiskIdentifier);
            }
            if (this.VolumeName != null)
            {
                ret.Add("volumeName", this.VolumeName);
            }
            if (this.RelativePath != null)
            {
                ret.Add("relativePath", this.RelativePath);
            }
            ret.Add("errorMessage", this.ErrorMessage);
            ret.Add("isDirectory", this.PathIsDirectory);
            return ret;
        }
    }
}
