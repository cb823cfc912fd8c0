using System;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// The credential of the agent's local API: 64 bytes of PBKDF2-HMAC-SHA256 over the UTF-8 app
    /// password with Salt and APP_PASSWORD_DERIVATION_ROUNDS. Clients send it as Base64 (the
    /// "Authentication" header of HTTP requests, the Basic password of the websocket). The agent
    /// keeps only the derived bytes and builds its authenticator from them.
    /// </summary>
    public class APIAuthenticator {
        public static readonly byte[] Salt = { 0x5a, 0x13, 0xc7, 0x80, 0x2e, 0x94, 0x4b, 0xf1, 0x08, 0x6d, 0xb3, 0x37, 0xe2, 0x59, 0xa4, 0x1c };
        public const int APP_PASSWORD_DERIVATION_ROUNDS = 100000;
        public const int DERIVED_APP_PASSWORD_LENGTH = 64;

        /// <summary>
        /// Base64 of the 64 derived bytes: what a client sends and the agent compares.
        /// </summary>
        public string Credential { get; private set; }

        private APIAuthenticator(byte[] theDerivedAppPassword) {
            this.Credential = Convert.ToBase64String(theDerivedAppPassword);
        }

        public static string GetErrorDomain() {
            return "APIAuthenticatorErrorDomain";
        }

        public static APIAuthenticator NewWithAppPassword(string theAppPassword, ref FError error) {
            if (theAppPassword == null) {
                error = new FError(GetErrorDomain(), -1, "no app password given");
                return null;
            }
            byte[] derived;
            try {
                using (Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(theAppPassword), Salt, APP_PASSWORD_DERIVATION_ROUNDS, HashAlgorithmName.SHA256)) {
                    derived = pbkdf.GetBytes(DERIVED_APP_PASSWORD_LENGTH);
                }
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "exception deriving key from app password: " + e.Message);
                return null;
            }
            return new APIAuthenticator(derived);
        }

        public static APIAuthenticator NewWithDerivedAppPassword(byte[] theDerivedAppPassword, ref FError error) {
            if (theDerivedAppPassword == null || theDerivedAppPassword.Length != DERIVED_APP_PASSWORD_LENGTH) {
                error = new FError(GetErrorDomain(), -1, "derived app password must be " + DERIVED_APP_PASSWORD_LENGTH + " bytes");
                return null;
            }
            return new APIAuthenticator(theDerivedAppPassword);
        }

        /// <summary>
        /// True when a client's credential (Base64 of its derived bytes) matches this one.
        /// </summary>
        public bool AcceptsCredential(string theCredential) {
            return theCredential != null && theCredential.Equals(this.Credential, StringComparison.Ordinal);
        }
    }
}
