/*
 * Gives a SipChannel to the WeakChannelResource base constructor as its target.
 */
using VoiceElements.Interface;
using VoiceElements.Common;

namespace VoiceElements.Client
    {
    internal class WeakSipChannel : WeakChannelResource
        {
        public WeakSipChannel(SipChannel target) : base(target) { }
        }
    }
