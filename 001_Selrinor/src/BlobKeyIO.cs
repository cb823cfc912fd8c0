/*
 * Writes a BlobKey as a fixed sequence: sha1 string, stretch flag, storage type as UInt32, archive
 * id, archive size as UInt64, and uploaded date. It reads that sequence back, with older tree
 * versions carrying fewer fields. Both directions report failure through a bool and an FError ref,
 * stopping at the first field that fails, and the MemoryStream overload turns that failure into an
 * exception. A null key writes default values, including a null sha1; on read, a null sha1 yields
 * a null key.
 */
using System;
using System.IO;

namespace Selrinor
{
    /// <summary>
    /// Serializes and deserializes BlobKey objects.
    /// </summary>
    public class BlobKeyIO
    {
        public static void Write(BlobKey blobKey, MemoryStream stream)
        {
            FError error = null;
            if (!Write(blobKey, stream as Stream, ref error))
            {
                // The ?. keeps the message buildable when error was left null.
                throw new Exception("error writing to memory stream: " + error?.ToString());
            }
        }

        public static bool Write(BlobKey blobKey, Stream stream, ref FError error)
        {
            string sha1 = null;
            bool stretchEncryptionKey = false;
            UInt32 storageType = 0;
            string archiveId = null;
            ulong archiveSize = 0;
            DateTime? archiveUploadedDate = null;
            if (blobKey != null)
            {
                sha1 = blobKey.SHA1;
                stretchEncryptionKey = blobKey.StretchEncryptionKey;
                storageType = (uint)blobKey.StorageType;
                archiveId = blobKey.ArchiveId;
                archiveSize = blobKey.ArchiveSize;
                archiveUploadedDate = blobKey.ArchiveUploadedDate;
            }
            // Fields are written in the order Read expects; && stops at the first failing write,
            // so the stream may hold a partial record when false is returned.
            return StringIO.Write(sha1, stream, ref error)
                && BooleanIO.Write(stretchEncryptionKey, stream, ref error)
                && IntegerIO.WriteUInt32(storageType, stream, ref error)
                && StringIO.Write(archiveId, stream, ref error)
                && IntegerIO.WriteUInt64(archiveSize, stream, ref error)
                && DateIO.Write(archiveUploadedDate, stream, ref error);
        }

        public static bool Read(ref BlobKey blobKey, Stream theStream, int theTreeVersion, BlobKeyCompressionType theCompressionType, ref FError error)
        {
            string sha1 = null;
            bool stretchEncryptionKey = false;
            Arq5StorageType storageType = Arq5StorageType.S3;
            string archiveId = null;
            ulong archiveSize = 0;
            DateTime? archiveUploadedDate = null;
            if (!StringIO.Read(ref sha1, theStream, ref error))
            {
                return false;
            }
            // The tree version decides which fields exist: the stretch flag from version 14, and
            // the storage type, archive id, size and upload date from 17. Version 16, for example,
            // reads sha1 and the flag and keeps S3, null, 0 and null for the rest. Write always
            // emits every field, which is the version 17 layout.
            if (theTreeVersion >= 14)
            {
                if (!BooleanIO.Read(ref stretchEncryptionKey, theStream, ref error))
                {
                    return false;
                }
            }
            if (theTreeVersion >= 17)
            {
                uint storageTypeValue = 0;
                if (!IntegerIO.ReadUInt32(ref storageTypeValue, theStream, ref error)
                    || !StringIO.Read(ref archiveId, theStream, ref error)
                    || !IntegerIO.ReadUInt64(ref archiveSize, theStream, ref error)
                    || !DateIO.Read(ref archiveUploadedDate, theStream, ref error))
                {
                    return false;
                }
                storageType = (Arq5StorageType)storageTypeValue;
            }
            if (sha1 == null)
            {
                blobKey = null;
            }
            else
            {
                // The compression type is not in the stream and comes from the caller; a null from
                // BlobKey.New makes the read fail.
                blobKey = BlobKey.New(storageType, archiveId, archiveSize, archiveUploadedDate, sha1, stretchEncryptionKey, theCompressionType, ref error);
                if (blobKey == null)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
