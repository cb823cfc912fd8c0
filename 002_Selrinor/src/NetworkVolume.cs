using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    /// <summary>
    /// A saved network share ("//host/share") that backups and storage locations can use. Each is
    /// kept as a small JSON file under the application support folder; its password, if any, is a
    /// Secret keyed by the same UNC path, so only HasPassword is stored here.
    /// </summary>
    public class NetworkVolume
    {
        public static string GetErrorDomain()
        {
            return "NetworkVolumeErrorDomain";
        }

        public NetworkVolume(string theUNCPath, string theProtocol, string theUsername, bool theHasPassword)
        {
            UNCPath = theUNCPath;
            Protocol = theProtocol;
            Username = theUsername;
            HasPassword = theHasPassword;
        }

        public string UNCPath { get; private set; }
        /// <summary>
        /// "smb".
        /// </summary>
        public string Protocol { get; private set; }
        public string Username { get; private set; }
        public bool HasPassword { get; private set; }

        /// <summary>
        /// All saved network volumes, in no particular order.
        /// </summary>
        public static List<NetworkVolume> AllExisting(ref FError error)
        {
            List<NetworkVolume> ret = new List<NetworkVolume>();
            string dir = Dir();
            if (!FileManager.SharedFileManager.ItemExistsAtPath(dir))
            {
                return ret;
            }
            List<string> names = FileManager.SharedFileManager.GetContentsOfDirectory(dir, ref error);
            if (names == null)
            {
                return null;
            }
            foreach (string name in names)
            {
                if (!name.EndsWith(".json"))
                {
                    continue;
                }
                NetworkVolume nv = Load(dir + "/" + name, ref error);
                if (nv == null)
                {
                    return null;
                }
                ret.Add(nv);
            }
            return ret;
        }

        /// <summary>
        /// Returns null with error code -2 when no network volume is saved for that path.
        /// </summary>
        public static NetworkVolume ExistingWithUNCPath(string theUNCPath, ref FError error)
        {
            string path = PathForUNCPath(theUNCPath);
            if (!FileManager.SharedFileManager.ItemExistsAtPath(path))
            {
                error = new FError(GetErrorDomain(), -2, "network volume not found: " + theUNCPath);
                return null;
            }
            return Load(path, ref error);
        }

        /// <summary>
        /// Succeeds when there was nothing to delete.
        /// </summary>
        public static bool DeleteWithUNCPath(string theUNCPath, ref FError error)
        {
            string path = PathForUNCPath(theUNCPath);
            if (!FileManager.SharedFileManager.ItemExistsAtPath(path))
            {
                return true;
            }
            return FileManager.SharedFileManager.RemoveItemAtPath(path, ref error);
        }

        /// <summary>
        /// Saving again under the same UNC path replaces the saved volume.
        /// </summary>
        public bool Save(ref FError error)
        {
            Dictionary<string, object> json = new Dictionary<string, object>();
            json["uncPath"] = UNCPath;
            json["protocol"] = Protocol;
            if (Username != null)
            {
                json["username"] = Username;
            }
            json["hasPassword"] = HasPassword;
            byte[] data = JSONSerialization.DataWithObject(json, ref error);
            if (data == null)
            {
                return false;
            }
            string path = PathForUNCPath(UNCPath);
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(path, ref error))
            {
                return false;
            }
            return FileManager.SharedFileManager.WriteDataAtomicallyToFile(Dir(), data, "network volume", path, ref error);
        }

        #region internal
        private static string Dir()
        {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/networkvolumes";
        }

        /// <summary>
        /// The file name is the UNC path with its slashes made underscores, as Secret does for the
        /// share's password.
        /// </summary>
        private static string PathForUNCPath(string theUNCPath)
        {
            return Dir() + "/" + theUNCPath.Replace("/", "_").Replace("\\", "_") + ".json";
        }

        private static NetworkVolume Load(string thePath, ref FError error)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                if (!FileManager.SharedFileManager.GetContentsOfFile(thePath, ms, ref error))
                {
                    return null;
                }
                JObject json = JSONSerialization.JObjectWithData(ms.ToArray(), ref error);
                if (json == null)
                {
                    return null;
                }
                string uncPath = JObjects.StringValue(json, "uncPath");
                if (uncPath == null)
                {
                    error = new FError(GetErrorDomain(), -1, "missing uncPath in " + thePath);
                    return null;
                }
                return new NetworkVolume(uncPath, JObjects.StringValue(json, "protocol"), JObjects.StringValue(json, "username"), JObjects.BoolValue(json, "hasPassword"));
            }
        }
        #endregion
    }
}
