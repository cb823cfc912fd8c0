/*
 * Lists the immediate children of one drive folder through Microsoft Graph and returns them keyed
 * by name. ItemsByName builds the first children URI and then calls NextPage in a loop. The two
 * methods share the _requestUri field: NextPage clears it before each request and sets it again
 * only when the response carries an @odata.nextLink, so the loop stops after a page without one.
 * Each JSON entry becomes an Item, and only files get a size, a modification time and a checksum.
 * If any page fails, the whole result is null and error is set.
 */
using System;
using log4net;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class MSGraphFolderLister
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public MSGraphFolderLister(string theRefreshToken, bool theIsSharePoint, string theFolderPath)
        {
            this._refreshToken = theRefreshToken;
            this._isSharePoint = theIsSharePoint;
            this._folderPath = theFolderPath;
        }

        public Dictionary<string, Item> ItemsByName(MSGraphDelegate theMSGraphDelegate, OpDelegate theOD, ref FError error)
        {
            // For a personal drive, "/Docs" gives /me/drive/root:/Docs:/children; the SharePoint
            // form is the same without the /me prefix.
            string p = (this._isSharePoint ? "" : "/me") + "/drive/root:" + this._folderPath + ":/children";
            // The root folder can't use the root:{path}:/children form, so a path of exactly "/"
            // maps to /drive/root/children instead.
            if (this._folderPath.Equals("/"))
            {
                p = (this._isSharePoint ? "" : "/me") + "/drive/root/children";
            }
            // EscapeUriString leaves # and ? alone because they are URI delimiters. Escaping them
            // by hand keeps a name such as "a#b" inside the path rather than starting a fragment
            // or a query.
            string encodedPath = System.Uri.EscapeUriString(p).Replace("#", "%23").Replace("?", "%3F");
            // top=1000 asks for up to 1000 children per response; any further children arrive
            // through the nextLink pages.
            string uriString = "https://graph.microsoft.com/v1.0" + encodedPath + "?top=1000";
            this._requestUri = new Uri(uriString);

            Dictionary<string, Item> curResult = new Dictionary<string, Item>();
            do
            {
                // A null page means failure, so items already collected from earlier pages are
                // dropped and null is returned.
                List<Item> result = this.NextPage(theMSGraphDelegate, theOD, ref error);
                if (result == null)
                {
                    curResult = null;
                    break;
                }
                foreach (var i in result)
                {
                    curResult.Add(i.Name, i);
                }
            }
            while (this._requestUri != null);

            return curResult;
        }

        /// <summary>
        /// Fetches the page at _requestUri and parses its "value" array into Items. Returns null
        /// with error set if the request or the JSON parsing fails.
        /// </summary>
        private List<Item> NextPage(MSGraphDelegate theMSGraphDelegate, OpDelegate theOD, ref FError error)
        {
            MSGraphRequest r = MSGraphRequest.New("GET", this._requestUri, this._refreshToken, false);
            // This is cleared before the request so that a failed page, an empty page or a last
            // page all end the loop in ItemsByName.
            this._requestUri = null;
            FError err = null;
            using (MemoryStream responseBodyStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
            {
                if (!r.Execute(null, -1, -1, responseBodyStream, theMSGraphDelegate, null, theOD, ref err))
                {
                    // Code -2 is treated as an empty page rather than an error. Because
                    // _requestUri is already null, the listing ends with the items gathered so
                    // far.
                    if (err.Code == -2)
                    {
                        return new List<Item>();
                    }
                    error = err;
                    return null;
                }

                try
                {
                    JToken jsonNode = JToken.Parse(Encoding.UTF8.GetString(responseBodyStream.ToArray()));

                    string nextPageRUS = null;
                    JToken nextPageNode = jsonNode["@odata.nextLink"];
                    if (nextPageNode != null)
                    {
                        nextPageRUS = nextPageNode.Value<string>();
                    }
                    if (nextPageRUS != null)
                    {
                        // Remove access_token if any
                        int qIndex = nextPageRUS.IndexOf('?');
                        // Drops any access_token parameter and keeps the others in order. For
                        // example, "...?$skiptoken=X&access_token=T" becomes "...?$skiptoken=X".
                        // The next request is built with addAccessTokenToQueryString false, so it
                        // authenticates through a header instead.
                        if (qIndex >= 0)
                        {
                            string qs = nextPageRUS.Substring(qIndex + 1);
                            StringBuilder newQSSB = new StringBuilder();
                            foreach (string pv in qs.Split('&'))
                            {
                                if (!pv.StartsWith("access_token="))
                                {
                                    if (newQSSB.Length > 0)
                                    {
                                        newQSSB.Append("&");
                                    }
                                    newQSSB.Append(pv);
                                }
                            }
                            nextPageRUS = nextPageRUS.Substring(0, qIndex) + "?" + newQSSB.ToString();
                        }

                        this._requestUri = new Uri(nextPageRUS);
                    }

                    JToken itemsNode = jsonNode["value"];

                    List<Item> theItems = new List<Item>();
                    // Iterate over items, adding to results
                    foreach (JToken jt in itemsNode)
                    {
                        Item item = new Item();
                        item.Name = jt["name"].Value<string>();
                        // A "folder" facet marks a directory. Directories keep the default size,
                        // time and checksum.
                        item.IsDirectory = jt["folder"] != null;
                        if (!item.IsDirectory)
                        {
                            // If reading a file's metadata fails, the failure is only logged. The
                            // item is still added, with whatever fields were set before the
                            // exception.
                            try
                            {
                                item.FileSize = jt["size"].Value<ulong>();
                                item.FileLastModifiedUtc = jt["lastModifiedDateTime"].Value<DateTime>();
                                
                                if(jt["file"] != null && jt["file"]["hashes"] != null)
                                {
                                    JToken hashes = jt["file"]["hashes"];
                                    // quickXorHash is stored as it is. SHA-1 is used only as a
                                    // fallback and gets a "sha1:" prefix, so the two hash kinds
                                    // can be told apart. If neither hash is present, Checksum
                                    // stays unset.
                                    if (hashes["quickXorHash"] != null)
                                    {
                                        item.Checksum = hashes["quickXorHash"].Value<string>();
                                    } 
                                    else if(hashes["sha1Hash"] != null)
                                    {
                                        item.Checksum = "sha1:" + hashes["sha1Hash"]?.ToString();
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                log.Debug("exception in OneDriveFolderLister.GetNextPage: " + e.Message + "; " + e.StackTrace);
                                log.Error("failed to read size value for item " + item.Name + ": " + e.Message);
                            }
                        }
                        theItems.Add(item);
                    }
                    
                    return theItems;
                }
                catch (Exception e)
                {
                    // Any exception here fails the whole page with code -1, for example malformed
                    // JSON or an entry without "name".
                    error = new FError(MSGraph.ErrorDomain, -1, e.Message);
                    return null;
                }
            }
        }

        private string _refreshToken;
        private bool _isSharePoint;
        private string _folderPath;
        private Uri _requestUri;
    }
}
