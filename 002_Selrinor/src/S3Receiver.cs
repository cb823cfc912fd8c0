/*
 * Accepts one S3 object's metadata per call and reports problems through the ref error.
 */
namespace Selrinor
{
    public interface S3Receiver
    {
        bool ReceiveS3ObjectMetadata(S3ObjectMetadata md, ref FError error);
    }
}
