namespace Elnotia.Audio
{
    /// <summary>
    /// PushToTalk: the mic is off until held or latched. PushToMute: the mic is on until held or toggled off.
    /// </summary>
    public enum MicControlMode
    {
        PushToTalk,
        PushToMute
    }
}
