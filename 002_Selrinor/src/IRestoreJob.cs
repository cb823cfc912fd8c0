/*
 * Minimal restore-job contract that can ask the job to stop and return its collected errors.
 */
using System.Collections.Generic;

namespace Selrinor
{
    public interface IRestoreJob
    {
        void RequestStop();
        List<FError> Errors();
    }
}
