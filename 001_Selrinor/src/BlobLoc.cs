/*
 * Holds where a blob's bytes live: its identifier, whether it sits in a pack or a large pack, a
 * relative path, a byte offset and length, a key-stretching flag and a compression type. All of
 * these are set only inside the class. An instance is built from values, from a JObject, or from a
 * binary stream whose layout depends on the tree version. It converts back to a dictionary for
 * JSON and to the binary layout. Equality compares all eight fields, while the hash uses only the
 * identifier.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor
{
    public class BlobLoc
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string BlobIdentifier { get; private set; }
        public bool IsPacked { get; private set; }
        public bool IsLargePack { get; private set; }
        public string RelativePath { get; private set; }
        public ulong Offset { get; private set; }
        public ulong Length { get; private set; }
        public bool StretchEncryptionKey { get; private set; }
        public CompressionType CompressionType { get; private set; }

        public BlobLoc(string theBlobIdentifier, bool theIsPacked, bool theIsLargePack, string theRelativePath, ulong theOffset, ulong theLength, bool theStretchEncryptionKey, CompressionType theCompressionType)
        {
            BlobIdentifier = theBlobIdentifier;
            IsPacked = theIsPacked;
            IsLargePack = theIsLargePack;
            RelativePath = theRelativePath;
            Offset = theOffset;
            Length = theLength;
            StretchEncryptionKey = theStretchEncryptionKey;
            CompressionType = theCompressionType;
        }

        /// <summary>
        /// Reads the same key names that ToJSON writes, with the compression type as an integer;
        /// only isLargePack goes through the JObjects.BoolValue helper, and the rest are indexed
        /// directly.
        /// </summary>
        public BlobLoc(JObject theJSON)
        {
            BlobIdentifier = theJSON["blobIdentifier"].Value<string>();
            IsPacked = theJSON["isPacked"].Value<bool>();
            IsLargePack = JObjects.BoolValue(theJSON, "isLargePack");
            RelativePath = theJSON["relativePath"].Value<string>();
            Offset = theJSON["offset"].Value<ulong>();
            Length = theJSON["length"].Value<ulong>();
            StretchEncryptionKey = theJSON["stretchEncryptionKey"].Value<bool>();
            CompressionType = (CompressionType)theJSON["compressionType"].Value<int>();
        }

        /// <summary>
        /// Fields are read in the order WriteToStream writes them; isLargePack exists only from
        /// tree version 2 and stays false for older streams. The first failing read returns null,
        /// with error as set by that reader.
        /// </summary>
        public static BlobLoc New(Stream stream, uint theTreeVersion, ref FError error)
        {
            string blobIdentifier = null;
            bool isPacked = false;
            bool isLargePack = false;
            string relativePath = null;
            UInt64 offset = 0;
            UInt64 length = 0;
            bool stretchEncryptionKey = false;
            UInt32 encodedCompressionType = 0;

            if (!StringIO.Read(ref blobIdentifier, stream, ref error)
                || !BooleanIO.Read(ref isPacked, stream, ref error))
            {
                return null;
            }
            if (theTreeVersion >= 2)
            {
                if (!BooleanIO.Read(ref isLargePack, stream, ref error))
                {
                    return null;
                }
            }
            if (!StringIO.Read(ref relativePath, stream, ref error)
                || !IntegerIO.ReadUInt64(ref offset, stream, ref error)
                || !IntegerIO.ReadUInt64(ref length, stream, ref error)
                || !BooleanIO.Read(ref stretchEncryptionKey, stream, ref error)
                || !IntegerIO.ReadUInt32(ref encodedCompressionType, stream, ref error))
            {
                return null;
            }
            return new BlobLoc(blobIdentifier, isPacked, isLargePack, relativePath, offset, length, stretchEncryptionKey, (CompressionType)encodedCompressionType);
        }

        public Dictionary<string, object> ToJSON()
        {
            return new Dictionary<string, object>()
            {
                { "blobIdentifier", BlobIdentifier },
                { "isPacked", IsPacked },
                { "isLargePack", IsLargePack },
                { "relativePath", RelativePath },
                { "offset", Offset },
                { "length", Length },
                { "stretchEncryptionKey", StretchEncryptionKey },
                { "compressionType", (int)CompressionType }
            };
        }

        /// <summary>
        /// Always writes isLargePack, the version 2 layout. These overloads take no error argument,
        /// so any exception they raise becomes an FError with code -1 in the "BlobLocErrorDomain"
        /// domain.
        /// </summary>
        public bool WriteToStream(MemoryStream stream, ref FError error)
        {
            try
            {
                StringIO.Write(BlobIdentifier, stream);
                BooleanIO.Write(IsPacked, stream);
                BooleanIO.Write(IsLargePack, stream);
                StringIO.Write(RelativePath, stream);
                IntegerIO.WriteUInt64(Offset, stream);
                IntegerIO.WriteUInt64(Length, stream);
                BooleanIO.Write(StretchEncryptionKey, stream);
                IntegerIO.WriteUInt32((UInt32)CompressionType, stream);
            }
            catch (Exception ex)
            {
                log.Debug(ex.ToString());
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return false;
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if (!(obj is BlobLoc))
            {
                return false;
            }
            BlobLoc that = obj as BlobLoc;
            // Every field must match, including offset and length, so two locations of the same
            // blob at different places are unequal.
            if (!BlobIdentifier.Equals(that.BlobIdentifier)
                || IsPacked != that.IsPacked
                || IsLargePack != that.IsLargePack
                || !RelativePath.Equals(that.RelativePath)
                || Offset != that.Offset
                || Length != that.Length
                || StretchEncryptionKey != that.StretchEncryptionKey
                || !CompressionType.Equals(that.CompressionType))
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Hashing only the identifier keeps the hash contract, since equal objects share an
            // identifier; locations that differ only in other fields share a hash but still
            // compare unequal.
            return BlobIdentifier.GetHashCode();
        }

        public override string ToString()
        {
            string flags = "";
            if (IsLargePack)
            {
                flags = ",largepacked";
            }
            else if (IsPacked)
            {
                flags = ",packed";
            }
            // The range shows the start and the exclusive end: offset 100 and length 50 give
            // "100-150". When both flags are set, the large-pack flag is shown in place of the
            // packed flag.
            return "<" + BlobIdentifier + " " + RelativePath + ":" + Offset.ToString() + "-" + (Offset + Length).ToString() + flags + ">";
        }

        private string GetErrorDomain()
        {
            // Yields "BlobLocErrorDomain".
            return typeof(BlobLoc).Name + "ErrorDomain";
        }
    }
}
