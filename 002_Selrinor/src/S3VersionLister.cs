/*
 * Lists one S3 bucket path, with every version of each object, by paging through the bucket's
 * versions listing. GetItemsByName splits the path into a bucket and a key prefix, then calls
 * GetNextPage until a reply stops reporting truncation. Each request carries the key and
 * version-id markers that the previous reply left in fields, so the paging state lives on the
 * instance. Within a page, the versions and delete markers that share a name are merged, oldest
 * first, into one Item. Pages are then merged again by name before deleted items are dropped if
 * the caller asks for that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using log4net;

namespace Selrinor
{
	/// <summary>
	/// Lists versions of items using the S3 versions API.
	/// </summary>
	public class S3VersionLister
    {
        /// <summary>
        /// thePath should have the form "/bucket/key-prefix", but it is checked only when
        /// GetItemsByName runs. A null theDelimiter leaves the delimiter out of requests, so no
        /// CommonPrefixes directories come back.
        /// </summary>
        public S3VersionLister(S3AuthorizationProvider theSAP, string theHost, long? thePort, bool theUseSSL, string thePath, string theDelimiter, bool theUsePathStyle)
        {
            _sap = theSAP;
            _host = theHost;
            _port = thePort;
            _useSSL = theUseSSL;
            _path = thePath;
            _delimiter = theDelimiter;
            _usePathStyle = theUsePathStyle;
            // Starts true so that the first GetItemsByName loop runs. Nothing else sets it back to
            // true after a listing ends, so a later call on the same instance sends no request and
            // returns an empty dictionary.
            _isTruncated = true;
        }

        /// <summary>
        /// Returns items keyed by last path component, or null with error set if the path is
        /// malformed or any page fails. File versions on a later page are merged into an earlier
        /// file entry with the same name.
        /// </summary>
        public Dictionary<string, Item> GetItemsByName(bool theIncludeDeletedItems, OpDelegate theOD, ref FError error)
        {
            // Example: "/photos/2020/" gives pathStr "photos/2020/", bucket-end index 6, bucket
            // "photos" and prefix "2020/", which is escaped to "2020%2F". "/photos" fails the
            // second check because it has no slash after the bucket, and "/photos/" lists the
            // whole bucket with an empty prefix.
            if (!_path.StartsWith("/"))
            {
                error = new FError(S3Service.GetErrorDomain(), -1, "path must start with '/'");
                return null;
            }
            string pathStr = _path.Substring(1);
            int s3BucketEndIndex = pathStr.IndexOf('/');
            if (s3BucketEndIndex < 0)
            {
                error = new FError(S3Service.GetErrorDomain(), -1, "path must contain S3 bucket name plus object path");
                return null;
            }

            _s3BucketName = pathStr.Substring(0, s3BucketEndIndex);
            _s3Path = "/" + _s3BucketName + "/";
            _escapedS3ObjectPathPrefix = Uri.EscapeDataString(pathStr.Substring(s3BucketEndIndex + 1));

            Dictionary<string, Item> items = new Dictionary<string, Item>();
            int i = 0;
            // A failed page sets items to null and breaks, which drops everything merged so far;
            // error stays as GetNextPage set it.
            while (_isTruncated)
            {
                ++i;
                log.Debug("S3 getting page " + i + " of item versions in " + _path + " (" + items.Count + " item version(s) found so far)");
                Dictionary<string, Item> partialItems = GetNextPage(theOD, ref error);
                if (partialItems == null)
                {
                    items = null;
                    break;
                }
                foreach (Item partialItem in partialItems.Values)
                {
                    // Deleted items are filtered only after all pages are merged, so an item whose newest
                    // version is a delete marker drops out while older versions stay in the merge.
                    // A later page holds older versions, so its version ids go first, and the earlier
                    // page's data is kept where it has a version that is not a delete marker.
                    Item existing;
                    // A directory and a file with the same name are not merged; the later page's
                    // entry simply replaces the earlier one.
                    if (items.TryGetValue(partialItem.Name, out existing) && !existing.IsDirectory && !partialItem.IsDirectory)
                    {
                        // A file entry has a null StorageClass only when all of its merged
                        // versions were delete markers, because every Version entry gets a storage
                        // class in GetNextPage.
                        if (existing.StorageClass != null)
                        {
                            partialItem.FileSize = existing.FileSize;
                            partialItem.Checksum = existing.Checksum;
                            partialItem.FileLastModifiedUtc = existing.FileLastModifiedUtc;
                            partialItem.StorageClass = existing.StorageClass;
                        }
                        if (string.IsNullOrEmpty(partialItem.VersionIds))
                        {
                            partialItem.VersionIds = existing.VersionIds;
                        }
                        else if (!string.IsNullOrEmpty(existing.VersionIds))
                        {
                            // Ids run oldest first within a page, and this page holds older
                            // versions. Example: earlier page "v3 v4" and this page "v1 v2"
                            // combine into "v1 v2 v3 v4".
                            partialItem.VersionIds = partialItem.VersionIds + " " + existing.VersionIds;
                        }
                        partialItem.IsDeleted = existing.IsDeleted;
                    }
                    items[partialItem.Name] = partialItem;
                }
            }

            // Names are gathered first and removed afterwards, because removing from a Dictionary
            // while enumerating its Values throws.
            if (items != null && !theIncludeDeletedItems)
            {
                List<string> deletedNames = new List<string>();
                foreach (Item item in items.Values)
                {
                    if (item.IsDeleted)
                    {
                        deletedNames.Add(item.Name);
                    }
                }
                foreach (string deletedName in deletedNames)
                {
                    items.Remove(deletedName);
                }
            }

            return items;
        }

        /// <summary>
        /// Builds one versions-listing request from the saved markers, runs it and parses the XML
        /// reply. It updates _isTruncated and both markers before it reads any entries. It returns
        /// null with error set when the request, the XML or a date cannot be handled.
        /// </summary>
        private Dictionary<string, Item> GetNextPage(OpDelegate theOD, ref FError error)
        {
            StringBuilder qs = new StringBuilder();
            // The bare "versions" subresource starts the query; prefix is always sent, and it is
            // empty when the whole bucket is listed.
            qs.Append("versions&prefix=");
            qs.Append(_escapedS3ObjectPathPrefix);
            if (_delimiter != null)
            {
                qs.Append("&delimiter=");
                qs.Append(Uri.EscapeDataString(_delimiter));
            }
            // The version-id marker is sent only together with a key marker, never alone.
            if (_keyMarker != null)
            {
                qs.Append("&key-marker=");
                qs.Append(Uri.EscapeDataString(_keyMarker));
                if (_versionIdMarker != null)
                {
                    qs.Append("&version-id-marker=");
                    qs.Append(Uri.EscapeDataString(_versionIdMarker));
                }
            }
            // Caps each page at 500 entries, so a larger listing takes several requests.
            qs.Append("&max-keys=500");

            string host = _host;
            string s3ResourceToSign = "/" + _s3BucketName + "/";
            // Virtual-hosted style puts the bucket in the host name, so host H becomes "photos.H"
            // and the signed resource shrinks to "/".
            if (!_usePathStyle)
            {
                host = _s3BucketName + "." + _host;
                s3ResourceToSign = "/";
            }
            S3Request req = S3Request.New("GET", host, _port, _useSSL, s3ResourceToSign, qs.ToString(), _sap, null, ref error);
            if (req == null)
            {
                return null;
            }
            using (MemoryStream outStream = new MemoryStream())
            {
                if (!req.Execute(null, 0, 0, outStream, null, theOD, ref error))
                {
                    return null;
                }
                XmlDocument reply = new XmlDocument();
                try
                {
                    // Rewinds so that Load reads the reply from its start rather than from where
                    // writing left the position.
                    outStream.Position = 0;
                    reply.Load(outStream);
                }
                catch (Exception ex)
                {
                    log.Debug("failed to parse ListObjects XML response " + Encoding.UTF8.GetString(outStream.ToArray()));
                    log.Debug("query string: " + qs.ToString());
                    log.Debug("parse exception: " + ex.ToString());
                    error = new FError(S3Service.GetErrorDomain(), -1, "error parsing ListObjects XML response: " + ex.Message);
                    return null;
                }
                // A missing IsTruncated ends the paging, and any text other than exactly "true"
                // also counts as false.
                XmlNodeList isTruncatedNodes = reply.SelectNodes(S3XPath.Descendant("ListVersionsResult/IsTruncated"));
                if (isTruncatedNodes.Count == 0)
                {
                    _isTruncated = false;
                }
                else
                {
                    _isTruncated = isTruncatedNodes.Item(0).InnerText.Equals("true");
                }
                XmlNodeList nextMarkerNodes = reply.SelectNodes(S3XPath.Descendant("ListVersionsResult/NextKeyMarker"));
                // The markers are overwritten only when the reply carries them, so a reply without
                // them keeps the previous values.
                if (nextMarkerNodes.Count > 0)
                {
                    _keyMarker = nextMarkerNodes[0].InnerText;
                }
                XmlNodeList nextVersionIdMarkerNodes = reply.SelectNodes(S3XPath.Descendant("ListVersionsResult/NextVersionIdMarker"));
                if (nextVersionIdMarkerNodes.Count > 0)
                {
                    _versionIdMarker = nextVersionIdMarkerNodes[0].InnerText;
                }
                Dictionary<string, Item> items = new Dictionary<string, Item>();
                // Directories (CommonPrefixes).
                foreach (var node in reply.SelectNodes(S3XPath.Descendant("ListVersionsResult/CommonPrefixes/Prefix")))
                {
                    string path = ((XmlNode)node).InnerText;
                    // Drops the trailing delimiter character, so the prefix "2020/jan/" becomes
                    // "2020/jan" before its last component is taken as the directory name.
                    path = path.Substring(0, path.Length - 1);
                    Item item = new Item();
                    item.Name = Strings.GetLastPathComponent(path);
                    item.IsDirectory = true;
                    items[item.Name] = item;
                }

                // File versions (Version).
                XmlNodeList objectsNodes = reply.SelectNodes(S3XPath.Descendant("ListVersionsResult/Version"));
                Dictionary<string, List<Item>> itemVersions = new Dictionary<string, List<Item>>();
                foreach (XmlNode objectNode in objectsNodes)
                {
                    Item item = new Item();
                    item.IsDirectory = false;
                    string objectKey = objectNode["Key"].InnerText;
                    string path = "/" + _s3BucketName + "/" + objectKey;
                    item.Name = Strings.GetLastPathComponent(path);
                    string lastModifiedRFC3339String = objectNode["LastModified"].InnerText;
                    // The initial value is replaced when parsing succeeds; a date that cannot be
                    // parsed fails the whole page.
                    DateTime lastModified = DateTime.UtcNow;
                    if (!RFC822.DateFromString(lastModifiedRFC3339String, ref lastModified, ref error))
                    {
                        return null;
                    }
                    item.FileLastModifiedUtc = lastModified;
                    long size = Convert.ToInt64(objectNode["Size"].InnerText);
                    item.FileSize = (ulong)size;

                    // Entries without StorageClass count as STANDARD, so every file version has a
                    // non-null class, and the cross-page merge can rely on null meaning delete
                    // markers only.
                    string storageClass = "STANDARD";
                    if (objectNode["StorageClass"] != null)
                    {
                        storageClass = objectNode["StorageClass"].InnerText;
                    }
                    item.StorageClass = storageClass;

                    string etag = objectNode["ETag"].InnerText;
                    if (etag != null)
                    {
                        // Strips the surrounding quotes, so "\"abc\"" is stored as "md5:abc".
                        if (etag.StartsWith("\"") && etag.EndsWith("\""))
                        {
                            etag = etag.Substring(1, etag.Length - 2);
                        }
                        item.Checksum = "md5:" + etag;
                    }

                    if (objectNode["VersionId"] != null)
                    {
                        string versionId = objectNode["VersionId"].InnerText;
                        // S3 reports "null" as the version id of objects stored while versioning
                        // was off; such versions add no id.
                        if (versionId != "null")
                        {
                          item.VersionIds = versionId;
                        }
                    }
                    item.IsDeleted = false;
                    if (!itemVersions.ContainsKey(item.Name))
                    {
                        itemVersions[item.Name] = new List<Item>();
                    }
                    itemVersions[item.Name].Add(item);
                }

                // Deleted versions
                XmlNodeList deleteMarkerNodes = reply.SelectNodes(S3XPath.Descendant("ListVersionsResult/DeleteMarker"));
                foreach (XmlNode objectNode in deleteMarkerNodes)
                {
                    Item item = new Item();
                    item.IsDirectory = false;
                    string objectKey = objectNode["Key"].InnerText;
                    string path = "/" + _s3BucketName + "/" + objectKey;
                    item.Name = Strings.GetLastPathComponent(path);
                    string lastModifiedRFC3339String = objectNode["LastModified"].InnerText;
                    DateTime lastModified = DateTime.UtcNow;
                    if (!RFC822.DateFromString(lastModifiedRFC3339String, ref lastModified, ref error))
                    {
                        return null;
                    }
                    // Delete markers carry no size, checksum or storage class, so those stay unset
                    // unless a newer version fills them in.
                    string versionId = objectNode["VersionId"].InnerText;
                    if (versionId != "null")
                    {
                        item.VersionIds = versionId;
                    }
                    item.FileLastModifiedUtc = lastModified;
                    item.IsDeleted = true;
                    if (!itemVersions.ContainsKey(item.Name))
                    {
                        itemVersions[item.Name] = new List<Item>();
                    }
                    itemVersions[item.Name].Add(item);
                }

                foreach (string itemName in itemVersions.Keys)
                {
                    List<Item> itemList = itemVersions[itemName];
                    // Sorts each name's entries oldest first by LastModified, so that the last
                    // entry applied wins. Example: v1 (10 bytes), delete marker d2, then v3 (20
                    // bytes) gives size 20, ids "v1 d2 v3" and IsDeleted false.
                    itemList.Sort(delegate (Item a, Item b) { return a.FileLastModifiedUtc.CompareTo(b.FileLastModifiedUtc); });
                    Item mergedItem = null;
                    foreach (Item nextItem in itemList)
                    {
                        // Merge
                        if (mergedItem == null)
                        {
                            // The oldest version object itself becomes the merged item; each newer
                            // version that is not a delete marker gives it its size, checksum,
                            // timestamp and storage class, so the current version's are kept.
                            mergedItem = nextItem;
                        }
                        else
                        {
                            if (!nextItem.IsDeleted)
                            {
                                mergedItem.FileSize = nextItem.FileSize;
                                mergedItem.Checksum = nextItem.Checksum;
                                mergedItem.FileLastModifiedUtc = nextItem.FileLastModifiedUtc;
                                mergedItem.StorageClass = nextItem.StorageClass;
                            }
                            if (string.IsNullOrEmpty(mergedItem.VersionIds))
                            {
                                mergedItem.VersionIds = nextItem.VersionIds;
                            }
                            else if (!string.IsNullOrEmpty(nextItem.VersionIds))
                            {
                                mergedItem.VersionIds = mergedItem.VersionIds + " " + nextItem.VersionIds;
                            }
                            mergedItem.IsDeleted = nextItem.IsDeleted;
                        }
                    }
                    // A file with the same name as a CommonPrefixes directory replaces that
                    // directory entry.
                    items[mergedItem.Name] = mergedItem;
                }

                return items;
            }
        }

        private S3AuthorizationProvider _sap;
        private string _host;
        private long? _port;
        private bool _useSSL;
        private string _path;
        private string _delimiter;
        private bool _usePathStyle;
        /// <summary>
        /// Set on each GetItemsByName call from the path and used by every page request.
        /// </summary>
        private string _s3BucketName;
        private string _s3Path;
        private string _escapedS3ObjectPathPrefix;

        private bool _isTruncated;
        /// <summary>
        /// Paging position taken from the last reply; null until a reply supplies it.
        /// </summary>
        private string _keyMarker;
        private string _versionIdMarker;
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
