/*
 * A unit of restore work that processes itself and reports the bytes and files it handled.
 */
namespace Selrinor
{
    public interface RestoreItem
    {
        void Process(RestoreJob theRestoreJob, BufferSet theBufferSet, DataTransferDelegate theDTD);
        long BytesProcessed();
        long FilesProcessed();
    }
}
