/*
 * Checks that the services cope with a machine that has no sound devices or windows. The device
 * and window lists come back empty, and starting microphone and loopback capture with empty, zero
 * or made-up device arguments yields no audio and a zero input level.
 */
using Elnotia.Audio;
using Elnotia.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class DeviceTests
{
    [Fact]
    public void WithoutSoundDevicesListsAreEmptyAndCaptureStaysIdle()
    {
        using var home = new TestHome();
        using var services = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var mic = services.GetRequiredService<MicrophoneCaptureService>();
        var capture = services.GetRequiredService<ProcessLoopbackCapture>();

        Assert.Empty(mic.GetDevices());
        Assert.Empty(ProcessLoopbackCapture.GetRenderDevices());
        Assert.Empty(new WindowEnumerator().GetActiveWindows());

        mic.IsMonitoring = true;
        mic.StartCapture("");
        capture.StartCapture(0);
        capture.StartCapture(1234, "some-device");
        // Gives any capture thread time to produce data before the streams are checked for
        // emptiness.
        Thread.Sleep(300);
        Assert.False(mic.MicrophoneStream.TryRead(out _));
        Assert.False(capture.AudioStream.TryRead(out _));
        Assert.Equal(0f, mic.InputLevel);
    }
}
