/*
 * Caches OAuth2 access tokens, and maps from path to folder id, per refresh token in one shared
 * instance, so separate commands using the same refresh token reuse them. A caller reads a token
 * and its expiration, asks AccessTokenNeedsRefresh whether that expiration is too close, and
 * stores a new token (or null to drop it) through
 * GoogleCloudStorageDidChangeAccessTokenForRefreshToken. Folder ids are stored per path after they
 * are found and read back by path. Each dictionary access happens while holding the lock on the
 * instance.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
    /*!
	/brief A factory for sharing OAuth2 access tokens between GCS Commands.
	*/ 
    public class GoogleCloudStorageFactory
    {
        /// <summary>
        /// Used when a token response carries no expires_in - Google's standard access token
        /// lifetime is an hour.
        /// </summary>
        public const double ASSUMED_ACCESS_TOKEN_LIFETIME_SECONDS = 3600;

        /// <summary>
        /// A cached token is treated as expired with plenty of headroom, so a request made
        /// just under the real expiration still uses a token that lasts the whole request.
        /// </summary>
        public const double ACCESS_TOKEN_REFRESH_MARGIN_SECONDS = 900;

        #region Singleton convenience method
        /// <summary>
        /// The constructor is private, so this static instance is the only one and every caller
        /// shares its caches.
        /// </summary>
        public static GoogleCloudStorageFactory SharedGoogleCloudStorageFactory { get { return sharedGoogleCloudStorageFactory; } }
        #endregion // Singleton convenience method


        #region Internals
        /// <summary>
        /// Keyed by refresh token; each value pairs the access token with its UTC expiration.
        /// </summary>
        private Dictionary<string, CachedAccessToken> accessTokensByRefreshToken = new Dictionary<string, CachedAccessToken>();
        /// <summary>
        /// The outer key is the refresh token; the inner dictionary maps a path to its folder id.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> folderIdDictionariesByRefreshToken = new Dictionary<string, Dictionary<string, string>>();
        #endregion // Internals


        #region Singleton convenience method
        private GoogleCloudStorageFactory() { }
        #endregion // Singleton convenience method


        #region Methods

        /// <summary>
        /// Returns the cached access token and its expiration, or (null, null) when none is
        /// cached.
        /// </summary>
        public string GetGoogleCloudStorageAccessTokenForRefreshToken(string theRefreshToken, out DateTime? theExpirationUtc)
        {
            // Every method that touches the dictionaries locks the same object, so reads and
            // writes from different threads never interleave. A null refresh token makes
            // TryGetValue throw ArgumentNullException.
            lock (this)
            {
                CachedAccessToken cached;
                if (accessTokensByRefreshToken.TryGetValue(theRefreshToken, out cached)) {
                    theExpirationUtc = cached.ExpirationUtc;
                    return cached.AccessToken;
                }
            }
            // A miss reports a null expiration, which AccessTokenNeedsRefresh treats as needing a
            // refresh.
            theExpirationUtc = null;
            return null;
        }

        public void GoogleCloudStorageDidChangeAccessTokenForRefreshToken(string theAccessToken, DateTime? theExpirationUtc, string theRefreshToken)
        {
            // The expiration is filled in before storing, so the .Value read below never throws
            // for a non-null token; a token stored at 12:00 UTC is given 13:00.
            if (theAccessToken != null && theExpirationUtc == null) {
                log.Debug("access token response carried no expiration; assuming " + ASSUMED_ACCESS_TOKEN_LIFETIME_SECONDS.ToString() + " seconds");
                theExpirationUtc = DateTime.UtcNow.AddSeconds(ASSUMED_ACCESS_TOKEN_LIFETIME_SECONDS);
            }
            lock (this)
            {
                // Passing a null token drops the cached entry; Remove does nothing when none is
                // cached.
                if (theAccessToken == null) {
                    accessTokensByRefreshToken.Remove(theRefreshToken);
                }
                else {
                    accessTokensByRefreshToken[theRefreshToken] = new CachedAccessToken {
                        AccessToken = theAccessToken,
                        ExpirationUtc = theExpirationUtc.Value
                    };
                }
            }
        }

        /// <summary>
        /// True when a cached token at theExpirationUtc is about to expire - callers should
        /// refresh rather than send it on a request it may not survive.
        /// </summary>
        public bool AccessTokenNeedsRefresh(DateTime? theExpirationUtc)
        {
            if (theExpirationUtc == null) {
                return true;
            }
            // With 1200 seconds left, 1200 is not below 900, so this returns false; with 600 left
            // it returns true. A token given the assumed 3600-second lifetime is therefore reused
            // for about 45 minutes.
            return (theExpirationUtc.Value - DateTime.UtcNow).TotalSeconds < ACCESS_TOKEN_REFRESH_MARGIN_SECONDS;
        }

        public void GoogleCloudStorageDidFindFolderIdForPath(string theFolderId, string thePath, string theRefreshToken)
        {
            lock (this)
            {
                Dictionary<string, string> pathsToFolderIds = null;
                // The first folder id for a refresh token creates its map; a path stored again is
                // overwritten with the newer id.
                if (folderIdDictionariesByRefreshToken.ContainsKey(theRefreshToken))
                {
                    pathsToFolderIds = folderIdDictionariesByRefreshToken[theRefreshToken];
                }
                else
                {
                    pathsToFolderIds = NewDefaultPathsDictionary();
                    folderIdDictionariesByRefreshToken.Add(theRefreshToken, pathsToFolderIds);
                }
                pathsToFolderIds[thePath] = theFolderId;
            }
        }
        public string GetGoogleCloudStorageFolderIdForPath(string thePath, string theRefreshToken)
        {
            string folderId = null;
            lock (this)
            {
                Dictionary<string, string> pathsToFolderIds = null;
                // An unknown refresh token still gets an empty map registered here, so a lookup
                // adds state; null is returned for an unknown refresh token or path.
                if (folderIdDictionariesByRefreshToken.ContainsKey(theRefreshToken))
                {
                    pathsToFolderIds = folderIdDictionariesByRefreshToken[theRefreshToken];
                    if (pathsToFolderIds.ContainsKey(thePath))
                    {
                        folderId = pathsToFolderIds[thePath];
                    }
                }
                else
                {
                    pathsToFolderIds = NewDefaultPathsDictionary();
                    folderIdDictionariesByRefreshToken.Add(theRefreshToken, pathsToFolderIds);
                }
            }
            return folderId;
        }

        #endregion // Methods


        #region Internals
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static GoogleCloudStorageFactory sharedGoogleCloudStorageFactory = new GoogleCloudStorageFactory();

        /// <summary>
        /// ExpirationUtc is not nullable because the store method always supplies a value before
        /// creating one of these.
        /// </summary>
        private class CachedAccessToken
        {
            public string AccessToken;
            public DateTime ExpirationUtc;
        }

        private Dictionary<string, string> NewDefaultPathsDictionary()
        {
            return new Dictionary<string, string>();
        }
        #endregion // Internals
    }
}
