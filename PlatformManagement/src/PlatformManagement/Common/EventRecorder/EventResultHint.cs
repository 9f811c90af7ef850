/*
 * The outcome an action reports: not known, succeeded or failed.
 */
namespace PlatformManagement.Common.EventRecorder
{
    public enum EventResultHint
    {
        Unknown,
        Success,
        Fail
    }
}
