/*
 * Chooses whether playback stops, wraps around, or repeats one track.
 */
namespace Elnotia.Audio;

public enum LocalPlayerRepeatMode
{
    Off,
    All,
    One
}
