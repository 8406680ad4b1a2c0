/*
 * Offers three dial types; Sequential, as value 0, is the default.
 */
namespace VoiceElements.Client
{
    using System;

    public enum DialType
    {
        Sequential,
        Simultaneous,
        Single
    }
}
