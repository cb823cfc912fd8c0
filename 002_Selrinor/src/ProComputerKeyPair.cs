/*
 * Manages the single RSA key pair stored in computerkeys.json in the application support
 * directory. NewWithRandomKeyPair generates a 4096-bit key, writes both PEM forms to that file and
 * returns the pair. Existing rebuilds the key from the saved private PEM. The resulting RSA object
 * serves PublicKeyPEM, Decrypt and the RSA property.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor
{
    public class ProComputerKeyPair
    {
        /// <summary>
        /// Holds the private key. It is set only by CreateKeyPair or Load, before a factory returns
        /// the object.
        /// </summary>
        private RSA _rsa;

        /// <summary>
        /// Returns null if generation or saving fails, so a returned pair always has its key on
        /// disk.
        /// </summary>
        public static ProComputerKeyPair NewWithRandomKeyPair(ref FError error)
        {
            ProComputerKeyPair keyPair = new ProComputerKeyPair();
            if (!keyPair.CreateKeyPair(ref error))
            {
                return null;
            }
            if (!keyPair.Save(ref error))
            {
                return null;
            }
            return keyPair;
        }

        /// <summary>
        /// Returns null with error set when the file is missing, unreadable or lacks a usable
        /// private key.
        /// </summary>
        public static ProComputerKeyPair Existing(ref FError error)
        {
            ProComputerKeyPair keyPair = new ProComputerKeyPair();
            if (!keyPair.Load(ref error))
            {
                return null;
            }
            return keyPair;
        }

        public string GetErrorDomain()
        {
            return "ProComputerKeyPairErrorDomain";
        }

        /// <summary>
        /// Exposes the same RSA instance this object uses, not a copy.
        /// </summary>
        public RSA RSA
        {
            get { return _rsa; }
        }

        public string PublicKeyPEM(ref FError error)
        {
            return RSAKeys.PublicKeyPEM(_rsa, ref error);
        }

        /// <summary>
        /// Uses OAEP padding with SHA-1, so only ciphertext made with the matching public key and
        /// that padding decrypts. Failures return null with error set.
        /// </summary>
        public byte[] Decrypt(byte[] theCiphertext, ref FError error)
        {
            try
            {
                return _rsa.Decrypt(theCiphertext, RSAEncryptionPadding.OaepSHA1);
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, "failed to decrypt: " + e.Message);
                return null;
            }
        }

        private ProComputerKeyPair()
        {
        }

        private bool CreateKeyPair(ref FError error)
        {
            try
            {
                // A 4096-bit key takes noticeable time to generate, and construction failures are
                // caught and turned into an FError.
                _rsa = new RSACryptoServiceProvider(4096);
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }

        private bool Save(ref FError error)
        {
            // Both PEM forms are made before anything is written, so a failure leaves the existing
            // file untouched.
            string publicKeyPEM = RSAKeys.PublicKeyPEM(_rsa, ref error);
            if (publicKeyPEM == null)
            {
                return false;
            }
            string privateKeyPEM = RSAKeys.PrivateKeyPEM(_rsa, ref error);
            if (privateKeyPEM == null)
            {
                return false;
            }

            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("privateKeyPEM", privateKeyPEM);
            dict.Add("publicKeyPEM", publicKeyPEM);
            byte[] data = JSONSerialization.DataWithObject(dict, ref error);
            if (data == null)
            {
                return false;
            }

            // The path is fixed, so a new key pair replaces any pair saved earlier.
            string path = GetPath();
            if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(
                Strings.GetStringByDeletingLastPathComponent(path), data, "ProComputerKeyPair",
                path, ref error))
            {
                return false;
            }
            return true;
        }

        private bool Load(ref FError error)
        {
            using (MemoryStream bos = new MemoryStream())
            {
                if (!FileManager.SharedFileManager.GetContentsOfFile(GetPath(), bos, ref error))
                {
                    return false;
                }
                JObject jsonObject = JSONSerialization.JObjectWithData(bos.ToArray(), ref error);
                if (jsonObject == null)
                {
                    return false;
                }
                // Only the private PEM is read, because the public key comes from the same RSA
                // object. The publicKeyPEM entry is not read back.
                string privateKeyPEM = JObjects.StringValue(jsonObject, "privateKeyPEM");
                if (privateKeyPEM == null)
                {
                    error = new FError(GetErrorDomain(), -1, "missing privateKeyPEM in " + GetPath());
                    return false;
                }
                _rsa = RSAKeys.PrivateKeyFromPEM(privateKeyPEM, ref error);
                if (_rsa == null)
                {
                    return false;
                }
            }
            return true;
        }

        private string GetPath()
        {
            return FenneDorConstants.Shared.ApplicationSupportDir + "/computerkeys.json";
        }
    }
}
