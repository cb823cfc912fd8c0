/*
 * Describes where one stored blob lives and how it was stored: a path, a byte range within that
 * path, whether it sits in a pack, and how it was encrypted and compressed. It converts that
 * description between three forms: a binary stream (New reads it, WriteToStream writes it), a JSON
 * object (the JObject constructor reads it, ToJSON writes it), and a short label from ToString.
 * Each reader and writer pair must share the same field order or key set. Properties have private
 * setters and are set only in the constructors, and equality compares every field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Selrinor;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;

namespace Selrinor
{
    public class BlobLoc
    {
        public string BlobIdentifier { get; private set; }

        public bool IsPacked { get; private set; }

        public bool IsLargePack { get; private set; }

        public string RelativePath { get; private set; }

        public UInt64 Offset { get; private set; }

        public UInt64 Length { get; private set; }

        public Boolean StretchEncryptionKey { get; private set; }

        public CompressionType CompressionType { get; private set; }

        /// <summary>
        /// Stores the values as given, with no checks.
        /// </summary>
        public BlobLoc(string theBlobIdentifier, Boolean theIsPacked, Boolean theIsLargePack, string theRelativePath, UInt64 theOffset, UInt64 theLength, Boolean theStretchEncryptionKey, CompressionType theCompressionType)
        {
            this.BlobIdentifier = theBlobIdentifier;
            this.IsPacked = theIsPacked;
            this.IsLargePack = theIsLargePack;
            this.RelativePath = theRelativePath;
            this.Offset = theOffset;
            this.Length = theLength;
            this.StretchEncryptionKey = theStretchEncryptionKey;
            this.CompressionType = theCompressionType;
        }

        /// <summary>
        /// Reads the same keys that ToJSON writes. Every key except isLargePack is indexed
        /// directly, so the object must contain it. isLargePack goes through JObjects.BoolValue
        /// instead. compressionType is held as an integer and cast back to the enum with no range
        /// check.
        /// </summary>
        public BlobLoc(JObject theJSON)
        {
            this.BlobIdentifier = theJSON["blobIdentifier"].Value<string>();
            this.IsPacked = theJSON["isPacked"].Value<Boolean>();
            this.IsLargePack = JObjects.BoolValue(theJSON, "isLargePack");
            this.RelativePath = theJSON["relativePath"].Value<string>();
            this.Offset = theJSON["offset"].Value<UInt64>();
            this.Length = theJSON["length"].Value<UInt64>();
            this.StretchEncryptionKey = theJSON["stretchEncryptionKey"].Value<Boolean>();
            this.CompressionType = (CompressionType)(theJSON["compressionType"].Value<int>());
        }

        /// <summary>
        /// Reads the binary form field by field from the stream's current position. At the first
        /// failed read it returns null with error set, and the stream is left partly consumed.
        /// </summary>
        public static BlobLoc New(Stream stream, uint theTreeVersion, ref FError error)
        {

            string relativePath = null;
            bool isPacked = false;
            bool isLargePack = false;
            string blobIdentifier = null;
            ulong offset = 0;
            ulong length = 0;
            bool stretchEncryptionKey = false;
            uint compressionType = 0;
            // The first string read is passed to the constructor as the blob identifier, and the
            // second string (read below) is passed as the relative path. This matches the order in
            // which WriteToStream writes them.
            if (!StringIO.Read(ref relativePath, stream, ref error)
               || !BooleanIO.Read(ref isPacked, stream, ref error))
            {
                return null;
            }
            // The isLargePack flag is present only from tree version 2 onward. With version 1 the
            // field after isPacked is read directly as the second string, and isLargePack stays
            // false.
            if (theTreeVersion >= 2)
            {
                if (!BooleanIO.Read(ref isLargePack, stream, ref error))
                {
                    return null;
                }
            }
            if (!StringIO.Read(ref blobIdentifier, stream, ref error)
               || !IntegerIO.ReadUInt64(ref offset, stream, ref error)
               || !IntegerIO.ReadUInt64(ref length, stream, ref error)
               || !BooleanIO.Read(ref stretchEncryptionKey, stream, ref error)
               || !IntegerIO.ReadUInt32(ref compressionType, stream, ref error))
            {
                return null;
            }

            // The raw uint is cast to CompressionType without validation.
            return new BlobLoc(relativePath, isPacked, isLargePack, blobIdentifier, offset, length, stretchEncryptionKey, (CompressionType)compressionType);
        }

        /// <summary>
        /// Keys mirror the JSON constructor. compressionType is written as an int so that it
        /// round-trips through the int read there.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {

            return new Dictionary<string, object> {
                { "blobIdentifier", this.BlobIdentifier },
                { "isPacked", this.IsPacked },
                { "isLargePack", this.IsLargePack },
                { "relativePath", this.RelativePath },
                { "offset", this.Offset },
                { "length", this.Length },
                { "stretchEncryptionKey", this.StretchEncryptionKey },
                { "compressionType", (int)this.CompressionType }
            };
        }

        /// <summary>
        /// Always writes IsLargePack, so the output matches the layout New reads when
        /// theTreeVersion is 2 or more. Any exception from the writers is logged and turned into an
        /// FError, and the method returns false.
        /// </summary>
        public bool WriteToStream(MemoryStream stream, ref FError error)
        {
            try
            {
                StringIO.Write(this.BlobIdentifier, stream);
                BooleanIO.Write(this.IsPacked, stream);
                BooleanIO.Write(this.IsLargePack, stream);
                StringIO.Write(this.RelativePath, stream);
                IntegerIO.WriteUInt64(this.Offset, stream);
                IntegerIO.WriteUInt64(this.Length, stream);
                BooleanIO.Write(this.StretchEncryptionKey, stream);
                IntegerIO.WriteUInt32((uint)this.CompressionType, stream);
            }
            catch (Exception e)
            {
                BlobLoc.log.Debug(e.ToString());
                error = new FError(this.GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns true only when all eight fields match.
        /// </summary>
        public override bool Equals(Object obj)
        {
            if (obj == null || !(obj is BlobLoc))
            {
                return false;
            }
            BlobLoc other = obj as BlobLoc;
            if (!this.BlobIdentifier.Equals(other.BlobIdentifier)
                || this.IsPacked != other.IsPacked
                || this.IsLargePack != other.IsLargePack
                || !this.RelativePath.Equals(other.RelativePath)
                || this.Offset != other.Offset
                || this.Length != other.Length
                || this.StretchEncryptionKey != other.StretchEncryptionKey
                || !this.CompressionType.Equals(other.CompressionType))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Only BlobIdentifier is hashed, which stays consistent with Equals because equal
        /// instances share it. Two locations of the same blob at different offsets hash alike but
        /// are not Equal.
        /// </summary>
        public override int GetHashCode()
        {
            return this.BlobIdentifier.GetHashCode();
        }

        /// <summary>
        /// Example: identifier "abc", path "/p", offset 100, length 250, packed gives "&lt;abc
        /// /p:100-350,packed&gt;". IsLargePack is checked first, so a large pack shows only
        /// ",largepacked".
        /// </summary>
        public override string ToString()
        {
            string packedS = "";
            if (this.IsLargePack)
            {
                packedS = ",largepacked";
            }
            else if (this.IsPacked)
            {
                packedS = ",packed";
            }
            return "<" + BlobIdentifier + " " + this.RelativePath + ":" + this.Offset.ToString() + "-" + (this.Offset + this.Length).ToString() + packedS + ">";
        }

        #region internal
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string GetErrorDomain()
        {
            return "BlobLocErrorDomain";
        }
        #endregion
    }
}
