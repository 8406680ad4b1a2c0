/*
 * Typed wrappers whose constructors each accept only their matching resource type and pass it to
 * the WeakClientObject base; defining TRACE keeps the conditional Trace.WriteLine call compiled
 * in.
 */
#define TRACE
using System.Diagnostics;

namespace VoiceElements.Client
{
    class WeakRoutableResource : WeakClientObject
    {
        public WeakRoutableResource(RoutableResource target): base(target)
        {
        }
    }

    class WeakChannelResource : WeakRoutableResource
    {
        public WeakChannelResource(ChannelResource target) : base(target)
        { }

        /// <summary>
        /// The finalizer runs whenever the garbage collector reclaims this wrapper, at no
        /// predictable time, and only logs that fact.
        /// </summary>
        ~WeakChannelResource()
        {
            Trace.WriteLine("WeakChannelResource cleaned up");
        }
    }
    class WeakWebRtcChannel : WeakChannelResource
    {
        public WeakWebRtcChannel(WebRtcChannel target) : base(target)
        { }
    }
}
