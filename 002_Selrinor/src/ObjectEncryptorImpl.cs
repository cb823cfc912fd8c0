/*
 * Encrypts and decrypts objects held in memory streams. It handles a V1 format and a V2 format
 * whose master IV and data IV and key the caller passes in. Most calls read the input range from
 * offset through offset plus length and write the result into theOutBuffer. A failure is described
 * in the ref FError argument.
 */
using System.IO;

namespace Selrinor
{
    public interface ObjectEncryptorImpl
    {
        bool EncryptV1DataIntoBuffer(MemoryStream stream, string streamDescription, long offset, long length, MemoryStream theOutBuffer, ref FError error);
        bool WriteV2EncryptedObjectFromDataIntoBuffer(MemoryStream stream, string streamDescription, long offset, long length, byte[] theMasterIV, byte[] theDataIVAndSymmetricKey, MemoryStream theOutBuffer, ref FError error);
        byte[] GetSHA1HashForV2Data(MemoryStream stream, long offset, long length);
        bool DecryptObjectIntoBuffer(MemoryStream theInBuffer, string streamDescription, long offset, long length, MemoryStream theOutBuffer, ref FError error);
        bool DecryptObjectIntoBuffer(MemoryStream theInBuffer, string streamDescription, long offset, long length, bool theStretchEncryptionKey, MemoryStream theOutBuffer, ref FError error);
        /// <summary>
        /// Recovers the V2 master IV and data IV and key from an encrypted object header.
        /// </summary>
        bool GetMasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(MemoryStream theEncryptedObjectHeader, ref byte[] outMasterIV, ref byte[] outDataIVAndSymmetricKey, ref FError error);
    }
}
