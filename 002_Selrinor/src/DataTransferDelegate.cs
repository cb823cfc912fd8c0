/*
 * Callback contract that a data transfer consults for throttling, continuation and upload
 * progress, and notifies on restart and completion.
 */
namespace Selrinor
{
    public interface DataTransferDelegate
    {
        HTTPThrottle DataTransferDelegateHTTPThrottle();
        bool DataTransferShouldContinue(ref FError error);
        bool DataTransferDidUploadBytes(long theCount, ref FError error);
        void DataTransferDidRestart();
        void DataTransferDidCompleteWithError(FError theError);
    }
}
