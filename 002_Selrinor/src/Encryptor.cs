/*
 * Encrypts byte arrays or memory-stream ranges for a KeySet, and recognizes the resulting blob by
 * its leading magic bytes. Version 1 key sets hand the work to one of two CryptoKey objects built
 * in Init from the key set's encryption key, one of them also salted with BlobIdSalt. Other
 * versions encrypt the data with AES-256-CBC under a data IV and symmetric key. They then encrypt
 * that IV-and-key pair under the key set's encryption key and a master IV, and sign everything
 * with HMAC-SHA256 under the key set's HMAC key. One random symmetric key is shared across calls
 * under a lock and replaced after a fixed number of uses.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor
{
    public class Encryptor
    {
        /// <summary>
        /// Chunk size, 64 KiB, for reading the ciphertext back while computing the HMAC.
        /// </summary>
        const int BUFSIZE = 64 * 1024;

        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        KeySet _keySet = null;
        /// <summary>
        /// Data key shared by encryptions that get no caller-supplied key; guarded by lock(this)
        /// together with _encryptCount and replaced by ResetSymmetricKey.
        /// </summary>
        byte[] _symmetricKey = null;
        int _encryptCount = 0;
        CryptoKey _cryptoKey = null;
        CryptoKey _stretchedCryptoKey = null;

        #region -- encrypted data header -- 

        /// <summary>
        /// Size of the prefix in front of the ciphertext, in the order Encrypt writes it: the
        /// 4-byte magic, the HMAC digest, the master IV and the encrypted data-IV-and-key block.
        /// </summary>
        public static int EncryptedBlobHeaderLength
        {
            get
            {
                return 4 + ArqConstants.SHA256_DIGEST_LEN + ArqConstants.AES_256_IV_LENGTH + ArqConstants.ENCRYPTED_DATA_IV_AND_SYMMETRIC_KEY_LEN;
            }
        }
        /// <summary>
        /// Returns true only when the first four bytes decode as the UTF-8 magic that Encrypt
        /// writes; arrays shorter than four bytes, or a decoding exception, give false.
        /// </summary>
        public static bool DataHasEncryptedBlobHeader(byte[] data)
        {
            if (data.Length >= 4)
            {
                try
                {
                    string header = Encoding.UTF8.GetString(data, 0, 4);
                    if (header.Equals("ARQO"))
                    {
                        return true;
                    }
                }
                catch (Exception e)
                {
                    log.Debug("failed to check encrypted-blob header: " + e.Message);
                }
            }
            return false;
        }
        #endregion

        /// <summary>
        /// Returns null when building either CryptoKey fails; error is handed through to
        /// CryptoKey.New.
        /// </summary>
        public static Encryptor New(KeySet theKeySet, ref FError error)
        {
            return new Encryptor().Init(theKeySet, ref error);

        }
        Encryptor()
        {
        }
        /// <summary>
        /// Seeds _symmetricKey and builds the two CryptoKeys used by the version 1 path. The raw
        /// encryption key is read as UTF-8 text; if that conversion throws, utf8Key stays null,
        /// both CryptoKeys stay null, and the Encryptor is still returned.
        /// </summary>
        Encryptor Init(KeySet theKeySet, ref FError error)
        {
            _keySet = theKeySet;

            ResetSymmetricKey();

            string utf8Key = null;
            try
            {
                utf8Key = Encoding.UTF8.GetString(theKeySet.EncryptionKey);
            }
            catch (Exception)
            {
            }
            if(utf8Key != null)
            {
                _cryptoKey = CryptoKey.New(utf8Key, ref error);
                if (_cryptoKey == null)
                {
                    return null;
                }
                _stretchedCryptoKey = CryptoKey.New(utf8Key, theKeySet.BlobIdSalt, ref error);
                if(_stretchedCryptoKey == null)
                {
                    return null;
                }
            }
            return this;
        }

        public string GetErrorDomain()
        {
            return "EncryptorErrorDomain";
        }


        public KeySet KeySet
        {
            get
            {
                return _keySet;
            }
        }

        public byte[] BlobIdSalt
        {
            get
            {
                return _keySet.BlobIdSalt;
            }
        }

        /// <summary>
        /// Encrypts the whole array and returns a fresh copy of the output, or null when the stream
        /// overload fails.
        /// </summary>
        public byte[] Encrypt(byte[] theInput, string blobDescription, bool theStretchEncryptionKey, ref FError error)
        {
            using (MemoryStream ins = new MemoryStream(theInput))
            {
                using (MemoryStream outs = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
                {
                    if (!Encrypt(ins, blobDescription, 0, theInput.Length, theStretchEncryptionKey, outs, ref error))
                    {
                        return null;
                    }
                    return outs.ToArray();
                }
            }
        }

        public bool Encrypt(MemoryStream stream, string blobDescription, long offset, long length, bool theStretchEncryptionKey,
            MemoryStream theOutBuffer, ref FError error)
        {
            // Null for both the master IV and the data IV-and-key makes the full overload generate
            // them itself.
            return Encrypt(stream, blobDescription, offset, length, theStretchEncryptionKey, null, null, theOutBuffer, ref error);
        }
        /// <summary>
        /// Clears theOutBuffer and fills it with the encrypted form of length bytes of stream
        /// starting at offset. A supplied theDataIVAndSymmetricKey must hold the data IV followed
        /// by the symmetric key, and a supplied theMasterIV must hold at least one IV length of
        /// bytes.
        /// </summary>
        public bool Encrypt(MemoryStream stream, string blobDescription, long offset, long length, bool theStretchEncryptionKey,
            byte[] theMasterIV, byte[] theDataIVAndSymmetricKey,
            MemoryStream theOutBuffer, ref FError error)
        {
            Streams.SetLengthAndPositionToZero(theOutBuffer);

            bool ret = false;
            if (_keySet.EncryptionVersion == 1)
            {
                if (theStretchEncryptionKey)
                {
                    ret = _stretchedCryptoKey.Encrypt(stream, blobDescription, offset, length, theOutBuffer, ref error);
                }
                else
                {
                    ret = _cryptoKey.Encrypt(stream, blobDescription, offset, length, theOutBuffer, ref error);
                }
            }
            else
            {
                byte[] iv = null;
                byte[] ivBuf = new byte[ArqConstants.AES_256_IV_LENGTH];
                byte[] symmetricKeyBuf = new byte[ArqConstants.AES_256_KEY_LENGTH];
                // A caller-supplied block is split into its IV part and its key part; iv then
                // refers to the caller's array itself.
                if (theDataIVAndSymmetricKey != null)
                {
                    iv = theDataIVAndSymmetricKey;
                    Buffer.BlockCopy(iv, 0, ivBuf, 0, ArqConstants.AES_256_IV_LENGTH);
                    Buffer.BlockCopy(theDataIVAndSymmetricKey, ArqConstants.AES_256_IV_LENGTH, symmetricKeyBuf, 0, ArqConstants.AES_256_KEY_LENGTH);
                }
                else
                {
                    // Otherwise the IV is random for each call, while the key comes from the
                    // shared _symmetricKey.
                    iv = new byte[ArqConstants.AES_256_IV_LENGTH + ArqConstants.AES_256_KEY_LENGTH];
                    using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
                    {
                        rng.GetBytes(ivBuf);
                    }
                    Buffer.BlockCopy(ivBuf, 0, iv, 0, ArqConstants.AES_256_IV_LENGTH);
                    // The copy and the counter update share one lock, so each call gets a whole
                    // key and the count stays exact. From a fresh key, calls 1 to 257 copy it; on
                    // call 257 the counter reaches 257, exceeds 256, and the key is replaced. Each
                    // key therefore serves 257 encryptions.
                    lock (this)
                    {
                        Buffer.BlockCopy(_symmetricKey, 0, symmetricKeyBuf, 0, ArqConstants.AES_256_KEY_LENGTH);
                        ++_encryptCount;
                        if (_encryptCount > 256)
                        {
                            ResetSymmetricKey();
                            _encryptCount = 0;
                        }
                    }
                }
                try
                {
                    // Ciphertext goes after room reserved for the header, because the header holds
                    // an HMAC over that ciphertext and can only be filled in afterwards.
                    theOutBuffer.Position = 4 + ArqConstants.SHA256_DIGEST_LEN + ArqConstants.AES_256_IV_LENGTH + ArqConstants.ENCRYPTED_DATA_IV_AND_SYMMETRIC_KEY_LEN;
                }
                catch (Exception e)
                {
                    error = new FError(GetErrorDomain(), -1, "failed to set theOutBuffer's position to HEADER_LEN + SHA256_DIGEST_LEN + IV_LEN + ENCRYPTED_DATA_IV_AND_SYMMETRIC_KEY_LEN: " + e.Message);
                    return false;
                }

                bool ok = AesCBC256.EncryptStream(symmetricKeyBuf, ivBuf, stream, blobDescription, offset, length,
                    theOutBuffer, "encrypted memory stream", GetErrorDomain(), ref error);
                if (!ok)
                {
                    return false;
                }

                byte[] masterIV = null;
                if (theMasterIV != null)
                {
                    masterIV = theMasterIV;
                }
                else
                {
                    masterIV = new byte[ArqConstants.AES_256_IV_LENGTH];
                    using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) 
                    {
                        rng.GetBytes(masterIV);
                    }
                }
                // Completes the plaintext block as data IV followed by symmetric key; for a
                // caller-supplied block this writes back the same key bytes it was read from.
                Buffer.BlockCopy(symmetricKeyBuf, 0, iv, ArqConstants.AES_256_IV_LENGTH, ArqConstants.AES_256_KEY_LENGTH);
                if (!AesCBC256.Encrypt(_keySet.EncryptionKey, masterIV, iv, 0, ArqConstants.AES_256_IV_LENGTH + ArqConstants.AES_256_KEY_LENGTH, out byte[] encryptedKeys,
                    GetErrorDomain(), ref error))
                {
                    return false;
                }
                // The header has a fixed size, so the encrypted block must exactly fill its
                // reserved slot; any other length would shift it against the ciphertext already
                // written after it.
                if (encryptedKeys.Length != ArqConstants.ENCRYPTED_DATA_IV_AND_SYMMETRIC_KEY_LEN)
                {
                    error = new FError(GetErrorDomain(), -1, "unexpected encrypted metadata length " + encryptedKeys.Length);
                    return false;
                }

                byte[] sha256;
                using (HMACSHA256 hmac = new HMACSHA256(_keySet.HmacKey))
                {
                    if (!hmac.CanTransformMultipleBlocks)
                    {
                        error = new FError(GetErrorDomain(), -1, "HMACSHA256 alg can't transform multiple blocks");
                        return false;
                    }

                    // The HMAC covers the master IV, then the encrypted keys, then the ciphertext,
                    // in that order.
                    hmac.TransformBlock(masterIV, 0, ArqConstants.AES_256_IV_LENGTH, masterIV, 0);
                    hmac.TransformBlock(encryptedKeys, 0, encryptedKeys.Length, encryptedKeys, 0);

                    byte[] bufToHmac = new byte[BUFSIZE];

                    theOutBuffer.Position = 4 + ArqConstants.SHA256_DIGEST_LEN + ArqConstants.AES_256_IV_LENGTH + ArqConstants.ENCRYPTED_DATA_IV_AND_SYMMETRIC_KEY_LEN;
                    // Reads the ciphertext back in BUFSIZE chunks, and a short read is the last
                    // one and finishes the hash. When the length is an exact multiple of BUFSIZE,
                    // the last full chunk goes through TransformBlock and the following zero-byte
                    // read finishes it. For 150,000 bytes the reads are 65,536, then 65,536, then
                    // a final 18,928.
                    for (; ; )
                    {
                        int bytesRead = theOutBuffer.Read(bufToHmac, 0, BUFSIZE);
                        if (bytesRead == 0)
                        {
                            hmac.TransformFinalBlock(bufToHmac, 0, 0);
                            break;
                        }
                        else if (bytesRead < BUFSIZE)
                        {
                            hmac.TransformFinalBlock(bufToHmac, 0, bytesRead);
                            break;
                        }
                        else
                        {
                            hmac.TransformBlock(bufToHmac, 0, bytesRead, bufToHmac, 0);
                        }
                    }
                    sha256 = hmac.Hash;
                }

                // The header now overwrites exactly the reserved prefix, leaving the ciphertext
                // after it untouched.
                theOutBuffer.Position = 0;
                byte[] magicBytes = Encoding.UTF8.GetBytes("ARQO");
                theOutBuffer.Write(magicBytes, 0, 4);
                theOutBuffer.Write(sha256, 0, ArqConstants.SHA256_DIGEST_LEN);
                theOutBuffer.Write(masterIV, 0, ArqConstants.AES_256_IV_LENGTH);
                theOutBuffer.Write(encryptedKeys, 0, encryptedKeys.Length);
                ret = true;

            }
            return ret;
        }

        /// <summary>
        /// Fills the shared data key with fresh random bytes of AES-256 key length. Callers hold
        /// lock(this), except Init, which runs before the object is returned to anyone.
        /// </summary>
        void ResetSymmetricKey()
        {
            _symmetricKey = Bytes.CreateRandomByteArray(ArqConstants.AES_256_KEY_LENGTH);
        }
    }
}
