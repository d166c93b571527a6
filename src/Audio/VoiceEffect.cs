/*
 * Effects that VoiceChangerProcessor applies; None leaves the buffer untouched.
 */
namespace Elnotia.Audio;

public enum VoiceEffect
{
    None,
    Robot,
    Telephone,
    Echo
}
