/*
 * Lists two dial modes; Queued, being value 0, is the default.
 */
namespace VoiceElements.Client
{
    public enum DialMode
    {
        Queued,
        Direct
    }
}
