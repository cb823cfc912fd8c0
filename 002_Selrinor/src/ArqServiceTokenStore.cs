/*
 * Holds a single access token and its UTC expiry in a process-wide instance reached through
 * Shared, with every read and write done under a lock on that instance. AccessToken returns null
 * once the expiry has passed. ClearAccessToken sets the expiry to DateTime.MinValue, so the token
 * reads as expired at once.
 */
using System;

namespace Selrinor {
    public class ArqServiceTokenStore {
        public static ArqServiceTokenStore Shared {
            get {
                return _shared;
            }
        }

        public string AccessToken {
            get {
                lock (this) {
                    if (_expirationDateUTC < DateTime.UtcNow) {
                        return null;
                    }
                    return _token;
                }
            }
        }

        public void SetAccessToken(string theToken, DateTime theExpirationDateUTC) {
            lock (this) {
                _token = theToken;
                _expirationDateUTC = theExpirationDateUTC;
            }
        }
        public void ClearAccessToken() {
            lock (this) {
                _token = null;
                _expirationDateUTC = DateTime.MinValue;
            }
        }

        private DateTime _expirationDateUTC = DateTime.MinValue;
        private string _token;

        private ArqServiceTokenStore() {

        }
        private static readonly ArqServiceTokenStore _shared = new ArqServiceTokenStore();
    }
}
