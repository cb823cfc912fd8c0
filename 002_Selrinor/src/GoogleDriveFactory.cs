/*
 * Process-wide singleton acting as the GoogleDriveDelegate, which caches OAuth access tokens keyed
 * by refresh token.
 */
using System.Collections.Generic;

namespace Selrinor
{
    public class GoogleDriveFactory : GoogleDriveDelegate
    {
        private static GoogleDriveFactory sharedGoogleDriveFactory = new GoogleDriveFactory();
        public static GoogleDriveFactory SharedGoogleDriveFactory {
            get {
                return sharedGoogleDriveFactory;
            }
        }

        private Dictionary<string, string> accessTokensByRefreshToken = new Dictionary<string, string>();
        private Dictionary<string, Dictionary<string, string>> folderIdDictionariesByRefreshToken = new Dictionary<string, Dictionary<string, string>>();


        /// <summary>
        /// Returns the cached access token for a refresh token, or null when none is stored.
        /// </summary>
        public string GetGoogleDriveAccessTokenForRefreshToken(string theRefreshToken)
        {
            if(accessTokensByRefreshToken.ContainsKey(theRefreshToken)) {
                return accessTokensByRefreshToken[theRefreshToken];
            }
            return null;
        }

        /// <summary>
        /// A null access token drops the cached entry for that refresh token, and any other value
        /// replaces it.
        /// </summary>
        public void GoogleDriveDidChangeAccessTokenForRefreshToken(string theAccessToken, string theRefreshToken)
        {
            if(theAccessToken == null) {
                if(accessTokensByRefreshToken.ContainsKey(theRefreshToken)) {
                    accessTokensByRefreshToken.Remove(theRefreshToken);
                }
            } else {
                accessTokensByRefreshToken[theRefreshToken] = theAccessToken;
            }
        }

        /// <summary>
        /// The private constructor means only the static SharedGoogleDriveFactory instance exists.
        /// </summary>
        private GoogleDriveFactory()
        {
        }
    }
}
