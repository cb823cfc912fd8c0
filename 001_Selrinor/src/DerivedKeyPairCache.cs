/*
 * Caches PBKDF2-HMAC-SHA256 key derivations for the process, reached through the Shared instance.
 * A lookup scans the entries for the same password, salt bytes and iteration count, and returns
 * the stored pair on a match. Otherwise it derives 64 bytes, keeps the first 32 as an encryption
 * key and the next 32 as an HMAC key, stores them and returns them. Lookup and derivation both run
 * under a lock on the instance, so concurrent callers with the same inputs derive only once.
 */
using log4net;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;

namespace Selrinor
{
    public class DerivedKeyPairCache
    {
        private static DerivedKeyPairCache _shared = new DerivedKeyPairCache();
        public static DerivedKeyPairCache Shared
        {
            get
            {
                return _shared;
            }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Searched linearly; nothing in the class removes entries.
        /// </summary>
        private List<Entry> _entries = new List<Entry>();

        public KeyPair GetPBKDF2SHA256DerivedKeys(string theEncryptionPassword, byte[] theSalt, int theIterations)
        {
            KeyPair retval = null;
            lock (this)
            {
                foreach (Entry entry in _entries)
                {
                    // The salt is compared by content, so a different array holding the same bytes
                    // still matches.
                    if (entry.EncryptionPassword.Equals(theEncryptionPassword)
                        && theSalt.SequenceEqual<byte>(entry.Salt)
                        && theIterations == entry.Iterations)
                    {
                        retval = entry.KeyPair;
                        break;
                    }
                }
                if (retval == null)
                {
                    using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(theEncryptionPassword, theSalt, theIterations, HashAlgorithmName.SHA256))
                    {
                        log.Debug("deriving bytes");
                        // Successive GetBytes calls continue one output stream, so the two keys
                        // are bytes 0 to 31 and 32 to 63 of the derived output.
                        byte[] encryptionKey = pbkdf2.GetBytes(32);
                        byte[] hmacKey = pbkdf2.GetBytes(32);
                        log.Debug("derived bytes");
                        Entry entry = new Entry();
                        entry.EncryptionPassword = theEncryptionPassword;
                        // The caller's salt array is stored by reference. The returned KeyPair and
                        // its arrays are shared by every caller with the same inputs, so changing
                        // them changes the cached entry.
                        entry.Salt = theSalt;
                        entry.Iterations = theIterations;
                        entry.KeyPair = new KeyPair();
                        entry.KeyPair.EncryptionKey = encryptionKey;
                        entry.KeyPair.HMACKey = hmacKey;
                        _entries.Add(entry);
                        retval = (entry.KeyPair);
                    }
                }
            }
            return retval;
        }

        public class KeyPair
        {
            public byte[] EncryptionKey { get; set; }
            public byte[] HMACKey { get; set; }
        }

        private class Entry
        {
            public string EncryptionPassword { get; set; }
            public byte[] Salt { get; set; }
            public int Iterations { get; set; }
            public KeyPair KeyPair { get; set; }
        }
    }
}
