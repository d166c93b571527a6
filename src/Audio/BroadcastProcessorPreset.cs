/*
 * Five named sound presets, numbered 0 to 4 in declaration order.
 */
namespace Elnotia.Audio
{
    public enum BroadcastProcessorPreset
    {
        WarmFmRadio,
        ClubPunchBass,
        CrispTalkRadio,
        LateNightSmooth,
        PristineDigital
    }
}
