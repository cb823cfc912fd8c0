/*
 * Holds a key set (a format version, an encryption key, an HMAC key and a blob-id salt) and
 * converts it to and from a password-protected byte form. A password and an 8-byte salt go through
 * PBKDF2 with SHA-256, normally 200,000 rounds, giving a derived key laid out as encryption key,
 * HMAC key, salt. EncryptedRepresentation encrypts the serialized keys with AES-256-CBC and signs
 * IV plus ciphertext with HMAC-SHA256, both under the derived keys. Loading checks header, salt
 * and HMAC before decrypting and parsing.
 */
using log4net;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor
{
    public class KeySet
    {
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        const int kCCKeySizeAES256 = 32;
        const int SALT_LENGTH = 8;
        const int IV_LENGTH = 16;
        const int KEY_DERIVATION_ROUNDS = 200000;

        const string KEY_SET_HEADER = "ARQ_MASTER_KEYS";
        /// <summary>
        /// Magic prefix of the encrypted form; its 25 UTF-8 bytes are followed by the 8-byte salt,
        /// the 32-byte HMAC, the 16-byte IV and the ciphertext.
        /// </summary>
        const string ENCRYPTED_KEY_SET_HEADER = "ARQ_ENCRYPTED_MASTER_KEYS";
        const int SHA256_DIGEST_LENGTH = 32;

        public static KeySet NewV3SetWithRandomKeysAndEncryptionPassword(string theEncryptionPassword, ref FError error)
        {
            return new KeySet().InitV3SetWithRandomKeysAndEncryptionPassword(theEncryptionPassword, ref error);
        }
        public static KeySet NewV3SetWithRandomKeysAndDerivedEncryptionKey(byte[] theDerivedEncryptionKey, ref FError error)
        {
            return new KeySet().InitV3SetWithRandomKeysAndDerivedEncryptionKey(theDerivedEncryptionKey, ref error);
        }
        public static KeySet NewWithValues(int theEncryptionVersion, byte[] theEncryptionKey, byte[] theHmacKey, byte[] theBlobIdSalt,
            string theEncryptionPassword, ref FError error)
        {
            return new KeySet().InitWithValues(theEncryptionVersion, theEncryptionKey, theHmacKey, theBlobIdSalt, theEncryptionPassword, ref error);
        }
        /// <summary>
        /// Uses the standard 200,000 rounds; the overload below accepts another count, which only
        /// affects this loading step.
        /// </summary>
        public static KeySet NewWithEncryptedRepresentationAndPassword(byte[] theEncryptedRepresentation, string theEncryptionPassword, ref FError error)
        {
            return NewWithEncryptedRepresentationAndPassword(theEncryptedRepresentation, theEncryptionPassword, KEY_DERIVATION_ROUNDS, ref error);
        }
        public static KeySet NewWithEncryptedRepresentationAndPassword(byte[] theEncryptedRepresentation,
            string theEncryptionPassword, int theKeyDerivationRounds, ref FError error)
        {
            return new KeySet().InitWithEncryptedRepresentationAndPassword(theEncryptedRepresentation, theEncryptionPassword, theKeyDerivationRounds, ref error);
        }
        public static KeySet NewWithEncryptedRepresentationAndDerivedEncryptionKey(byte[] theEncryptedRepresentation, byte[] theDerivedEncryptionKey, 
            ref FError error)
        {
            return new KeySet().InitWithEncryptedRepresentationAndDerivedEncryptionKey(theEncryptedRepresentation, theDerivedEncryptionKey, ref error);
        }

        public static string GetErrorDomain()
        {
            return "KeySetErrorDomain";
        }

        public int EncryptionVersion { get; private set; }
        public byte[] EncryptionKey { get; private set; }
        public byte[] HmacKey { get; private set; }
        public byte[] BlobIdSalt { get; private set; }

        KeySet()
        {
        }

        /// <summary>
        /// Derives a key from the password with a fresh random salt, then creates random keys.
        /// </summary>
        KeySet InitV3SetWithRandomKeysAndEncryptionPassword(string theEncryptionPassword, ref FError error)
        {
            byte[] derivedEncryptionKey = DerivedEncryptionKeyWithRandomSaltForEncryptionPassword(theEncryptionPassword, 
                KEY_DERIVATION_ROUNDS);
            return InitV3SetWithRandomKeysAndDerivedEncryptionKey(derivedEncryptionKey, ref error);
        }

        /// <summary>
        /// Creates a version 3 set whose encryption key, HMAC key and blob-id salt are each random
        /// arrays of AES-256 key length, plus a random IV for later EncryptedRepresentation calls.
        /// theDerivedEncryptionKey is kept as given, so it must have the derived layout that
        /// EncryptedRepresentation slices.
        /// </summary>
        KeySet InitV3SetWithRandomKeysAndDerivedEncryptionKey(byte[] theDerivedEncryptionKey, ref FError error)
        {
            _derivedEncryptionKey = theDerivedEncryptionKey;
            _iv = Bytes.CreateRandomByteArray(IV_LENGTH);

            EncryptionVersion = 3;
            EncryptionKey = Bytes.CreateRandomByteArray(ArqConstants.AES_256_KEY_LENGTH);
            HmacKey = Bytes.CreateRandomByteArray(ArqConstants.AES_256_KEY_LENGTH);
            BlobIdSalt = Bytes.CreateRandomByteArray(ArqConstants.AES_256_KEY_LENGTH);
            return this;
        }
        /// <summary>
        /// Takes the key material as given but derives the password key with a new random salt, so
        /// the encrypted form differs from any earlier one of the same keys.
        /// </summary>
        KeySet InitWithValues(int theEncryptionVersion, byte[] theEncryptionKey, byte[] theHmacKey, byte[] theBlobIdSalt, string theEncryptionPassword, ref FError error)
        {
            this._derivedEncryptionKey = DerivedEncryptionKeyWithRandomSaltForEncryptionPassword(theEncryptionPassword, KEY_DERIVATION_ROUNDS);
            this._iv = Bytes.CreateRandomByteArray(IV_LENGTH);
            EncryptionVersion = theEncryptionVersion;
            EncryptionKey = theEncryptionKey;
            HmacKey = theHmacKey;
            BlobIdSalt = theBlobIdSalt;
            return this;
        }

        /// <summary>
        /// Re-derives with a new password while keeping the current salt, read from the bytes after
        /// the two key slices. The derived key must already be set, and the default round count is
        /// always used.
        /// </summary>
        public void SetDerivedKeyUsingEncryptionPassword(string theEncryptionPassword)
        {
            byte[] salt = new byte[SALT_LENGTH];
            Array.Copy(_derivedEncryptionKey, 2 * ArqConstants.AES_256_KEY_LENGTH, salt, 0, SALT_LENGTH);
            _derivedEncryptionKey = DerivedEncryptionKeyForEncryptionPasswordAndSalt(theEncryptionPassword, salt, KEY_DERIVATION_ROUNDS);
        }

        /// <summary>
        /// Encryption key, HMAC key and salt concatenated, as
        /// DerivedEncryptionKeyForEncryptionPasswordAndSalt builds them; the setter stores whatever
        /// it is given without checking its length.
        /// </summary>
        byte[] _derivedEncryptionKey = null;
        public byte[] DerivedEncryptionKey
        {
            get
            {
                return _derivedEncryptionKey;
            }
            set
            {
                _derivedEncryptionKey = value;
            }
        }

        /// <summary>
        /// IV for encrypting the key set itself: random when the set is created, read from the data
        /// when it is loaded, and reused by each EncryptedRepresentation call.
        /// </summary>
        byte[] _iv = null;

        /// <summary>
        /// Returns an error when any key is null. The output is header, salt, HMAC, IV, ciphertext,
        /// and the HMAC covers IV plus ciphertext, the same range the loader hashes.
        /// </summary>
        public byte[] EncryptedRepresentation(ref FError error)
        {
            if (EncryptionKey == null)
            {
                error = new FError(GetErrorDomain(), -1, "EncryptedRepresentation: missing EncryptionKey");
                return null;
            }
            if (HmacKey == null)
            {
                error = new FError(GetErrorDomain(), -1, "EncryptedRepresentation: missing HmacKey");
                return null;
            }
            if (BlobIdSalt == null)
            {
                error = new FError(GetErrorDomain(), -1, "EncryptedRepresentation: missing BlobIdSalt");
                return null;
            }

            byte[] salt = new byte[SALT_LENGTH];
            Array.Copy(_derivedEncryptionKey, ArqConstants.AES_256_KEY_LENGTH * 2, salt, 0, SALT_LENGTH);

            byte[] encryptionKey = new byte[ArqConstants.AES_256_KEY_LENGTH];
            Array.Copy(_derivedEncryptionKey, 0, encryptionKey, 0, ArqConstants.AES_256_KEY_LENGTH);
            byte[] hmacKey = new byte[ArqConstants.AES_256_KEY_LENGTH];
            Array.Copy(_derivedEncryptionKey, ArqConstants.AES_256_KEY_LENGTH, hmacKey, 0, ArqConstants.AES_256_KEY_LENGTH);

            using (MemoryStream ms = new MemoryStream())
            {

                // The plaintext is the version as a UInt32 followed by the three arrays written
                // with DataIO, the order the loader reads them back.
                IntegerIO.WriteUInt32((uint)EncryptionVersion, ms);
                DataIO.Write(EncryptionKey, ms);
                DataIO.Write(HmacKey, ms);
                DataIO.Write(BlobIdSalt, ms);
                byte[] plainKeys = ms.ToArray();

                byte[] encryptedKeys = null;
                if (!AesCBC256.Encrypt(encryptionKey, _iv, plainKeys, 0, plainKeys.Length, out encryptedKeys,
                    GetErrorDomain(), ref error))
                {
                    return null;
                }

                try
                {
                    // The stream is cleared and reused, first to build the IV-plus-ciphertext
                    // input for the HMAC and then for the final output.
                    Streams.SetLengthAndPositionToZero(ms);
                    ms.Write(_iv, 0, _iv.Length);
                    ms.Write(encryptedKeys, 0, encryptedKeys.Length);

                    byte[] ivPlusEncryptedKeys = ms.ToArray();

                    using (HMACSHA256 hmac = new HMACSHA256(hmacKey))
                    {
                        byte[] sha256 = hmac.ComputeHash(ivPlusEncryptedKeys);

                        Streams.SetLengthAndPositionToZero(ms);

                        byte[] headerBytes = Encoding.UTF8.GetBytes(ENCRYPTED_KEY_SET_HEADER);
                        ms.Write(headerBytes, 0, headerBytes.Length);
                        ms.Write(salt, 0, salt.Length);
                        ms.Write(sha256, 0, sha256.Length);
                        ms.Write(_iv, 0, _iv.Length);
                        ms.Write(encryptedKeys, 0, encryptedKeys.Length);

                        return ms.ToArray();
                    }
                }
                catch (Exception e)
                {
                    error = new FError(GetErrorDomain(), -1, "Failed to encrypt: " + e.Message);
                    return null;
                }
            }
        }
        KeySet InitWithEncryptedRepresentationAndPassword(byte[] theEncryptedRepresentation, 
            string theEncryptionPassword, int theKeyDerivationRounds, ref FError error)
        {
            // The minimum is 25 + 8 + 32 + 16 + 1 = 82 bytes, and this check has to come before
            // the salt is copied from offset 25.
            if (theEncryptedRepresentation.Length < ENCRYPTED_KEY_SET_HEADER.Length + SALT_LENGTH + SHA256_DIGEST_LENGTH + IV_LENGTH + 1)
            {
                error = new FError(GetErrorDomain(), -1, "not enough bytes in encrypted key set data");
                return null;
            }
            byte[] salt = new byte[SALT_LENGTH];
            Array.Copy(theEncryptedRepresentation, ENCRYPTED_KEY_SET_HEADER.Length, salt, 0, SALT_LENGTH);

            // Uses the salt stored in the data, so the right password reproduces the derived key
            // that wrote it.
            byte[] derivedEncryptionKey = DerivedEncryptionKeyForEncryptionPasswordAndSalt(theEncryptionPassword, salt, theKeyDerivationRounds);
            return InitWithEncryptedRepresentationAndDerivedEncryptionKey(theEncryptedRepresentation, derivedEncryptionKey, ref error);
        }

        KeySet InitWithEncryptedRepresentationAndDerivedEncryptionKey(byte[] theEncryptedRepresentation, byte[] theDerivedEncryptionKey, ref FError error)
        {
            if (theEncryptedRepresentation.Length < ENCRYPTED_KEY_SET_HEADER.Length + SALT_LENGTH + SHA256_DIGEST_LENGTH + IV_LENGTH + 1)
            {
                error = new FError(GetErrorDomain(), -1, "not enough bytes in encrypted key set data");
                return null;
            }
            if (!Encoding.UTF8.GetString(theEncryptedRepresentation, 0, ENCRYPTED_KEY_SET_HEADER.Length).Equals(ENCRYPTED_KEY_SET_HEADER))
            {
                error = new FError(GetErrorDomain(), -1, "invalid header for encrypted key set data");
                return null;
            }
            // With 32-byte AES-256 keys, the derived key must be 72 bytes: two key slices plus the
            // 8-byte salt.
            if (theDerivedEncryptionKey.Length != ArqConstants.AES_256_KEY_LENGTH * 2 + SALT_LENGTH)
            {
                error = new FError(GetErrorDomain(), -1, "invalid derived encryption key length");
                return null;
            }
            this._derivedEncryptionKey = theDerivedEncryptionKey;

            byte[] encryptionKey = new byte[ArqConstants.AES_256_KEY_LENGTH];
            Array.Copy(_derivedEncryptionKey, 0, encryptionKey, 0, ArqConstants.AES_256_KEY_LENGTH);
            byte[] hmacKey = new byte[ArqConstants.AES_256_KEY_LENGTH];
            Array.Copy(_derivedEncryptionKey, ArqConstants.AES_256_KEY_LENGTH, hmacKey, 0, ArqConstants.AES_256_KEY_LENGTH);
            try
            {
                // Check to see that they have the same salt.
                byte[] thisSalt = new byte[SALT_LENGTH];
                Array.Copy(theEncryptedRepresentation, ENCRYPTED_KEY_SET_HEADER.Length, thisSalt, 0, SALT_LENGTH);
                byte[] suppliedSalt = new byte[SALT_LENGTH];
                Array.Copy(theDerivedEncryptionKey, ArqConstants.AES_256_KEY_LENGTH * 2, suppliedSalt, 0, SALT_LENGTH);
                // A derived key made for a different encrypted form carries a different salt, so
                // it is rejected before any hashing.
                if (!thisSalt.SequenceEqual(suppliedSalt))
                {
                    error = new FError(GetErrorDomain(), FileErrorCode.objectDecryptFailed, "salt in given derived encryption key does not match salt in encrypted representation");
                    return null;
                }

                this._iv = new byte[IV_LENGTH];
                // The IV sits at offset 25 + 8 + 32 = 65.
                Array.Copy(theEncryptedRepresentation, ENCRYPTED_KEY_SET_HEADER.Length + SALT_LENGTH + SHA256_DIGEST_LENGTH, this._iv, 0, IV_LENGTH);

                using (HMACSHA256 hmac = new HMACSHA256(hmacKey))
                {
                    // Hashes from the IV to the end, as EncryptedRepresentation signed it, and
                    // compares the result with the stored digest at offset 33. A wrong password
                    // yields a different HMAC key, so it fails here rather than in decryption.
                    byte[] shouldBe = hmac.ComputeHash(theEncryptedRepresentation, ENCRYPTED_KEY_SET_HEADER.Length + SALT_LENGTH + SHA256_DIGEST_LENGTH,
                        theEncryptedRepresentation.Length - ENCRYPTED_KEY_SET_HEADER.Length - SALT_LENGTH - SHA256_DIGEST_LENGTH);
                    byte[] itIs = new byte[SHA256_DIGEST_LENGTH];
                    Array.Copy(theEncryptedRepresentation, ENCRYPTED_KEY_SET_HEADER.Length + SALT_LENGTH, itIs, 0, SHA256_DIGEST_LENGTH);
                    if (!itIs.SequenceEqual(shouldBe))
                    {
                        error = new FError(GetErrorDomain(), FileErrorCode.objectDecryptFailed, "HMACSHA256 of key set does not match the one we calculated");
                        return null;
                    }
                }
                // decrypt
                int offset = ENCRYPTED_KEY_SET_HEADER.Length + SALT_LENGTH + SHA256_DIGEST_LENGTH + IV_LENGTH;
                // The ciphertext starts at 65 + 16 = 81 and runs to the end of the array.
                int length = theEncryptedRepresentation.Length - offset;
                byte[] clearBytes = null;
                if (!AesCBC256.Decrypt(encryptionKey, this._iv, theEncryptedRepresentation, offset, length, out clearBytes,
                    GetErrorDomain(), ref error))
                {
                    // Keeps the decryption message but relabels it with objectDecryptFailed, the
                    // code the other decrypt failures here use.
                    error = new FError(GetErrorDomain(), FileErrorCode.objectDecryptFailed, error.Description);
                    return null;
                }
                log.Debug("decrypted keyset ok");

                using (MemoryStream ms = new MemoryStream(clearBytes))
                {
                    UInt32 encryptionVersionNo = 0;
                    byte[] encryptionKeyRead = null;
                    byte[] hmacKeyRead = null;
                    byte[] blobIdSalt = null;
                    // Fields are read in the order they were written; the first failing read stops
                    // the chain, and null is returned with its error.
                    if (!IntegerIO.ReadUInt32(ref encryptionVersionNo, ms, ref error)
                        || !DataIO.Read(ref encryptionKeyRead, ms, ref error)
                        || !DataIO.Read(ref hmacKeyRead, ms, ref error)
                        || !DataIO.Read(ref blobIdSalt, ms, ref error))
                    {
                        log.Debug("failed to read parts of keyset: " + error.ToString());
                        return null;
                    }
                    this.EncryptionVersion = (int)encryptionVersionNo;
                    this.EncryptionKey = encryptionKeyRead;
                    this.HmacKey = hmacKeyRead;
                    this.BlobIdSalt = blobIdSalt;

                    return this;
                }
            }
            catch (Exception e)
            {
                // Any exception from copying, hashing, decrypting or parsing becomes an
                // objectDecryptFailed error.
                error = new FError(GetErrorDomain(), FileErrorCode.objectDecryptFailed, "Failed to decrypt key set: " + e.Message);
                return null;
            }

        }
        /// <summary>
        /// Used when a set is created from a password; the random salt is carried in the derived
        /// key so it can be written out and reused later.
        /// </summary>
        static byte[] DerivedEncryptionKeyWithRandomSaltForEncryptionPassword(string theEncryptionPassword, int theKeyDerivationRounds)
        {
            byte[] salt = Bytes.CreateRandomByteArray(SALT_LENGTH);
            return DerivedEncryptionKeyForEncryptionPasswordAndSalt(theEncryptionPassword, salt, theKeyDerivationRounds);
        }
        /// <summary>
        /// Two successive GetBytes calls return consecutive PBKDF2 output, so with 32-byte keys the
        /// encryption key is the first 32 bytes and the HMAC key the next 32. The salt is appended
        /// last, which is where EncryptedRepresentation and the loader read it.
        /// </summary>
        static byte[] DerivedEncryptionKeyForEncryptionPasswordAndSalt(string theEncryptionPassword, byte[] theSalt, int theKeyDerivationRounds)
        {
            using (Rfc2898DeriveBytes rfc2898 = new Rfc2898DeriveBytes(theEncryptionPassword, theSalt, theKeyDerivationRounds, HashAlgorithmName.SHA256))
            {
                byte[] encryptionKey = rfc2898.GetBytes(ArqConstants.AES_256_KEY_LENGTH);
                byte[] hmacKey = rfc2898.GetBytes(ArqConstants.AES_256_KEY_LENGTH);

                using (MemoryStream concatenated = new MemoryStream())
                {
                    concatenated.Write(encryptionKey, 0, encryptionKey.Length);
                    concatenated.Write(hmacKey, 0, hmacKey.Length);
                    concatenated.Write(theSalt, 0, theSalt.Length);
                    return concatenated.ToArray();
                }
            }
        }
    }
}
