/*
 * Finds the Amazon Drive content URL, metadata URL and root folder id for one storage location,
 * identified by a numeric id. Init first tries a JSON cache file under the application support
 * directory. If that cannot be read or parsed, it asks Amazon for the endpoint and then for the
 * root node, and writes the result back to the cache. Callers use New, which returns null with
 * error set when neither source works.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace Selrinor
{
    public class AmazonDriveEndpoint
    {
        public AmazonDriveEndpoint()
        {
        }


        /// <summary>
        /// Returns the new instance, or null if both the cache read and the network lookup fail.
        /// </summary>
        public static AmazonDriveEndpoint New(long theId, string theRefreshToken, OpDelegate theOD, ref FError error)
        {
            AmazonDriveEndpoint endpoint = new AmazonDriveEndpoint();
            return endpoint.Init(theId, theRefreshToken, theOD, ref error);
        }

        public string MetadataURL
        {
            get
            {
                return _metadataURL;
            }
        }
        public string ContentURL
        {
            get
            {
                return _contentURL;
            }
        }
        public string RootFolderId
        {
            get
            {
                return _rootFolderId;
            }
        }


        #region internal
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private AmazonDriveEndpoint Init(long theId, string theRefreshToken, OpDelegate theOD, ref FError error)
        {
            _id = theId;
            _refreshToken = theRefreshToken;
            // Each storage location id has its own cache file, e.g. id 7 uses
            // storageLocations/7/amazonDriveEndpoint.json.
            _cachePath = FenneDorConstants.Shared.ApplicationSupportDir + "/cache.noindex/storageLocations/" + theId.ToString() + "/amazonDriveEndpoint.json";

            // Cache failures go into cacheError, so a cache miss never shows up in the caller's
            // error. Failing to save the cache is logged and the endpoint is still returned.
            FError cacheError = null;
            // fill from file first, otherwise from Amazon
            if (!ReadJSONFile(ref cacheError))
            {
                if (!ReadFromAmazon(theOD, ref error))
                {
                    return null;
                }
                if (!SaveJSONFile(ref cacheError))
                {
                    log.Error("failed to save Amazon endpoint data to file: " + cacheError.Description);
                }
            }
            return this;
        }

        private string GetErrorDomain()
        {
            return "AmazonDriveEndpointErrorDomain";
        }

        // from cache file
        private bool ReadJSONFile(ref FError error)
        {
            using (MemoryStream theJSONData = new MemoryStream())
            {
                if (!FileManager.SharedFileManager.GetContentsOfFile(_cachePath, theJSONData, ref error))
                {
                    return false;
                }
                try
                {
                    // A missing key throws, and the catch turns that into false, so Init falls
                    // back to asking Amazon.
                    Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(theJSONData.ToArray()));
                    _contentURL = dict["contentURL"];
                    _metadataURL = dict["metadataURL"];
                    _rootFolderId = dict["rootFolderId"];
                    return true;
                }
                catch (Exception e)
                {
                    error = new FError(GetErrorDomain(), -1, e.Message);
                    return false;
                }
            }
        }
        /// <summary>
        /// Writes the three values under the keys ReadJSONFile expects. These keys end in "URL",
        /// while Amazon's reply uses "Url".
        /// </summary>
        private bool SaveJSONFile(ref FError error)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict["contentURL"] = _contentURL;
            dict["metadataURL"] = _metadataURL;
            dict["rootFolderId"] = _rootFolderId;
            try
            {
                byte[] theJSONData = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(dict));
                // Creates the storageLocations/<id> directory before the write, which would fail
                // without it.
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(_cachePath, ref error))
                {
                    return false;
                }
                // Passes the cache file's parent directory along with the target path to the
                // atomic write.
                if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(Strings.GetStringByDeletingLastPathComponent(_cachePath), theJSONData, "AmazonDrive endpoint JSON", _cachePath, ref error))
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
        }


        private bool ReadFromAmazon(OpDelegate theOD, ref FError error)
        {
            AmazonDriveRequest theDriveRequest = new AmazonDriveRequest("GET", new Uri("https://drive.amazonaws.com/drive/v1/account/endpoint"), _refreshToken);
            using (MemoryStream retStream = new MemoryStream())
            {
                if (!theDriveRequest.Execute(null, 0, 0, retStream, null, theOD, ref error))
                {
                    return false;
                }
                try
                {
                    Dictionary<string, string> dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(retStream.ToArray()));
                    // Amazon's reply uses the key spellings contentUrl and metadataUrl.
                    _contentURL = dict["contentUrl"];
                    _metadataURL = dict["metadataUrl"];
                    // The root id needs a second request against the metadata URL that was just
                    // read.
                    _rootFolderId = GetRootFolderId(_metadataURL, theOD, ref error);
                    if (_rootFolderId == null)
                    {
                        return false;
                    }
                    return true;
                }
                catch (Exception e)
                {
                    error = new FError(GetErrorDomain(), -1, e.Message);
                    return false;
                }
            }
        }
        private string GetRootFolderId(string theMetadataURL, OpDelegate theOD, ref FError error)
        {
            // Asks the metadata service for nodes filtered to the root.
            AmazonDriveRequest theDriveRequest = new AmazonDriveRequest("GET", new Uri(theMetadataURL + "nodes/" + "?filters=isRoot:true"), _refreshToken);

            using (MemoryStream retStream = new MemoryStream())
            {
                if (!theDriveRequest.Execute(null, 0, 0, retStream, null, theOD, ref error))
                {
                    return null;
                }
                try
                {
                    // Takes the id of the first node in "data". An empty array or a missing field
                    // throws and is reported as error -1.
                    return JToken.Parse(Encoding.UTF8.GetString(retStream.ToArray()))["data"][0]["id"].Value<string>();
                }
                catch (Exception e)
                {
                    error = new FError(GetErrorDomain(), -1, e.Message);
                    return null;
                }
            }
        }

        #endregion

        #region instance variables
        private long _id;
        private string _refreshToken;
        private string _cachePath;
        private string _contentURL;
        private string _metadataURL;
        private string _rootFolderId;
        #endregion

    }
}
