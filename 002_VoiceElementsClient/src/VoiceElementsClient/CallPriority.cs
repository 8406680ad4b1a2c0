/*
 * Defines three priority levels; Low is 0 and High is 2 by default.
 */
namespace VoiceElements.Client
{
    public enum CallPriority
    {
        Low,
        Normal,
        High
    }
}
