/*
 * Carries event data: ConferenceChangedEventArgs holds the Conference passed to its constructor
 * behind a read-only property, and DigitEventArgs adds no members to EventArgs.
 */
using System;

namespace VoiceElements.Client
{
    public class ConferenceChangedEventArgs : EventArgs
    {
        private Conference m_Conference;

        public Conference Conference
        {
            get
            {
                return m_Conference;
            }
        }

        public ConferenceChangedEventArgs(Conference conference)
        {
            m_Conference = conference;
        }
    }

    public class DigitEventArgs : EventArgs
    {
    }
}
