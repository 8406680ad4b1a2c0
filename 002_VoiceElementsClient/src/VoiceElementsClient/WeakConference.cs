/*
 * Weak registry entry that holds a Conference without keeping it alive.
 */
namespace VoiceElements.Client
{
    class WeakConference : WeakClientObject
    {
        public WeakConference(Conference target)
            : base(target)
        {
        }
    }
}
