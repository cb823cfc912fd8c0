/*
 * Callbacks a data transfer makes for throttling, continue checks, uploaded byte counts, restarts
 * and completion.
 */
namespace Selrinor {
	public interface DataTransferDelegate {
		HTTPThrottle DataTransferDelegateHTTPThrottle();
		bool DataTransferShouldContinue(ref FError error);
		bool DataTransferDidUploadBytes(long theCount, ref FError error);
		void DataTransferDidRestart();
		void DataTransferDidCompleteWithError(FError theError);
	}
}
