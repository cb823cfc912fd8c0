namespace Selrinor {
    public class SimpleDTD : DataTransferDelegate {
        public SimpleDTD(OpDelegate theOD, HTTPThrottle theThrottle) {
            _opDelegate = theOD;
            _httpThrottle = theThrottle;
        }

        public HTTPThrottle DataTransferDelegateHTTPThrottle() {
            return _httpThrottle;
        }

        public void DataTransferDidCompleteWithError(FError theError) {
            // No-op.
        }

        public void DataTransferDidRestart() {
            // No-op.
        }

        public bool DataTransferDidUploadBytes(long theCount, ref FError error) {
            return _opDelegate.OpShouldContinue(ref error);
        }

        public bool DataTransferShouldContinue(ref FError error) {
            return _opDelegate.OpShouldContinue(ref error);
        }

        OpDelegate _opDelegate;
        HTTPThrottle _httpThrottle;
    }
}
