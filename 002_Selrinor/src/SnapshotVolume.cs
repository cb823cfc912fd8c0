/*
 * Holds one disk's entry in a snapshot: its identifier, name, mount point, Node and a flag for
 * data imported from Selrinor 5. It is built either from values or from a JSON token, and ToJSON
 * writes it back under the same keys. Equality checks all five fields, while the hash uses only
 * the disk identifier.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    // Represents a snapshot of a local disk.
    public class SnapshotVolume
    {
        public string DiskIdentifier { get; private set; }
        public string Name { get; private set; }
        public string MountPoint { get; private set; }
        public Node Node { get; private set; }
        public bool IsImportedFromSelrinor5 { get; private set; }

        /// <summary>
        /// Stores the values as given, without checks.
        /// </summary>
        public SnapshotVolume(string theDiskIdentifier, string theName, string theMountPoint,
                              Node theNode, bool theIsImportedFromSelrinor5)
        {
            this.DiskIdentifier = theDiskIdentifier;
            this.Name = theName;
            this.MountPoint = theMountPoint;
            this.Node = theNode;
            this.IsImportedFromSelrinor5 = theIsImportedFromSelrinor5;
        }

        /// <summary>
        /// Every key must be present: a missing diskIdentifier, name, mountPoint or
        /// isImportedFromSelrinor5 throws instead of giving null.
        /// </summary>
        public SnapshotVolume(JToken theJSON)
        {
            this.DiskIdentifier = theJSON["diskIdentifier"].Value<string>();
            this.Name = theJSON["name"].Value<string>();
            this.MountPoint = theJSON["mountPoint"].Value<string>();
            // "node" is not checked for presence; a value that is not a JObject becomes null
            // through the as cast before it reaches Node's constructor.
            this.Node = new Node(theJSON["node"] as JObject);
            this.IsImportedFromSelrinor5 = theJSON["isImportedFromSelrinor5"].Value<bool>();
        }

        /// <summary>
        /// Uses the same keys that the JSON constructor reads, so the output can be read back.
        /// Node.ToJSON is called directly, so Node must not be null here.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            return new Dictionary<string, object>() {
                { "name", this.Name },
                { "diskIdentifier", this.DiskIdentifier },
                { "mountPoint", this.MountPoint },
                { "node", this.Node.ToJSON() },
                { "isImportedFromSelrinor5", this.IsImportedFromSelrinor5 }
            };
        }

        /// <summary>
        /// Compares the fields in order and returns false at the first mismatch; null or any object
        /// that is not a SnapshotVolume is unequal.
        /// </summary>
        public override bool Equals(object obj)
        {
            SnapshotVolume other = obj as SnapshotVolume;
            if (other == null)
            {
                return false;
            }
            if (!Objects.AreEqual(this.DiskIdentifier, other.DiskIdentifier)) {
                return false;
            }
            if (!Objects.AreEqual(this.Name, other.Name))
            {
                return false;
            }
            if (!Objects.AreEqual(this.MountPoint, other.MountPoint))
            {
                return false;
            }
            if (!Objects.AreEqual(this.Node, other.Node)) {
                return false;
            }
            if (this.IsImportedFromSelrinor5 != other.IsImportedFromSelrinor5)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hashes the DiskIdentifier alone; a null DiskIdentifier throws here.
        /// </summary>
        public override int GetHashCode()
        {
            return this.DiskIdentifier.GetHashCode();
        }
    }
}
