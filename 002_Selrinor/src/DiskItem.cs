/*
 * Holds one location on a disk as three strings: a disk identifier, a mount point and a path
 * relative to it. The JSON constructor reads the same three keys that ToJSON writes, so a
 * serialized item can be read back into an equal one.
 */
namespace Selrinor {
  using System.Collections.Generic;
  using Newtonsoft.Json.Linq;

  public class DiskItem {
    private string _diskIdentifier;
    private string _mountPoint;
    private string _relativePath;

    public DiskItem(string theDiskIdentifier, string theMountPoint, string theRelativePath) {
      _diskIdentifier = theDiskIdentifier;
      _mountPoint = theMountPoint;
      _relativePath = theRelativePath;
    }

    /// <summary>
    /// Expects the key names that ToJSON writes.
    /// </summary>
    public DiskItem(JToken theJSON) {
      _diskIdentifier = theJSON["diskIdentifier"].Value<string>();
      _mountPoint = theJSON["mountPoint"].Value<string>();
      _relativePath = theJSON["relativePath"].Value<string>();
    }

    public string DiskIdentifier {
      get {
        return _diskIdentifier;
      }
    }

    public string MountPoint {
      get {
        return _mountPoint;
      }
    }

    public string RelativePath {
      get {
        return _relativePath;
      }
    }

    public Dictionary<string, object> ToJSON() {
      return new Dictionary<string, object>{{"diskIdentifier", _diskIdentifier}, {"mountPoint", _mountPoint}, {"relativePath", _relativePath}};
    }

    public override bool Equals(object obj) {
      // A subclass instance passes the is check and is then compared field by field like a
      // DiskItem.
      if (obj == null || !(obj is DiskItem)) {
        return false;
      }
      
      DiskItem that = (obj as DiskItem);
      return Objects.AreEqual(_diskIdentifier, that.DiskIdentifier) && Objects.AreEqual(_mountPoint, that.MountPoint) && Objects.AreEqual(_relativePath, that.RelativePath);
    }

    public override int GetHashCode() {
      // Only the disk identifier is hashed, so items on one disk with different paths share a hash
      // code.
      return DiskIdentifier.GetHashCode();
    }
  }
}
