/*
 * Callbacks through which a transfer checks whether to continue, reports uploaded bytes, restarts
 * and completion, and gets its throttle.
 */
namespace Selrinor
{
    public interface DataTransferDelegate
    {
        bool DataTransferShouldContinue(ref FError error);
        bool DataTransferDidUploadBytes(long theCount, ref FError error);
        void DataTransferDidRestart();
        void DataTransferDidCompleteWithError(FError theError);

        HTTPThrottle DataTransferDelegateHTTPThrottle();
    }
}
