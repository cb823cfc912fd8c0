/*
 * Provides one shared MSGraphDelegate. It creates MSGraph instances that point back at it, and it
 * caches an access token for each refresh token. The cache is guarded by a lock on the instance,
 * so concurrent requests can read and replace tokens.
 */
using System.Collections.Generic;

namespace Selrinor {
	public class MSGraphFactory : MSGraphDelegate {
		public static MSGraphFactory Shared {
			get {
				return _shared;
			}
		}
		
		public MSGraph MSGraphWithRefreshToken(string theRefreshToken, bool theIsSharePoint) {
			return new MSGraph(theRefreshToken, theIsSharePoint, this);
		}

		public string MSGraphAccessTokenForRefreshToken(string theRefreshToken) {
			lock (this) {
				if (_accessTokensByRefreshToken.ContainsKey(theRefreshToken)) {
					return _accessTokensByRefreshToken[theRefreshToken];
				}
			}
			return null;
		}
		
		public void MSGraphDidChangeAccessTokenForRefreshToken(string theUpdatedAccessToken, string theRefreshToken) {
			lock (this) {
				// Remove followed by Add replaces any existing entry, where Add alone would throw
				// on a duplicate key.
				_accessTokensByRefreshToken.Remove(theRefreshToken);
				_accessTokensByRefreshToken.Add(theRefreshToken, theUpdatedAccessToken);
			}
		}

		Dictionary<string, string> _accessTokensByRefreshToken = new Dictionary<string, string>();

		/// <summary>
		/// The constructor is private, so Shared is the only instance.
		/// </summary>
		MSGraphFactory() {
		}
		static MSGraphFactory _shared = new MSGraphFactory();
	}
}
