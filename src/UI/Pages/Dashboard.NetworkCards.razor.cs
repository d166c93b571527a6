/*
 * Renders three network cards: an encoder rack for each station, a listener inspector, and a panel
 * for relays and the green room. AddNetworkCardBodies stores them under their card keys in the
 * caller's dictionary. The first two cards go through StationManager's stations and read each
 * one's config, hub and live state on every render. The relay card reads RelayService's streams,
 * the mixer's relay volume and the dashboard's green-room messages. It sends input to dashboard
 * fields and handlers.
 */
using Elnotia.Encoding;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Elnotia.UI.Pages;

public partial class Dashboard
{
    private const string NetMutedStyle = "color: #94a3b8; font-size: 11px;";
    private const string NetPanelStyle = "background: #0d1117; border-radius: 8px; padding: 6px 8px;";

    private void AddNetworkCardBodies(Dictionary<string, Action<RenderTreeBuilder>> bodies)
    {
        bodies["card-multi-encoder"] = MultiEncoderCardBody;
        bodies["card-listener-inspector"] = ListenerInspectorCardBody;
        bodies["card-stream-relay"] = StreamRelayCardBody;
    }

    /// <summary>
    /// One rack row per station: its mount, encoder format and bitrate (used at its next start),
    /// listeners and on-air toggle.
    /// </summary>
    private void MultiEncoderCardBody(RenderTreeBuilder b)
    {
        // Each station gets its own region, so the sequence numbers inside repeat safely from one
        // station to the next.
        foreach (var station in StationManager.GetAllStations())
        {
            var config = station.Config;
            b.OpenRegion(0);
            UiRow(b, r =>
            {
                UiText(r, $"{config.Name} /{config.MountPoint}", "flex: 1; font-weight: 600;");
                // A format pick is written to the config and saved at once; the bitrate list below
                // is rebuilt from the new format on the next render.
                UiSelect(r, config.AudioFormat, Enum.GetNames<AudioFormat>(), v => { config.AudioFormat = v; SaveStationSettings(); });
                // Bitrate choices come from the current format, with 0 labelled Lossless; the
                // chosen option's string is parsed back into an int before saving.
                UiSelect(r, config.Bitrate.ToString(), GetBitratesForFormat(config.AudioFormat).Select(k => (k.ToString(), k == 0 ? "Lossless" : $"{k} kbps")),
                    v => { config.Bitrate = int.Parse(v); SaveStationSettings(); });
                UiText(r, $"{station.Hub.ActiveClientCount} listening", NetMutedStyle);
                // Both the label and the red style follow IsLive, so the toggle's look always
                // matches the station's broadcast state.
                UiButton(r, station.IsLive ? "● ON AIR" : "OFF", () => ToggleStationBroadcast(config.Id),
                    station.IsLive ? "color: #ef4444; font-weight: 700;" : "");
            }, NetPanelStyle);
            b.CloseRegion();
        }
    }

    private void ListenerInspectorCardBody(RenderTreeBuilder b)
    {
        UiRow(b, r =>
        {
            UiText(r, $"{ListenerCount} connected", "font-size: 16px; font-weight: 700;");
            UiText(r, $"Peak {_peakListenerCount}", NetMutedStyle);
        });
        foreach (var station in StationManager.GetAllStations())
        {
            b.OpenRegion(0);
            UiRow(b, r =>
            {
                UiText(r, $"{station.Config.Name} /{station.Config.MountPoint}", "flex: 1;");
                // A station that is not live shows "off air" instead of its client count.
                UiText(r, station.IsLive ? $"{station.Hub.ActiveClientCount} listening" : "off air", NetMutedStyle);
            }, NetPanelStyle);
            // One row per live connection: its address and how long it has been connected.
            foreach (var (address, connectedAt) in station.Hub.Listeners.OrderBy(l => l.ConnectedAt))
                UiRow(b, r =>
                {
                    // Hours come from TotalHours and are not wrapped at 24. For example, 3725
                    // seconds shows as 1:02:05 and a 26-hour connection as 26:00:00.
                    var connected = DateTime.UtcNow - connectedAt;
                    UiText(r, address, "flex: 1; font-family: monospace;");
                    UiText(r, $@"{(int)connected.TotalHours}:{connected:mm\:ss}", NetMutedStyle);
                });
            b.CloseRegion();
        }
    }

