/*
 * Lists five success criteria; HumanDetected, as value 0, is the default.
 */
namespace VoiceElements.Client
{
    public enum SuccessCriteria
    {
        HumanDetected,
        MachineDetected,
        DTMF,
        Connected,
        HumanOrMachineDetected
    }
}
