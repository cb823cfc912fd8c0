/*
 * Lists one directory of a bucket through the premium storage service and returns its entries
 * keyed by last path component. ItemsByName resets the paging state, then calls NextPage until the
 * reply stops carrying a nextPageToken. Each page is a JSON POST with the credentials, serial,
 * bucket, path and, after the first page, the token. NextPage turns "prefixes" into directory
 * items and "items" into file items with modification time, size and an "md5:" hex checksum. A
 * failure on any page makes the whole result null. _pageToken and _isTruncated are shared by both
 * methods, so calls on one instance must not overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    // returns Dictionary<string,Item> where the key is the Item name
    public class SelrinorPremiumLister
    {
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        string _password;
        string _computerSerial;
        Uri _uri;
        string _bucketName;
        string _relativePath;

        /// <summary>
        /// Token returned with the previous page; null asks for the first page.
        /// </summary>
        string _pageToken;
        /// <summary>
        /// True while more pages may remain. It starts true so the loop fetches at least once.
        /// </summary>
        bool _isTruncated;

        public SelrinorPremiumLister(string thePassword, string theComputerSerial, Uri theURI, string theBucketName, string theRelativePath)
        {
            _password = thePassword;
            _computerSerial = theComputerSerial;
            _uri = theURI;
            _bucketName = theBucketName;
            _relativePath = theRelativePath;

            _isTruncated = true;
        }

        public Dictionary<string, Item> ItemsByName(OpDelegate theOD, ref FError error)
        {
            Dictionary<string, Item> itemsByName = new Dictionary<string, Item>();
            // Resetting here lets one instance run a second, complete listing.
            _pageToken = null;
            _isTruncated = true;

            while (_isTruncated)
            {
                List<Item> items = NextPage(theOD, ref error);
                if (items == null)
                {
                    // Items from earlier pages are dropped; error holds the failing page's cause.
                    itemsByName = null;
                    break;
                }
                foreach (Item item in items)
                {
                    // A later entry with the same name replaces an earlier one, for example a file
                    // and a prefix that share a last component.
                    itemsByName[item.Name] = item;
                }
            }
            return itemsByName;
        }

        List<Item> NextPage(OpDelegate theOD, ref FError error)
        {
            log.Debug("itemsByName: bucket=" + _bucketName + " pageToken=" + _pageToken);
            APSRequest httpReq = new APSRequest(_uri);
            httpReq.SetRequestHeader("Content-Type", "application/json");
            httpReq.SetRequestHeader("X-Selrinor-Command", "itemsByName");

            var dict = new Dictionary<string, object>
            {
                ["gcsCreds"] = _password,
                ["computerSerial"] = _computerSerial,
                ["bucketName"] = _bucketName,
                ["relativePath"] = _relativePath,
            };
            // Only pages after the first send a pageToken.
            if (_pageToken != null)
            {
                dict["pageToken"] = _pageToken;
            }

            byte[] requestBodyBytes = JSONSerialization.DataWithObject(dict, ref error);
            if (requestBodyBytes == null)
            {
                return null;
            }

            using (MemoryStream body = new MemoryStream(requestBodyBytes))
            using (MemoryStream response = new MemoryStream())
            {
                if (!httpReq.Execute(body, 0, body.Length, response, null, theOD, ref error))
                {
                    return null;
                }
                JObject obj = JSONSerialization.JObjectWithData(response.ToArray(), ref error);
                if (obj == null)
                {
                    return null;
                }

                List<Item> ret = new List<Item>();
                try
                {
                    // For a prefix "docs/photos/", the trailing slash is removed and the name
                    // becomes "photos".
                    if (obj["prefixes"] != null)
                    {
                        foreach (string prefix in obj["prefixes"].Values<string>())
                        {
                            string path = Strings.GetStringByDeletingTrailingSlash(prefix);
                            var item = new Item
                            {
                                IsDirectory = true,
                                Name = Strings.GetLastPathComponent(path)
                            };
                            ret.Add(item);
                        }
                    }
                    if (obj.Value<JToken>("items") != null)
                    {
                        foreach (JToken itemObj in obj["items"])
                        {
                            // The comparison is exact. An entry that differs from _relativePath
                            // only by a trailing slash is kept. An entry without "name" throws
                            // here and fails the whole page through the outer catch.
                            if (itemObj["name"].Value<string>().Equals(_relativePath))
                            {
                                // Skip this directory, which is returned here.
                                log.Debug("skipping this-dir item " + itemObj["name"].Value<string>());
                                continue;
                            }

                            var item = new Item
                            {
                                Name = Strings.GetLastPathComponent(itemObj["name"].Value<string>()),
                                IsDirectory = false
                            };
                            // Stays at the minimum date if "updated" is missing or cannot be
                            // parsed as a DateTime.
                            DateTime fileLastModifiedUtc = DateTime.MinValue.ToUniversalTime();
                            try
                            {
                                fileLastModifiedUtc = itemObj["updated"].Value<DateTime>();
                            }
                            catch (Exception updateParseEx)
                            {
                                log.Debug("exception in SelrinorPremiumLister.GetNextPage: " + updateParseEx.Message + "; " + updateParseEx.StackTrace);
                                // Reading the raw value can throw too, for example when "updated"
                                // is absent, hence the nested try.
                                try
                                {
                                    log.Error("failed to parse Google updated time '" + itemObj["updated"].Value<string>() + "': " + updateParseEx);
                                }
                                catch (Exception ex)
                                {
                                    log.Error("failed to read 'updated' value: " + ex);
                                }
                            }
                            item.FileLastModifiedUtc = fileLastModifiedUtc;

                            try
                            {
                                // If the size fails to parse, FileSize keeps its default and the
                                // item is still listed.
                                item.FileSize = itemObj.Value<UInt64>("size");
                            }
                            catch (Exception psEx)
                            {
                                log.Error("failed to parse Google item's size: " + psEx.Message);
                            }

                            try
                            {
                                // The base64 MD5 is rewritten as hex, so 16 digest bytes give
                                // "md5:" plus 32 hex characters. On failure Checksum is left
                                // unset.
                                string md5Hash = Strings.HexStringWithBytes(Convert.FromBase64String(itemObj.Value<string>("md5Hash")));
                                item.Checksum = "md5:" + md5Hash;
                            }
                            catch (Exception md5HashEx)
                            {
                                log.Error("failed to parse Google item's md5Hash: " + md5HashEx.Message);
                            }

                            ret.Add(item);
                        }
                    }
                    _pageToken = JObjects.StringValue(obj, "nextPageToken");
                    // A missing or empty token ends the paging loop in ItemsByName.
                    _isTruncated = _pageToken != null && _pageToken.Length > 0;
                }
                catch (Exception ex)
                {
                    // Any other exception on the page is reported as code -1 in the premium
                    // storage domain.
                    error = new FError(SelrinorPremiumStorageConstants.ErrorDomain, -1, ex.Message);
                    return null;
                }
                return ret;
            }
        }
    }
}
