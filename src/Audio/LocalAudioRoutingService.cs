using NAudio.CoreAudioApi;

namespace Elnotia.Audio;

/// <summary>
/// Unmutes application audio sessions on the render devices (WASAPI session volumes). Without a
/// sound device there is nothing to unmute.
/// </summary>
public class LocalAudioRoutingService
{
    public void UnmuteAllSessions()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                var sessions = device.AudioSessionManager.Sessions;
                for (int i = 0; i < sessions.Count; i++)
                {
                    if (sessions[i].SimpleAudioVolume.Mute) sessions[i].SimpleAudioVolume.Mute = false;
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LocalAudioRoutingService] Sessions unavailable: {ex.Message}");
        }
    }

    /// <summary>
    /// Nothing records which sessions were muted for the stream (a crash may have left some
    /// muted), so restoring them means unmuting every session.
    /// </summary>
    public void RestoreAllMuted() => UnmuteAllSessions();
}
