/*
 * Renders the station cards and registers them by card id through AddStationCardBodies. The cards
 * cover profile editing, encoding, level meters and mic control, the station list and network
 * access. Some bodies host child components (ProfileEditorCard, StreamControlCard,
 * MicControlCard), and the rest build rows from the Ui helpers and raw elements. Values are read
 * from ActiveStationConfig, ActiveMixer, MicService, StationManager and the current profile at
 * each render, and each control sends its change to a page handler.
 */
using Elnotia.Audio;
using Elnotia.Configuration;
using Elnotia.Encoding;
using Elnotia.UI.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Elnotia.UI.Pages;

public partial class Dashboard
{
    private void AddStationCardBodies(Dictionary<string, Action<RenderTreeBuilder>> bodies)
    {
        bodies["card-station-settings"] = StationSettingsCardBody;
        bodies["card-encoding"] = EncodingCardBody;
        bodies["card-vu-talk"] = VuTalkCardBody;
        bodies["card-station-manager"] = StationManagerCardBody;
        bodies["card-network-access"] = NetworkAccessCardBody;
    }

    private void StationSettingsCardBody(RenderTreeBuilder b)
    {
        b.OpenComponent<ProfileEditorCard>(0);
        // The callback uses this page as its receiver, so choosing a profile in the child runs
        // SwitchToProfile and then re-renders the dashboard.
        b.AddAttribute(1, nameof(ProfileEditorCard.ProfileSelected), EventCallback.Factory.Create<string>(this, SwitchToProfile));
        b.CloseComponent();
    }

    private void EncodingCardBody(RenderTreeBuilder b)
    {
        b.OpenComponent<StreamControlCard>(0);
        b.CloseComponent();
        // format is read once and drives both the format select and the bitrate list, so the
        // bitrate options match the format shown in the same render.
        var format = ActiveStationConfig.AudioFormat;
        UiRow(b, r =>
        {
            UiText(r, "Format");
            UiSelect(r, format, Enum.GetNames<AudioFormat>(), SetFormat);
            UiText(r, "Bitrate");
            // 0 is labelled Lossless and every other value as kbps, e.g. 320 shows "320 kbps".
            // Option values are the numbers as text, which the setter parses back.
            UiSelect(r, ActiveStationConfig.Bitrate.ToString(),
                GetBitratesForFormat(format).Select(k => (k.ToString(), k == 0 ? "Lossless" : $"{k} kbps")),
                v => SetBitrate(int.Parse(v)));
        });
        UiRow(b, r =>
        {
            // Text that does not parse leaves CustomBitrateInput unchanged; the value is only held
            // here until the Apply button runs ApplyCustomBitrate.
            UiInput(r, CustomBitrateInput.ToString(), v => CustomBitrateInput = int.TryParse(v, out var k) ? k : CustomBitrateInput, "kbps", "number");
            UiButton(r, "Apply custom bitrate", ApplyCustomBitrate);
        });
    }

