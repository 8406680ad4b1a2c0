/*
 * Names four dial outcomes; Successful is 0, so it is the default.
 */
namespace VoiceElements.Client
{
    public enum DialReturnType
    {
        Successful,
        Expired,
        ConditionNotMet,
        Cancelled
    }
}
