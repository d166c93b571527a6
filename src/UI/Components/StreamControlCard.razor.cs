/*
 * Renders a card for choosing an application from the enumerated windows and for starting or
 * stopping an audio pipeline for that application's process. StartStream starts the HTTP server on
 * the current profile's port, then the capture for the selected process id. It then hands
 * Capture.AudioStream to the transcoder and Transcoder.OutputStream to the hub, so each stage
 * reads the stream of the one started before it. IsLive gates the controls: the selector and
 * Refresh lock while live, Start needs a chosen process, and Stop works only while live.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Elnotia.Audio;
using Elnotia.Configuration;
using Elnotia.Encoding;
using Elnotia.Server;
using Elnotia.Windows;

namespace Elnotia.UI.Components;

/// <summary>
/// This card picks a window's process, then starts or stops the server, capture and transcoder for
/// it as a unit; what the transcoder encodes is served on the primary station's mount (its hub).
/// </summary>
public class StreamControlCard : ComponentBase
{
    [Inject]
    private IProfileManager ProfileManager { get; set; } = null!;

    [Inject]
    private MultiFormatTranscoder Transcoder { get; set; } = null!;

    [Inject]
    private ProcessLoopbackCapture Capture { get; set; } = null!;

    [Inject]
    private HttpStreamServer StreamServer { get; set; } = null!;

    [Inject]
    private BroadcastHub Hub { get; set; } = null!;

    /// <summary>
    /// Replaced as a whole by RefreshWindows; starting from an empty array keeps the option loop in
    /// BuildRenderTree from enumerating null.
    /// </summary>
    private IEnumerable<WindowInfo> Windows = Array.Empty<WindowInfo>();
    private readonly WindowEnumerator _enumerator = new();
    
    private bool IsLive = false;
    /// <summary>
    /// Zero means no process is chosen; it matches the placeholder option's value "0", and Start
    /// stays disabled while it holds.
    /// </summary>
    private uint SelectedProcessId = 0;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "elnotia-card");
        builder.AddMarkupContent(2, "<h4 style=\"color: white; margin-top: 0;\">Broadcast Status</h4>\n    \n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mb-3");
        builder.AddMarkupContent(5, "<label class=\"form-label\" style=\"color: #ccc;\">Target Application</label>\n        ");

        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "class", "form-select bg-dark text-white border-secondary");
        // Locking the selector while live keeps SelectedProcessId equal to the process whose
        // capture is running.
        builder.AddAttribute(8, "disabled", IsLive);
        builder.AddAttribute(9, "value", BindConverter.FormatValue<uint>(SelectedProcessId));
        // The binder parses the chosen option's value as a uint and assigns it; for example,
        // picking an option whose value is 1234 sets SelectedProcessId to 1234, and the next
        // render enables Start.
        builder.AddAttribute(10, "onchange",
            EventCallback.Factory.CreateBinder<uint>(this, value => SelectedProcessId = value, SelectedProcessId));
        // Marks the onchange binder as the updater of the "value" attribute, the pairing that
        // Blazor two-way binding uses.
        builder.SetUpdatesAttributeName("value");

        builder.OpenElement(11, "option");
        builder.AddAttribute(12, "value", "0");
        builder.AddContent(13, "(Select an application)");
        builder.CloseElement();

        // Every window reuses sequence numbers 14 to 19, because sequence numbers identify source
        // positions rather than loop iterations; with no key, options are matched by position when
        // the list changes.
        foreach (var window in Windows)
        {
            builder.OpenElement(14, "option");
            builder.AddAttribute(15, "value", window.ProcessId);
            builder.AddContent(16, window.Title);
            builder.AddContent(17, " (");
            builder.AddContent(18, window.ProcessName);
            builder.AddContent(19, ")");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(20, "\n        ");

        builder.OpenElement(21, "button");
        builder.AddAttribute(22, "class", "btn btn-sm btn-outline-secondary mt-2");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshWindows));
        builder.AddAttribute(24, "disabled", IsLive);
        builder.AddContent(25, "Refresh");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(26, "\n\n    ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "mb-3");

        builder.OpenElement(29, "p");
        builder.AddAttribute(30, "style", "color: #ccc; margin-bottom: 0;");
        builder.AddContent(31, "Status: ");
        builder.OpenElement(32, "strong");
        builder.AddAttribute(33, "style", "color: " + (IsLive ? "#ff4444" : "#44ff44"));
        builder.AddContent(34, IsLive ? "ON AIR" : "OFFLINE");
        builder.CloseElement();
        builder.CloseElement();

        // The link is built only while live, and the port is read from the current profile at
        // render time.
        if (IsLive)
        {
            var port = ProfileManager.CurrentProfile.Port;

            builder.OpenElement(35, "p");
            builder.AddAttribute(36, "style", "color: #ccc; margin-top: 5px; margin-bottom: 0; font-size: 0.9em;");
            builder.AddMarkupContent(37, "\n                Web UI: ");
            builder.OpenElement(38, "a");
            builder.AddAttribute(39, "href", "http://localhost:" + port.ToString());
            builder.AddAttribute(40, "target", "_blank");
            builder.AddAttribute(41, "style", "color: #00d2ff; text-decoration: none;");
            builder.AddContent(42, "http://localhost:");
            builder.AddContent(43, port);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(44, "\n    ");

        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "d-flex");

        builder.OpenElement(47, "button");
        builder.AddAttribute(48, "class", "elnotia-btn-primary w-100");
        builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartStream));
        // Start is enabled only when nothing is running and a real process, not the placeholder,
        // is selected.
        builder.AddAttribute(50, "disabled", IsLive || SelectedProcessId == 0);
        builder.AddContent(51, "Start Stream");
        builder.CloseElement();

        builder.AddMarkupContent(52, "\n        ");

        builder.OpenElement(53, "button");
        builder.AddAttribute(54, "class", "btn btn-danger");
        builder.AddAttribute(55, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StopStream));
        builder.AddAttribute(56, "disabled", !IsLive);
        builder.AddContent(57, "Stop Stream");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Fills the selector once at initialization; after that, the list changes only when Refresh is
    /// clicked.
    /// </summary>
    protected override void OnInitialized()
    {
        RefreshWindows();
    }

    private void RefreshWindows()
    {
        Windows = _enumerator.GetActiveWindows();
    }

    private void StartStream()
    {
        // The pipeline starts in data order: the server and the capture come first, so the
        // capture's stream exists to pass to the transcoder, and the transcoder's output then goes
        // to the hub.
        IsLive = true;
        StreamServer.Start(ProfileManager.CurrentProfile.Port);
        Capture.StartCapture(SelectedProcessId);
        Transcoder.StartTranscoding(Capture.AudioStream);
        Hub.StartBroadcasting(Transcoder.OutputStream);
    }

    private void StopStream()
    {
        // Clearing IsLive re-enables the selector and Refresh and disables Stop on the render
        // after this handler.
        IsLive = false;
        // Shutdown runs in a different order from startup. The server stops, then the hub, the
        // transcoder and the capture that feeds it.
        StreamServer.Stop();
        Hub.StopBroadcasting();
        Transcoder.StopTranscoding();
        Capture.StopCapture();
    }

}