    private void VuTalkCardBody(RenderTreeBuilder b)
    {
        // StationMeter opens its regions at sequence numbers 10 to 12, which keeps them clear of
        // the 3 used by MicControlCard.
        StationMeter(b, 0, "L", ActiveMixer.LeftLevel);
        StationMeter(b, 1, "R", ActiveMixer.RightLevel);
        StationMeter(b, 2, "Mic", MicService.InputLevel);
        b.OpenComponent<MicControlCard>(3);
        b.CloseComponent();
        UiRow(b, r =>
        {
            // The options are the enum's own names, so Enum.Parse maps the selection back to a
            // MicControlMode.
            UiSelect(r, ActiveMixer.ControlMode.ToString(), Enum.GetNames<MicControlMode>(), v => SetMicControlMode(Enum.Parse<MicControlMode>(v)));
            // The raw button carries separate handlers: a click runs ToggleMicState, while
            // pressing and releasing go to OnMicButtonDown and OnMicButtonUp.
            r.OpenElement(0, "button");
            r.AddAttribute(1, "class", "elnotia-btn-secondary");
            r.AddAttribute(2, "style", "padding: 4px 10px; font-size: 11px; border-radius: 6px;" + (ActiveMixer.IsMicLive ? " background: #dc2626; color: #fff;" : ""));
            r.AddAttribute(3, "onclick", EventCallback.Factory.Create(this, ToggleMicState));
            r.AddAttribute(4, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, OnMicButtonDown));
            r.AddAttribute(5, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, OnMicButtonUp));
            // A press released off the button raises no mouseup here, so leaving it ends the press.
            r.AddAttribute(6, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, () => { if (ActiveMixer.PushToTalkActive || ActiveMixer.PushToMuteActive) OnMicButtonUp(); }));
            r.AddContent(7, ActiveMixer.IsMicLive ? "🔴 Mic on air" : "🎙 Mic off");
            r.CloseElement();
        });
        UiRow(b, r =>
        {
            UiCheck(r, "Hear myself", MicService.IsMonitoring, _ => ToggleHearMyself());
            UiCheck(r, "Mic test", MicService.IsMicTestMode, _ => ToggleMicTestMode());
        });
    }

    private void StationMeter(RenderTreeBuilder b, int region, string label, float level)
    {
        // Each meter has its own region, so its inner sequence numbers 0 to 8 can repeat across
        // meters without clashing in the diff.
        b.OpenRegion(10 + region);
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "display: flex; align-items: center; gap: 6px; color: #94a3b8;");
        b.OpenElement(2, "span");
        b.AddAttribute(3, "style", "width: 26px;");
        b.AddContent(4, label);
        b.CloseElement();
        b.OpenElement(5, "div");
        b.AddAttribute(6, "style", "flex: 1; height: 8px; background: #0d1117; border-radius: 4px; overflow: hidden;");
        b.OpenElement(7, "div");
        // The level is clamped to 0–1 and then truncated to a whole percent, e.g. 0.456 gives 45%,
        // 1.3 gives 100% and -0.2 gives 0%.
        b.AddAttribute(8, "style", $"height: 100%; width: {(int)(Math.Clamp(level, 0f, 1f) * 100)}%; background: #10b981;");
        b.CloseElement();
        b.CloseElement();
        b.CloseElement();
        b.CloseRegion();
    }

    private void StationManagerCardBody(RenderTreeBuilder b)
    {
        var stations = StationManager.GetAllStations();
        foreach (var station in stations)
        {
            var id = station.Config.Id;
            bool active = id == ActiveStationConfig.Id;
            // Each station row gets its own region because every iteration reuses the same
            // sequence numbers.
            b.OpenRegion(0);
            UiRow(b, r =>
            {
                UiText(r, $"{(station.IsLive ? "● " : "○ ")}{station.Config.Name} /{station.Config.MountPoint}{(station.Config.IsPrimary ? " ★" : "")} · {station.Hub.ActiveClientCount} listening",
                    "flex: 1;" + (active ? " font-weight: 700;" : " color: #94a3b8;"));
                UiButton(r, station.IsLive ? "Stop" : "Go live", () => ToggleStationBroadcast(id));
                UiButton(r, "Switch", () => SelectStation(id), disabled: active);
                // Make primary and Remove are both disabled for the primary station, so the
                // primary can never be removed from here.
                UiButton(r, "Make primary", () => SetSelectedAsRootStation(id), disabled: station.Config.IsPrimary);
                UiButton(r, "Remove", () => RemoveStation(id), disabled: station.Config.IsPrimary);
            }, "padding: 4px 6px; background: #0d1117; border-radius: 6px;");
            b.CloseRegion();
        }
        UiRow(b, r =>
        {
            UiInput(r, ActiveStationConfig.Name, v => { ActiveStationConfig.Name = v; SaveStationSettings(); }, "Station name");
            // Name and mount save on every change. The mount is trimmed of spaces and then of
            // leading and trailing slashes, e.g. " /live/ " becomes "live".
            UiInput(r, ActiveStationConfig.MountPoint, v => { ActiveStationConfig.MountPoint = v.Trim().Trim('/'); SaveStationSettings(); }, "mount");
            UiSelect(r, ActiveStationConfig.SourceType.ToString(), Enum.GetNames<AudioSourceType>(), v => OnStationSourceTypeChanged(new ChangeEventArgs { Value = v }));
        });
        UiButton(b, "+ Add station", AddNewStationQuick);
    }

    private void NetworkAccessCardBody(RenderTreeBuilder b)
    {
        var profile = ProfileManager.CurrentProfile;
        var shareUrl = GetStationWebUrl(GetEffectivePublicBaseUrl());
        // The stream URL is built from the share URL, so both follow GetEffectivePublicBaseUrl.
        var streamUrl = GetStationStreamUrl(shareUrl);
        UiRow(b, r =>
        {
            UiText(r, "Share", "color: #94a3b8;");
            UiText(r, shareUrl, "flex: 1; font-family: monospace;");
            // The two Copy buttons share CopiedUrlTarget, and only the one whose name matches
            // shows ✓ Copied.
            UiButton(r, CopiedUrlTarget == "Share" ? "✓ Copied" : "Copy", () => CopyUrl(shareUrl, "Share"));
        });
        UiRow(b, r =>
        {
            UiText(r, "Stream", "color: #94a3b8;");
            UiText(r, streamUrl, "flex: 1; font-family: monospace;");
            UiButton(r, CopiedUrlTarget == "Stream" ? "✓ Copied" : "Copy", () => CopyUrl(streamUrl, "Stream"));
        });
        UiRow(b, r =>
        {
            UiText(r, $"LAN {GetLocalNetworkUrl()} · Public IP {NetworkDiscovery.PublicIp} · UPnP {(NetworkDiscovery.IsUpnpMapped ? "mapped" : "not mapped")}", "flex: 1; color: #94a3b8;");
            UiButton(r, "↻ Refresh", RefreshNetworkStatus);
        });
        UiRow(b, r =>
        {
            // Each check discards its new value and calls a toggle handler, which flips the
            // profile setting.
            UiCheck(r, "Network access", profile.EnableNetworkAccess, _ => ToggleNetworkAccess());
            UiCheck(r, "Local network only", profile.RestrictToLocalNetwork, _ => ToggleRestrictToLocalNetwork());
            UiCheck(r, "UPnP port forwarding", profile.EnableUpnpPortForwarding, _ => ToggleUpnpPortForwarding());
            UiCheck(r, "HTTPS", profile.UseHttps, _ => ToggleUseHttps());
            UiCheck(r, "Reverse proxy", profile.UseReverseProxy, _ => ToggleUseReverseProxy());
        });
        UiRow(b, r =>
        {
            UiInput(r, profile.CustomPublicUrl, v => OnCustomPublicUrlChanged(new ChangeEventArgs { Value = v }), "Custom public URL");
            UiButton(r, "Clear", ClearCustomPublicUrl);
        });
        UiRow(b, r =>
        {
            UiText(r, "Mount /", "color: #94a3b8;");
            UiInput(r, GetNormalizedMount(), v => OnStreamMountPointChanged(new ChangeEventArgs { Value = v }), "stream");
            UiButton(r, "stream", () => SetPresetMount("stream"));
            UiButton(r, "live", () => SetPresetMount("live"));
        });
        UiRow(b, r =>
        {
            UiText(r, "Port", "color: #94a3b8;");
            // Text that does not parse keeps the previous port; the 8000 and 8080 presets go
            // through SetPresetPort instead of this input.
            UiInput(r, CustomPortInput.ToString(), v => CustomPortInput = int.TryParse(v, out var p) ? p : CustomPortInput, "port", "number");
            UiButton(r, "Apply port", ApplyServerPort);
            UiButton(r, "8000", () => SetPresetPort(8000));
            UiButton(r, "8080", () => SetPresetPort(8080));
        });
        // The status line appears only when PortChangeStatusMessage is non-empty, in green on
        // success and red otherwise.
        if (!string.IsNullOrEmpty(PortChangeStatusMessage))
            UiText(b, PortChangeStatusMessage, PortChangeSuccess ? "color: #10b981;" : "color: #ef4444;");
    }
}
