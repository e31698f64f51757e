/*
 * Lets an operation ask whether to continue and report status changes.
 */
namespace Selrinor
{
    public interface OpDelegate
    {
        bool OpShouldContinue(ref FError error);

        void OpStatusMessageDidChange(object theObject, string theStatusMessage, long theObjectCount);
    }
}
