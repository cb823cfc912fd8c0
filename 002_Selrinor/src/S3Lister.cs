/*
 * Lists the entries under an S3 bucket path, paging through ListObjects responses until a response
 * is no longer truncated. GetItemsByName splits the path into bucket and key prefix, then calls
 * GetNextPage repeatedly. GetNextPage builds the query from the prefix, the optional delimiter and
 * the marker saved from the previous page, executes the request, and turns CommonPrefixes into
 * directory items and Contents into file items. The paging state lives in fields, so after a
 * complete listing a second call on the same instance fetches no pages and returns an empty
 * dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Selrinor
{
    public class S3Lister
    {
        private S3AuthorizationProvider sap;
        private string _host;
        private long? _port;
        private bool _useSSL;
        private string _path;
        private string _delimiter;
        private bool _usePathStyle;
        private string s3BucketName;
        private string s3Path;
        /// <summary>
        /// Holds the URL-escaped key prefix, which is everything after the bucket name. It is sent
        /// as the prefix parameter on every page.
        /// </summary>
        private string escapedS3ObjectPathPrefix;
        /// <summary>
        /// Starts true so the first page is always requested, and each page then sets it from
        /// IsTruncated.
        /// </summary>
        private bool isTruncated;
        /// <summary>
        /// Holds the NextMarker from the last truncated page, and is null for the first request.
        /// </summary>
        private string _marker;
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);


        public S3Lister(S3AuthorizationProvider theSAP, string theHost, long? thePort, bool theUseSSL, string thePath, string theDelimiter, bool theUsePathStyle)
        {
            sap = theSAP;
            _host = theHost;
            _port = thePort;
            _useSSL = theUseSSL;
            _path = thePath;
            _delimiter = theDelimiter;
            _usePathStyle = theUsePathStyle;
            isTruncated = true;
        }

        public Dictionary<string, Item> GetItemsByName(OpDelegate theOD, ref FError error)
        {
            if (!_path.StartsWith("/"))
            {
                error = new FError(S3Service.GetErrorDomain(), -1, "path must start with '/'");
                return null;
            }

            // For example, _path /photos/2020/ gives bucket photos and prefix 2020/, escaped to
            // 2020%2F. A path such as /photos with no second slash is rejected.
            string pathWithoutLeadingSlash = _path.Substring(1);
            int slashIndex = pathWithoutLeadingSlash.IndexOf('/');
            if (slashIndex < 0)
            {
                error = new FError(S3Service.GetErrorDomain(), -1, "path must contain S3 bucket name plus object path");
                return null;
            }
            s3BucketName = pathWithoutLeadingSlash.Substring(0, slashIndex);
            s3Path = "/" + s3BucketName + "/";
            escapedS3ObjectPathPrefix = Uri.EscapeDataString(pathWithoutLeadingSlash.Substring(slashIndex + 1));

            Dictionary<string, Item> itemsByName = new Dictionary<string, Item>();
            int pageCount = 0;
            while (isTruncated)
            {
                pageCount++;
                log.Debug("S3 getting page " + pageCount + " of items in " + _path + " (" + itemsByName.Count + " item(s) found so far)");
                List<Item> items = GetNextPage(theOD, ref error);
                // Any page failure discards everything gathered so far, and the caller gets null
                // with the error set by GetNextPage.
                if (items == null)
                {
                    itemsByName = null;
                    break;
                }
                foreach (Item item in items)
                {
                    // Items are keyed by their last path component, so a later item with the same
                    // name is skipped and the first one is kept.
                    if (itemsByName.ContainsKey(item.Name))
                    {
                        log.Debug("skipping " + item.Name + " because it's a duplicate");
                    }
                    else
                    {
                        itemsByName.Add(item.Name, item);
                    }
                }
            }
            return itemsByName;
        }

        private List<Item> GetNextPage(OpDelegate theOD, ref FError error)
        {
            // A second page's query looks like
            // prefix=2020%2F&delimiter=%2F&marker=2020%2Fa.jpg&max-keys=500, so each page asks for
            // at most 500 keys.
            string queryString = "prefix=" + escapedS3ObjectPathPrefix;
            if (_delimiter != null)
            {
                queryString += "&delimiter=" + Uri.EscapeDataString(_delimiter);
            }
            if (_marker != null)
            {
                queryString += "&marker=" + Uri.EscapeDataString(_marker);
            }
            queryString += "&max-keys=500";

            // Path style keeps the bucket in the path, e.g. host s3.example.com with path
            // /photos/. Otherwise the bucket goes into the host name, photos.s3.example.com, and
            // the path is /.
            string httpRequestHost = _host;
            string pathToUseInS3Request = "/" + s3BucketName + "/";
            if (!_usePathStyle)
            {
                httpRequestHost = s3BucketName + "." + _host;
                pathToUseInS3Request = "/";
            }

            S3Request s3r = S3Request.New("GET", httpRequestHost, _port, _useSSL, pathToUseInS3Request, queryString, sap, null, ref error);
            if (s3r == null)
            {
                return null;
            }

            // The whole response body is buffered in memory, then rewound before parsing.
            using (MemoryStream ms = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            {
                if (!s3r.Execute(null, 0, 0, ms, null, theOD, ref error))
                {
                    return null;
                }
                XmlDocument xmldoc = new XmlDocument();
                try
                {
                    ms.Position = 0;
                    xmldoc.Load(ms);
                }
                catch (Exception e)
                {
                    log.Debug("failed to parse ListObjects XML response " + Encoding.UTF8.GetString(ms.ToArray()));
                    log.Debug("query string: " + queryString);
                    log.Debug("parse exception: " + e);
                    error = new FError(S3Service.GetErrorDomain(), -1, "error parsing ListObjects XML response: " + e.Message);
                    return null;
                }

                List<Item> returnObjects = new List<Item>();
                XmlNodeList nl;

                nl = xmldoc.SelectNodes(S3XPath.Descendant("ListBucketResult/IsTruncated"));
                // A response without IsTruncated ends the paging, and only the exact text true
                // continues it.
                if (nl.Count == 0)
                {
                    isTruncated = false;
                }
                else
                {
                    isTruncated = nl.Item(0).InnerText.Equals("true");
                    if (isTruncated)
                    {
                        XmlNodeList nl2 = xmldoc.SelectNodes(S3XPath.Descendant("ListBucketResult/NextMarker"));
                        // A truncated page must carry NextMarker, because that value becomes the
                        // marker of the next request.
                        if (nl2.Count == 0)
                        {
                            error = new FError(S3ServiceConstants.ErrorDomain, -1, "missing NextMarker value in S3 listing response");
                            return null;
                        }
                        _marker = nl2.Item(0).InnerText;
                    }
                }
                // Directories in S3: (these are returned when you specify "/" as your delimiter)
                if (_delimiter != null)
                {
                    // Each prefix has its last character cut off, so 2020/summer/ becomes
                    // 2020/summer before its last path component is taken as the directory name.
                    foreach (XmlNode node in xmldoc.SelectNodes(S3XPath.Descendant("ListBucketResult/CommonPrefixes/Prefix")))
                    {
                        string pathWithTrailingSlash = node.InnerText;
                        string pathWithoutTrailingSlash = pathWithTrailingSlash.Substring(0, pathWithTrailingSlash.Length - 1);
                        Item obj = new Item();
                        obj.Name = Strings.GetLastPathComponent(pathWithoutTrailingSlash);
                        obj.IsDirectory = true;
                        returnObjects.Add(obj);
                    }
                }
                // Files in S3:
                XmlNodeList files = xmldoc.SelectNodes(S3XPath.Descendant("ListBucketResult/Contents"));
                if (files.Count > 0)
                {
                    foreach (XmlNode fileNode in files)
                    {
                        string pathInBucket = fileNode["Key"].InnerText;
                        string lastModifiedDate = fileNode["LastModified"].InnerText;
                        // This value is only a starting point, passed by ref for DateFromString to
                        // fill. A date it cannot parse aborts the whole page with its error.
                        DateTime lastModified = DateTime.UtcNow;
                        if (!RFC822.DateFromString(lastModifiedDate, ref lastModified, ref error))
                        {
                            return null;
                        }
                        long fileSize = Convert.ToInt64(fileNode["Size"].InnerText);
                        // Entries without a StorageClass element are reported as STANDARD.
                        string storageClass = "STANDARD";
                        if (fileNode["StorageClass"] != null)
                        {
                            storageClass = fileNode["StorageClass"].InnerText;
                        }

                        Item obj = new Item();
                        obj.IsDirectory = false;
                        obj.Name = Strings.GetLastPathComponent(pathInBucket);
                        obj.FileLastModifiedUtc = lastModified;
                        obj.FileSize = (ulong)fileSize;
                        obj.StorageClass = storageClass;
                        string checksum = fileNode["ETag"].InnerText;
                        if (checksum != null)
                        {
                            // A quoted ETag loses its outer quotes, so "9b2c" becomes md5:9b2c.
                            if (checksum.StartsWith("\"") && checksum.EndsWith("\""))
                            {
                                checksum = checksum.Substring(1, checksum.Length - 2);
                            }
                            obj.Checksum = "md5:" + checksum;
                        }
                        returnObjects.Add(obj);
                    }
                }

                return returnObjects;
            }
        }
    }
}
