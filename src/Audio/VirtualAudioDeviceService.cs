/*
 * Virtual cables are found by matching the friendly names from
 * ProcessLoopbackCapture.GetRenderDevices, which returns an empty list when enumeration fails, so
 * a lookup then reports nothing found. The default device is read through a new MMDeviceEnumerator
 * for each call. Setting the default device goes through the COM interface declared at the end of
 * the class. Shell launches first check the OS, and they turn errors into a console line and a
 * false result instead of throwing.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace Elnotia.Audio;

/// <summary>
/// Finds virtual audio cables among the render devices, reads and sets the default playback
/// device and opens the Windows sound settings. Off Windows it finds nothing and does nothing.
/// </summary>
public class VirtualAudioDeviceService
{
    /// <summary>
    /// Lower-case fragments matched as case-insensitive substrings, so any render device whose name
    /// contains one of them, such as "Virtual Speakers", counts as virtual.
    /// </summary>
    private static readonly string[] VirtualNames = { "cable", "vb-audio", "voicemeeter", "virtual" };

    /// <summary>
    /// Narrower than IsVirtualDeviceInstalled: the name must contain "CABLE Input", in any case.
    /// </summary>
    public bool IsVbCableInstalled(out string? deviceId, out string? deviceName) =>
        FindRenderDevice(name => name.Contains("CABLE Input", StringComparison.OrdinalIgnoreCase), out deviceId, out deviceName);

    /// <summary>
    /// The first matching device in enumeration order is the one returned.
    /// </summary>
    public bool IsVirtualDeviceInstalled(out string? deviceId, out string? deviceName) =>
        FindRenderDevice(name => VirtualNames.Any(v => name.Contains(v, StringComparison.OrdinalIgnoreCase)), out deviceId, out deviceName);

    /// <summary>
    /// Null when there is no default device or the enumeration fails.
    /// </summary>
    public string? GetDefaultPlaybackDeviceId() => DefaultPlaybackDevice()?.ID;

    public string? GetDefaultPlaybackDeviceName() => DefaultPlaybackDevice()?.FriendlyName;

    /// <summary>
    /// The driver comes from VB-Audio's own installer: this opens its download page. The result is
    /// (success, message, device id).
    /// </summary>
    public Task<(bool Success, string Message, string? DeviceId)> InstallVirtualCableAsync()
    {
        // An installed cable is reported as success before the OS check.
        if (IsVbCableInstalled(out var id, out var name))
            return Task.FromResult((true, $"{name} is already installed.", id));
        if (!OperatingSystem.IsWindows())
            return Task.FromResult((false, "The virtual audio cable needs Windows.", (string?)null));
        // Success stays false even when the page opens, because nothing is installed yet; only the
        // message tells the two cases apart.
        return Task.FromResult(OpenShell("https://vb-audio.com/Cable/")
            ? (false, "Run the VB-CABLE installer from the page that opened, then try again.", (string?)null)
            : (false, "Could not open the VB-CABLE download page.", (string?)null));
    }

    /// <summary>
    /// OpenShell's result is discarded, so a failure shows only in the console log.
    /// </summary>
    public void OpenAppVolumeSettings() => OpenShell("ms-settings:apps-volume");

    /// <summary>
    /// Makes the device the default for every role through Windows' PolicyConfig COM object.
    /// </summary>
    public void SetDefaultPlaybackDevice(string deviceId)
    {
        try
        {
            // Activation by CLSID throws off Windows or when the class is not registered; the
            // catch below handles both cases.
            var config = (IPolicyConfig)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("870af99c-171d-4f9e-af0d-e63df40c2bc9"))!)!;
            // Roles 0, 1 and 2 are the Core Audio roles Console, Multimedia and Communications. A
            // failing HRESULT throws, so the roles after it keep their old default.
            for (int role = 0; role < 3; role++)
                Marshal.ThrowExceptionForHR(config.SetDefaultEndpoint(deviceId, role));
        }
        catch (Exception ex)
        {
            // Errors are logged and not passed to the caller, who cannot tell whether the change
            // worked.
            Console.WriteLine($"[VirtualAudioDeviceService] Cannot set default device: {ex.Message}");
        }
    }

    private static MMDevice? DefaultPlaybackDevice()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            // Multimedia role; ProcessLoopbackCapture uses the Console role when it picks its
            // default device.
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VirtualAudioDeviceService] No playback device: {ex.Message}");
            return null;
        }
    }

    private static bool FindRenderDevice(Func<string, bool> match, out string? deviceId, out string? deviceName)
    {
        // For a value tuple, FirstOrDefault gives (null, null) when nothing matches, so a null Id
        // means not found.
        var device = ProcessLoopbackCapture.GetRenderDevices().FirstOrDefault(d => match(d.Name));
        deviceId = device.Id;
        deviceName = device.Name;
        return device.Id != null;
    }

    private static bool OpenShell(string target)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            // UseShellExecute lets a web address or an ms-settings: URI open in its registered
            // handler instead of being started as an executable.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VirtualAudioDeviceService] Cannot open {target}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The Guid is the interface id; the methods must appear in vtable order, so the placeholder
    /// slots below must never be called.
    /// </summary>
    [ComImport, Guid("f8679f50-850a-41cf-9c72-430f290290c8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPolicyConfig
    {
        // Slots before SetDefaultEndpoint, kept only for the vtable order.
        void GetMixFormat(); void GetDeviceFormat(); void ResetDeviceFormat(); void SetDeviceFormat();
        void GetProcessingPeriod(); void SetProcessingPeriod(); void GetShareMode(); void SetShareMode();
        void GetPropertyValue(); void SetPropertyValue();
        /// <summary>
        /// PreserveSig returns the HRESULT as an int instead of throwing, and
        /// SetDefaultPlaybackDevice turns it into an exception itself.
        /// </summary>
        [PreserveSig] int SetDefaultEndpoint([MarshalAs(UnmanagedType.LPWStr)] string deviceId, int role);
    }
}
