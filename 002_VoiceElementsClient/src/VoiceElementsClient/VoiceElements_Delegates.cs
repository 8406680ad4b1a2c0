/*
 * Declares the handler signatures for call progress, connection, fax, queue, conference and
 * message events. Most public delegates take a sender plus an args object; ConferenceChanged is
 * the exception, and the three internal ones pass a call object or nothing.
 */
namespace VoiceElements.Client
{
    /*****************************
     * 
     *   Delegates 
     * 
     *****************************/

    public delegate void CallProgressEvent(object sender, CallProgressEventArgs e);
    public delegate void ChallengeEvent(object sender, ChallengeEventArgs e);
    /// <summary>
    /// Handlers receive only the args, with no sender parameter.
    /// </summary>
    public delegate void ConferenceChanged(ConferenceChangedEventArgs ccea);
    public delegate void ConnectionLost(object sender, ConnectionLostEventArgs e);
    public delegate void ConnectionRestored(object sender, ConnectionRestoredEventArgs e);
    public delegate void CustomMessageEvent(object sender, CustomMessageEventArgs e);
    public delegate void DialComplete(object sender, DialCompleteEventArgs e);
    public delegate void Digit(object sender, DigitEventArgs e);
    public delegate void Disconnected(object sender, DisconnectedEventArgs e);
    public delegate void FaxStatus(object sender, FaxStatusEventArgs e);
    public delegate void MessageRequest(object sender, MessageRequestEventArgs e);
    public delegate void NewCall(object sender, NewCallEventArgs e);
    /// <summary>
    /// Passes the SingleCall itself rather than event args; being internal, code outside this
    /// assembly cannot declare handlers of this type.
    /// </summary>
    internal delegate void OnDialComplete(SingleCall singleCall);
    /// <summary>
    /// Takes no arguments, so handlers get no data with the notification.
    /// </summary>
    internal delegate void OnQueueStop();
    public delegate void PortStateChange(object sender, PortStateChangeEventArgs e);
    public delegate void QosEvent(object sender, QosEventArgs e);
    public delegate void QueueHigh(object sender, QueueHighEventArgs queueHighEventArgs);
    public delegate void QueueLow(object sender, QueueLowEventArgs queueLowEventArgs);
    public delegate void SessionStatsData(object sender, SessionStatsEventArgs e);
    /// <summary>
    /// Like OnDialComplete, hands over the SimultaneousCall object directly instead of event args.
    /// </summary>
    internal delegate void SimultaneousCallComplete(SimultaneousCall simultaneousCall);
}