    private void StreamRelayCardBody(RenderTreeBuilder b)
    {
        // The alert row appears only while the message is non-empty; its ✕ sets it to an empty
        // string, which hides the row on the next render.
        if (!string.IsNullOrEmpty(_relayAlertMessage))
            UiRow(b, r =>
            {
                UiText(r, _relayAlertMessage, "flex: 1; color: #f59e0b;");
                UiButton(r, "✕", () => _relayAlertMessage = "");
            });

        UiRow(b, r =>
        {
            UiInput(r, _newRelayUrl, v => _newRelayUrl = v, "http://host:port/mount", id: "relayUrlInput");
            UiInput(r, _newRelayName, v => _newRelayName = v, "DJ / stream name", id: "relayNameInput");
        });
        UiRow(b, r =>
        {
            UiText(r, "Fade-in s", NetMutedStyle);
            // Input that does not parse keeps the previous fade-in, and negative values are
            // clamped to 0, so "-3" becomes 0.
            UiInput(r, _newRelayFadeIn.ToString(), v => _newRelayFadeIn = int.TryParse(v, out var s) ? Math.Max(0, s) : _newRelayFadeIn, type: "number");
            UiInput(r, _newRelayPasscode, v => _newRelayPasscode = v, "their green-room passcode", id: "relayPasscodeInput");
            UiButton(r, "+ Add Relay", AddNewRelayStream, id: "addRelayBtn");
        });

        // This container uses sequence numbers 0–3 and the green-room list below continues with
        // 4–7, so sibling frames in this body stay distinct.
        b.OpenElement(0, "div");
        b.AddAttribute(1, "id", "relayStreams");
        b.AddAttribute(2, "style", "display: flex; flex-direction: column; gap: 4px;");
        foreach (var stream in RelayService.Streams)
        {
            b.OpenRegion(3);
            UiRow(b, r =>
            {
                // The On box sets the stream's IsEnabled directly, with no save call.
                UiCheck(r, "On", stream.IsEnabled, on => stream.IsEnabled = on);
                UiText(r, stream.EffectiveDjName, "font-weight: 600;");
                UiText(r, stream.StreamUrl, NetMutedStyle + " flex: 1; overflow-wrap: anywhere;");
                UiText(r, stream.Status, stream.IsConnected ? "color: #22c55e; font-weight: 700;" : NetMutedStyle);
            }, NetPanelStyle);
            b.CloseRegion();
        }
        b.CloseElement();
        UiRow(b, r =>
        {
            UiText(r, "Relay volume", NetMutedStyle);
            // The slider runs from 0 to 1 in steps of 0.05 and is cast to float for the mixer; the
            // label shows the value as a whole percentage, so 0.35 reads as 35.
            UiRange(r, ActiveMixer.RelayVolume, 0, 1, 0.05, v => ActiveMixer.RelayVolume = (float)v);
            UiText(r, $"{ActiveMixer.RelayVolume:P0}", NetMutedStyle);
        });

        UiText(b, "Green Room", "font-weight: 700; margin-top: 6px;");
        UiRow(b, r =>
        {
            UiText(r, "Passcode", NetMutedStyle);
            UiInput(r, ProfileManager.CurrentProfile.GreenRoomPasscode, v => OnGreenRoomPasscodeChanged(new ChangeEventArgs { Value = v }), id: "greenRoomPasscodeInput");
            UiButton(r, "Generate", GenerateRandomGreenRoomPasscode);
        });
        UiRow(b, r =>
        {
            UiText(r, GetGreenRoomInviteUrl(), NetMutedStyle + " flex: 1; overflow-wrap: anywhere;");
            // The label reads "✓ Copied!" only while CopiedUrlTarget is "greenroom".
            UiButton(r, CopiedUrlTarget == "greenroom" ? "✓ Copied!" : "Copy Invite", CopyGreenRoomInviteUrl);
            UiButton(r, "Open Host Green Room", OpenHostGreenRoomInBrowser);
        });
        b.OpenElement(4, "div");
        b.AddAttribute(5, "id", "greenRoomMessages");
        b.AddAttribute(6, "style", NetPanelStyle + " max-height: 180px; overflow-y: auto;");
        foreach (var msg in _greenRoomMessages)
        {
            b.OpenRegion(7);
            UiRow(b, r =>
            {
                UiText(r, msg.Timestamp.ToLocalTime().ToString("HH:mm"), NetMutedStyle);
                // Senders with no colour are drawn in light grey.
                UiText(r, msg.Sender + ":", $"font-weight: 700; color: {msg.Color ?? "#e2e8f0"};");
                UiText(r, msg.Text);
            });
            b.CloseRegion();
        }
        b.CloseElement();
        UiRow(b, r =>
        {
            UiInput(r, _newGreenRoomChatText, v => _newGreenRoomChatText = v, "Message the green room", id: "greenRoomInput");
            UiButton(r, "Send", SendGreenRoomMessage, id: "greenRoomSendBtn");
        });
    }
}
