/*
 * Keeps an in-memory map from refresh token to the access token issued for it, together with that
 * token's UTC expiry, so callers can reuse an access token until it lapses instead of fetching a
 * new one. A single shared instance is reached through Shared, because the constructor is private.
 * AccessTokenForRefreshToken reads the map and DidChangeAccessToken writes to it. Both lock on the
 * instance, so concurrent readers and writers see the map in a consistent state.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public class AccessTokenCache
    {      
        public static AccessTokenCache Shared
        {
            get
            {
                // The instance is created once, when the static field initializer runs.
                return _shared;
            }
        }

        /// <summary>
        /// Returns null when the refresh token has no entry or its entry has expired. Expiry is
        /// checked lazily here: a stale entry is deleted on lookup rather than by any timer. An
        /// expiry exactly equal to now still counts as valid, because only a strictly earlier
        /// expiry is removed.
        /// </summary>
        public string AccessTokenForRefreshToken(string theRefreshToken)
        {
            lock (this)
            {
                string accessToken = null;
                if (_expiringAccessTokensByRefreshToken.ContainsKey(theRefreshToken))
                {
                    ExpiringAccessToken expiringAccessToken = _expiringAccessTokensByRefreshToken[theRefreshToken];
                    if (expiringAccessToken.ExpirationDateUtc.CompareTo(DateTime.UtcNow) < 0)
                    {
                        _expiringAccessTokensByRefreshToken.Remove(theRefreshToken);
                    }
                    else
                    {
                        accessToken = expiringAccessToken.AccessToken;
                    }
                }
                return accessToken;
            }
        }

        /// <summary>
        /// Stores or replaces the entry for the refresh token. Passing a null access token clears
        /// that entry, which lets a caller drop a token that no longer works. Removing a refresh
        /// token that has no entry does nothing.
        /// </summary>
        public void DidChangeAccessToken(string theAccessToken, string theRefreshToken, DateTime theExpirationDateUtc)
        {
            lock (this)
            {
                if (theAccessToken == null)
                {
                    if (_expiringAccessTokensByRefreshToken.ContainsKey(theRefreshToken))
                    {
                        _expiringAccessTokensByRefreshToken.Remove(theRefreshToken);
                    }
                }
                else
                {
                    ExpiringAccessToken expiringAccessToken = new ExpiringAccessToken(theAccessToken, theExpirationDateUtc);
                    _expiringAccessTokensByRefreshToken[theRefreshToken] = expiringAccessToken;
                }               
            }
        }


        #region internal
        AccessTokenCache()
        {
        }
        /// <summary>
        /// Immutable pair of an access token and its expiry, set once in the constructor.
        /// </summary>
        private class ExpiringAccessToken
        {
            public ExpiringAccessToken(string theAccessToken, DateTime theDate)
            {
                expirationDateUtc = theDate;
                accessToken = theAccessToken;
            }
            public DateTime ExpirationDateUtc
            {
                get
                {
                    return expirationDateUtc;
                }
            }

            public string AccessToken
            {
                get
                {
                    return accessToken;
                }
            }
            private DateTime expirationDateUtc;
            private string accessToken;
        }
        #endregion

        #region instance variables
        private Dictionary<string, ExpiringAccessToken> _expiringAccessTokensByRefreshToken = new Dictionary<string, ExpiringAccessToken>();
        #endregion

        #region class variables
        private static AccessTokenCache _shared = new AccessTokenCache();
        #endregion
    }
}
