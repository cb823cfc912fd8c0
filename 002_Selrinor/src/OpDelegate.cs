/*
 * Lets an operation ask whether to continue and report status messages with an object count.
 */
namespace Selrinor
{
    public interface OpDelegate
    {
        bool OpShouldContinue(ref FError error);
        void OpStatusMessageDidChange(object theObject, string theStatusMessage, long theObjectCount);
    }
}
