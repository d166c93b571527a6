/*
 * Renders a modal settings dialog by hand with RenderTreeBuilder, split into five tabs: the user
 * profile (UI scale, close mode, broadcast on launch), the AI settings held by BrainService
 * together with voice model downloads, update checks, the virtual audio driver, and a crash log
 * file. The parent controls visibility through IsOpen and IsOpenChanged, and every path that
 * closes the dialog goes through Close. Most inputs write straight into
 * ProfileManager.CurrentProfile or BrainService.Config and save at once, so there is no pending
 * state to commit or cancel. The two voice services raise status events, which the component turns
 * into re-renders from OnInitialized until Dispose.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Elnotia.Updates;
using Elnotia.Audio;
using Elnotia.Configuration;

namespace Elnotia.UI.Components;

/// <summary>
/// Implements IDisposable so the event subscriptions made in OnInitialized are removed when the
/// renderer disposes the component.
/// </summary>
public class AdminSettingsModal : ComponentBase, IDisposable
{
    /// <summary>
    /// Checked first in BuildRenderTree. When it is false the component emits no frames but stays
    /// alive, so ActiveTab, status messages and log text survive between openings.
    /// </summary>
    [Parameter] public bool IsOpen { get; set; }
    /// <summary>
    /// Raised with false by Close. This lets the parent bind IsOpen two-way, so its own copy also
    /// turns false instead of pushing true back in on its next render.
    /// </summary>
    [Parameter] public EventCallback<bool> IsOpenChanged { get; set; }
    /// <summary>
    /// Read only once, in OnInitialized. Changing it after the first render does not switch tabs,
    /// and a null or empty value keeps the "general" default.
    /// </summary>
    [Parameter] public string InitialTab { get; set; } = "general";
    /// <summary>
    /// Receives the clamped percentage after it has been written to the profile, not the raw slider
    /// or button value.
    /// </summary>
    [Parameter] public EventCallback<int> OnScaleChanged { get; set; }

    [Inject] private Microsoft.JSInterop.IJSRuntime JSRuntime { get; set; } = null!;
    /// <summary>
    /// The voice services provide the download state, models and status messages that RenderAiTab
    /// reads on every render; their OnStatusChanged events drive re-renders.
    /// </summary>
    [Inject] private KokoroVoiceService KokoroService { get; set; } = null!;
    [Inject] private PiperVoiceService PiperService { get; set; } = null!;
    [Inject] private AiDjBrainService BrainService { get; set; } = null!;
    [Inject] private VirtualAudioDeviceService VirtualDeviceService { get; set; } = null!;
    [Inject] private IUpdateService UpdateService { get; set; } = null!;
    [Inject] private IProfileManager ProfileManager { get; set; } = null!;

    /// <summary>
    /// Chooses which Render*Tab helper BuildRenderTree calls. A value that matches none of the five
    /// keys renders only the header, the tab strip and the footer, with no tab body.
    /// </summary>
    private string ActiveTab = "general";
    /// <summary>
    /// Shown in the Updates tab only when non-empty. Its colour depends on IsUpdateAvailable, not
    /// on whether the text reports an error.
    /// </summary>
    private string UpdateCheckMessage = "";
    /// <summary>
    /// True while CheckForUpdates awaits the service. It disables the check button and swaps the
    /// button label for a spinner.
    /// </summary>
    private bool IsCheckingUpdates;
    private bool IsUpdateAvailable;
    /// <summary>
    /// Holds the release found by the last check. It is cleared at the start of each check, so a
    /// failed check cannot keep showing an earlier download link.
    /// </summary>
    private UpdateResponse? AvailableUpdateInfo;
    /// <summary>
    /// Holds the last result of an audio-tab action; when it is empty the status box is not
    /// rendered.
    /// </summary>
    private string AudioStatusMessage = "";
    /// <summary>
    /// Placeholder text only: OnInitialized calls RefreshLogs before the first render and replaces
    /// it with file content or a status message.
    /// </summary>
    private string LogContent = "No crashes logged. System healthy.";
    /// <summary>
    /// Assigned only by SaveAiSettings. Once set, the confirmation span stays in the AI tab's save
    /// row for the rest of the component's life.
    /// </summary>
    private string _aiSaveStatus = "";

    /// <summary>
    /// Reads through to the update service on every access, so both the header and the up-to-date
    /// message show the service's current value.
    /// </summary>
    private string CurrentVersion => UpdateService.CurrentVersion;

    protected override void OnInitialized()
    {
        // Guards against a parent that passes an empty string, which would otherwise select no tab
        // and leave the body blank.
        if (!string.IsNullOrEmpty(InitialTab))
        {
            ActiveTab = InitialTab;
        }
        
        // The same handler is attached to both services, so a status change from either one
        // re-renders the whole modal, including progress bars for both engines.
        PiperService.OnStatusChanged += HandleVoiceStatusChanged;
        KokoroService.OnStatusChanged += HandleVoiceStatusChanged;
        
        // Loads the log synchronously during initialization, so the Logs tab has content on first
        // view without pressing Refresh.
        RefreshLogs();
    }

    private void HandleVoiceStatusChanged()
    {
        // InvokeAsync runs StateHasChanged on the renderer's synchronization context, which
        // StateHasChanged requires when the event arrives on another thread. The returned task is
        // discarded, so the handler returns to the service immediately.
        _ = InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Removes the same delegate added in OnInitialized; without this the services would keep a
        // reference to the disposed component and keep calling into it.
        PiperService.OnStatusChanged -= HandleVoiceStatusChanged;
        KokoroService.OnStatusChanged -= HandleVoiceStatusChanged;
    }

    private void SaveAiSettings()
    {
        // Persists the whole in-memory BrainService.Config. Individual fields were already saved
        // as they changed, so this mainly gives the user an explicit confirmation.
        BrainService.SaveConfig();
        _aiSaveStatus = "✓ AI and LLM settings saved to user profile.";
        // Requests a render so the confirmation span appears next to the save button.
        StateHasChanged();
    }

    private async Task Close()
    {
        // Save AI settings automatically on modal close
        BrainService.SaveConfig();
        // Clearing the local flag first means this component renders nothing on its next pass even
        // if the parent has not bound IsOpenChanged.
        IsOpen = false;
        // An EventCallback with no delegate assigned completes without effect, so Close works
        // whether or not the parent listens.
        await IsOpenChanged.InvokeAsync(false);
    }

    private async Task OnUiScaleInput(ChangeEventArgs e)
    {
        // Range inputs deliver their value as a string. A null or unparseable value is ignored
        // rather than resetting the scale.
        if (int.TryParse(e.Value?.ToString(), out int scale))
        {
            await SetUiScale(scale);
        }
    }

    private async Task SetUiScale(int scale)
    {
        // Keeps the value in the slider's 80–200 range for the preset buttons and any other caller
        // too. For example, 250 becomes 200, 50 becomes 80 and 125 stays 125.
        scale = Math.Clamp(scale, 80, 200);
        // The profile is saved on every call, and the slider calls this on each oninput event, so
        // a drag from 100 to 150 saves ten times, once per 5-point step.
        ProfileManager.CurrentProfile.UiScalePercentage = scale;
        ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        await OnScaleChanged.InvokeAsync(scale);
    }

    private void ToggleBroadcastOnOpen(ChangeEventArgs e)
    {
        // For a checkbox, ChangeEventArgs.Value carries a bool whose ToString is "True" or
        // "False", which bool.TryParse accepts. Any other value leaves the profile untouched and
        // unsaved.
        if (bool.TryParse(e.Value?.ToString(), out bool enabled))
        {
            ProfileManager.CurrentProfile.BroadcastOnOpen = enabled;
            ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
        }
    }

    private void SaveSettings()
    {
        // Saves the whole current profile. The close-mode dropdown calls it after mutating the
        // profile in place.
        ProfileManager.SaveProfile(ProfileManager.CurrentProfile);
    }

    private async Task CheckForUpdates()
    {
        // Resetting all four fields before the await shows the spinner and hides any previous
        // result and link while the check runs.
        IsCheckingUpdates = true;
        UpdateCheckMessage = "Checking for releases on GitHub...";
        IsUpdateAvailable = false;
        AvailableUpdateInfo = null;
        // Renders the reset state before the service call begins.
        StateHasChanged();

        try
        {
            // The result's Status decides which of the three message branches runs.
            var res = await UpdateService.CheckForUpdatesAsync(null);
            // Both conditions must hold. An UpdateAvailable result with null UpdateInfo falls
            // through to the last branch, so the link block cannot dereference missing info.
            if (res.Status == UpdateStatus.UpdateAvailable && res.UpdateInfo != null)
            {
                IsUpdateAvailable = true;
                AvailableUpdateInfo = res.UpdateInfo;
                UpdateCheckMessage = $"Update available: v{res.UpdateInfo.LatestVersion}";
            }
            else if (res.Status == UpdateStatus.NoUpdate)
            {
                UpdateCheckMessage = $"Elnotia is up to date (v{CurrentVersion}).";
            }
            else
            {
                // Covers every status other than the two above. When ErrorMessage is null the text
                // reads "Up to date" whatever the status value is.
                UpdateCheckMessage = $"Update check status: {res.ErrorMessage ?? "Up to date"}";
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the service become a message instead of escaping the click handler.
            // IsUpdateAvailable stays false from the reset, so the message is styled green.
            UpdateCheckMessage = $"Error checking updates: {ex.Message}";
        }
        finally
        {
            // finally re-enables the check button on success, on a handled failure and after the
            // catch block.
            IsCheckingUpdates = false;
            StateHasChanged();
        }
    }

    private async Task OneClickSetupAudio()
    {
        // Shown and rendered before the await, so the user sees activity while the install call is
        // running.
        AudioStatusMessage = "Checking driver status...";
        StateHasChanged();

        // The message returned by the service replaces the progress text, whatever the outcome of
        // the install.
        var (success, msg, path) = await VirtualDeviceService.InstallVirtualCableAsync();
        AudioStatusMessage = msg;
        StateHasChanged();
    }

    private void RestoreSpeakerOutput()
    {
        // A null or empty id is treated as no playback device and gets its own message instead of
        // a call to SetDefaultPlaybackDevice.
        var defaultRender = VirtualDeviceService.GetDefaultPlaybackDeviceId();
        if (!string.IsNullOrEmpty(defaultRender))
        {
            VirtualDeviceService.SetDefaultPlaybackDevice(defaultRender);
            // No explicit render call is needed here; the event callback that invoked this
            // synchronous method re-renders after it returns.
            AudioStatusMessage = "Restored Windows default playback output.";
        }
        else
        {
            AudioStatusMessage = "No playback device found.";
        }
    }

    private void OpenWindowsSoundMixer()
    {
        // Leaves AudioStatusMessage unchanged, so an earlier audio result stays on screen.
        VirtualDeviceService.OpenAppVolumeSettings();
    }

    /// <summary>
    /// Reads ~/.elnotia/crash.log. A missing file, an empty or whitespace-only file, and a read
    /// error each get their own message, so the panel never appears blank.
    /// </summary>
    private void RefreshLogs()
    {
        try
        {
            // Built under the user profile folder. ClearLogs builds the same path, and the two
            // must stay identical or Clear and Refresh would act on different files.
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "crash.log");
            if (File.Exists(logPath))
            {
                var content = File.ReadAllText(logPath);
                LogContent = string.IsNullOrWhiteSpace(content) ? "No crash events logged." : content;
            }
            else
            {
                LogContent = "No crash log file found. System healthy.";
            }
        }
        catch (Exception ex)
        {
            // Any read failure, such as a file locked by another process, ends up in the panel
            // text instead of propagating to the caller or the renderer.
            LogContent = $"Error reading log: {ex.Message}";
        }
    }

    private void ClearLogs()
    {
        try
        {
            var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "crash.log");
            // Deletes only when the file exists, so a missing file still reports "Logs cleared."
            // rather than an error.
            if (File.Exists(logPath))
            {
                File.Delete(logPath);
            }
            LogContent = "Logs cleared.";
        }
        catch (Exception ex)
        {
            // A failed delete leaves the file in place and shows the exception text in the panel.
            // A later Refresh still shows the old content.
            LogContent = $"Error clearing log: {ex.Message}";
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // A closed modal emits nothing at all, not even the backdrop, so no hidden element is left
        // to catch clicks.
        if (!IsOpen)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "elnotia-modal-backdrop");
        // Clicking the dimmed backdrop closes the dialog through Close, which also saves the AI
        // config.
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "elnotia-modal");
        builder.AddAttribute(5, "style", "max-width: 680px; width: 95%; max-height: 85vh; overflow-y: auto;");
        // Stops clicks inside the dialog from bubbling to the backdrop's onclick. Without it, any
        // click on the content, even in a text box, would close the modal.
        builder.AddEventStopPropagationAttribute(6, "onclick", true);

        // Header
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 20px; border-bottom: 1px solid #232731; padding-bottom: 12px;");
        builder.AddMarkupContent(9, "<div style=\"display: flex; align-items: center; gap: 10px;\"><span style=\"font-size: 20px;\">⚙\uFE0F</span><div><h3 style=\"margin: 0; font-size: 18px; font-weight: 700; color: #fff;\">Application Settings</h3><p style=\"margin: 0; font-size: 12px; color: #727988;\">Configure system behavior, UI scaling, and check for software updates</p></div></div>");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "elnotia-dots-btn");
        builder.AddAttribute(12, "style", "font-size: 20px;");
        // The ✕ button, the backdrop and the Done button all call Close, so every close path saves
        // and notifies the parent the same way.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(14, "✕");
        builder.CloseElement();
        builder.CloseElement();

        // Tabs
        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "style", "display: flex; gap: 8px; margin-bottom: 18px; border-bottom: 1px solid #232731; padding-bottom: 8px;");
        // Each tab button sits in its own region, which gives its frames a separate sequence
        // space. That lets RenderTabButton reuse sequence numbers 0–4 on every call without
        // clashing with this method's numbers.
        builder.OpenRegion(17);
        RenderTabButton(builder, "general", "General & Scaling", "#00d2ff");
        builder.CloseRegion();
        builder.OpenRegion(18);
        RenderTabButton(builder, "ai", "🧠 AI & LLM", "#c084fc");
        builder.CloseRegion();
        builder.OpenRegion(19);
        RenderTabButton(builder, "updates", "Updates", "#00d2ff");
        builder.CloseRegion();
        builder.OpenRegion(20);
        RenderTabButton(builder, "audio", "Audio Driver", "#00d2ff");
        builder.CloseRegion();
        builder.OpenRegion(21);
        RenderTabButton(builder, "logs", "Logs & Diagnostics", "#00d2ff");
        builder.CloseRegion();
        builder.CloseElement();

        // Only the active tab's helper runs. Controls of the other tabs are absent from the tree
        // and are rebuilt from current state when the user switches to them.
        if (ActiveTab == "general")
        {
            // Each tab gets its own region number, 22 to 26. When ActiveTab changes, the diff
            // therefore replaces one tab's frames instead of matching them against another tab's
            // frames that happen to share sequence numbers.
            builder.OpenRegion(22);
            RenderGeneralTab(builder);
            builder.CloseRegion();
        }
        else if (ActiveTab == "ai")
        {
            builder.OpenRegion(23);
            RenderAiTab(builder);
            builder.CloseRegion();
        }
        else if (ActiveTab == "updates")
        {
            builder.OpenRegion(24);
            RenderUpdatesTab(builder);
            builder.CloseRegion();
        }
        else if (ActiveTab == "audio")
        {
            builder.OpenRegion(25);
            RenderAudioTab(builder);
            builder.CloseRegion();
        }
        else if (ActiveTab == "logs")
        {
            builder.OpenRegion(26);
            RenderLogsTab(builder);
            builder.CloseRegion();
        }

        // Footer
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "style", "display: flex; justify-content: flex-end; margin-top: 20px; border-top: 1px solid #232731; padding-top: 12px;");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "elnotia-btn-primary");
        builder.AddAttribute(31, "style", "padding: 8px 24px;");
        // Done goes through the same Close path. There is no cancel that discards edits, because
        // most inputs have already saved by the time the dialog closes.
        builder.AddAttribute(32, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(33, "Done");
        builder.CloseElement();
        builder.CloseElement();

        // Closes the inner dialog element and then the backdrop element opened at the start of
        // this method.
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderTabButton(RenderTreeBuilder builder, string tab, string label, string accent)
    {
        // The key passed in must match the strings tested in BuildRenderTree; a mismatch would
        // highlight a button whose tab body never renders.
        var isActive = ActiveTab == tab;
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "elnotia-btn-secondary " + (isActive ? "active" : ""));
        // Inactive buttons get an empty style string. The active one uses the accent passed in,
        // for example purple for the AI tab and cyan for the others.
        builder.AddAttribute(2, "style", isActive ? $"background: #272b34; color: {accent}; border-color: {accent};" : "");
        // The lambda captures this call's tab argument. A click only sets ActiveTab, and the event
        // callback's automatic re-render then shows the new tab.
        builder.AddAttribute(3, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ActiveTab = tab; }));
        builder.AddContent(4, label);
        builder.CloseElement();
    }

    /// <summary>
    /// Builds a string change binder that assigns through the given setter and then saves the brain
    /// config. Every text field in the AI tab uses it, so each committed edit is written at once
    /// (onchange fires on blur or Enter for text inputs) without waiting for the Save button.
    /// </summary>
    private EventCallback<ChangeEventArgs> BindBrainSetting(Action<string> setter, string currentValue)
    {
        return EventCallback.Factory.CreateBinder(this, (string value) =>
        {
            setter(value);
            BrainService.SaveConfig();
        }, currentValue);
    }

    private void RenderGeneralTab(RenderTreeBuilder builder)
    {
        // UI scaling
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "background: #161922; border: 1px solid #282f3e; border-radius: 10px; padding: 16px; margin-bottom: 16px;");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 8px;");
        builder.AddMarkupContent(4, "<div><label class=\"elnotia-label\" style=\"font-size: 13px; font-weight: 700; color: #fff; margin-bottom: 2px;\">UI Display Scaling</label><p style=\"margin: 0; font-size: 11px; color: #727988;\">Scale console fonts, cards, and meters for high-resolution (2K / 4K) displays</p></div>");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "style", "font-size: 13px; font-weight: 800; color: #00d2ff;");
        // Shows the stored percentage, which SetUiScale has already clamped to 80–200.
        builder.AddContent(7, ProfileManager.CurrentProfile.UiScalePercentage);
        builder.AddContent(8, "%");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "style", "display: flex; align-items: center; gap: 12px; margin-top: 10px;");
        builder.OpenElement(11, "input");
        builder.AddAttribute(12, "type", "range");
        builder.AddAttribute(13, "class", "form-range");
        builder.AddAttribute(14, "min", "80");
        builder.AddAttribute(15, "max", "200");
        builder.AddAttribute(16, "step", "5");
        // One-way value binding. The oninput handler writes back to the profile, and the next
        // render sets this value from the saved percentage.
        builder.AddAttribute(17, "value", ProfileManager.CurrentProfile.UiScalePercentage);
        // oninput fires during the drag, unlike onchange, so the scale is saved and reported at
        // each 5-point step rather than only on release.
        builder.AddAttribute(18, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnUiScaleInput));
        builder.AddAttribute(19, "style", "flex: 1; accent-color: #00d2ff; cursor: pointer;");
        builder.CloseElement();
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "elnotia-btn-secondary");
        builder.AddAttribute(22, "style", "padding: 4px 10px; font-size: 11px;");
        // Goes through SetUiScale, so the reset is clamped, saved and reported to the host like
        // any other change.
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetUiScale(100)));
        builder.AddContent(24, "Reset (100%)");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(25, "div");
        builder.AddAttribute(26, "style", "display: flex; gap: 6px; margin-top: 10px;");
        // Sequence numbers 27–32 repeat for each preset. With no keys the diff matches buttons by
        // position, which stays stable because the array is fixed. Each lambda captures its own
        // iteration's scale, so the 125 button sets 125.
        foreach (var scale in new[] { 80, 100, 110, 125, 150, 175, 200 })
        {
            builder.OpenElement(27, "button");
            builder.AddAttribute(28, "class", "elnotia-btn-secondary");
            // Highlights a preset only on exact equality, so a slider value such as 105 highlights
            // no preset button.
            builder.AddAttribute(29, "style", "flex: 1; padding: 4px 0; font-size: 11px; " + (ProfileManager.CurrentProfile.UiScalePercentage == scale ? "background: #272b34; color: #00d2ff; border-color: #00d2ff;" : ""));
            builder.AddAttribute(30, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetUiScale(scale)));
            builder.AddContent(31, scale);
            builder.AddContent(32, "%");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // System and window behavior
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "style", "background: #161922; border: 1px solid #282f3e; border-radius: 10px; padding: 16px;");
        builder.AddMarkupContent(35, "<h4 style=\"margin: 0 0 12px 0; font-size: 13px; font-weight: 700; color: #fff;\">System &amp; Window Behavior</h4>");
        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "style", "margin-bottom: 12px;");
        builder.AddMarkupContent(38, "<label class=\"elnotia-label\">System Tray Behavior on Close</label>");
        builder.OpenElement(39, "select");
        builder.AddAttribute(40, "class", "elnotia-select");
        // BindConverter formats the enum as its name. This matches the option values below, which
        // are enum values rendered as strings, so the current mode appears selected.
        builder.AddAttribute(41, "value", BindConverter.FormatValue(ProfileManager.CurrentProfile.CloseMode));
        // CreateBinder parses the selected option's string back into CloseToTrayMode, then the
        // profile is mutated in place and saved.
        builder.AddAttribute(42, "onchange", EventCallback.Factory.CreateBinder<CloseToTrayMode>(this, value =>
        {
            ProfileManager.CurrentProfile.CloseMode = value;
            SaveSettings();
        }, ProfileManager.CurrentProfile.CloseMode));
        // Declares value as the attribute this onchange handler updates, as @bind does. It has to
        // come right after the event attribute on the same element.
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(43, "option");
        builder.AddAttribute(44, "value", CloseToTrayMode.MinimizeToTray);
        builder.AddContent(45, "Minimize to Notification Area (Tray)");
        builder.CloseElement();
        builder.OpenElement(46, "option");
        builder.AddAttribute(47, "value", CloseToTrayMode.Ask);
        builder.AddContent(48, "Prompt Every Time");
        builder.CloseElement();
        builder.OpenElement(49, "option");
        builder.AddAttribute(50, "value", CloseToTrayMode.Close);
        builder.AddContent(51, "Exit Application Immediately");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "style", "display: flex; align-items: center; justify-content: space-between; padding-top: 8px; border-top: 1px dashed #232731;");
        builder.AddMarkupContent(54, "<div><label class=\"elnotia-label\" style=\"margin: 0; color: #fff; cursor: pointer;\" for=\"adminBroadcastOpen\">Broadcast on Launch</label><p style=\"margin: 0; font-size: 11px; color: #727988;\">Automatically go live whenever Elnotia starts up</p></div>");
        builder.OpenElement(55, "input");
        builder.AddAttribute(56, "type", "checkbox");
        builder.AddAttribute(57, "id", "adminBroadcastOpen");
        // A true value renders the checked attribute and a false value omits it, so the box
        // mirrors the saved profile on each render.
        builder.AddAttribute(58, "checked", ProfileManager.CurrentProfile.BroadcastOnOpen);
        builder.AddAttribute(59, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleBroadcastOnOpen));
        builder.AddAttribute(60, "style", "width: 16px; height: 16px; accent-color: #00d2ff; cursor: pointer;");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderAiTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "background: #161922; border: 1px solid #282f3e; border-radius: 10px; padding: 16px; margin-bottom: 16px;");
        builder.AddMarkupContent(2, "<div style=\"display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 14px;\"><div><h4 style=\"margin: 0 0 4px 0; font-size: 14px; font-weight: 700; color: #fff;\">🧠 Central AI &amp; Machine Learning Engines</h4><p style=\"margin: 0; font-size: 11px; color: #727988;\">Configure system-wide AI endpoints and API keys for DJ co-hosting, request moderation, and future station intelligence.</p></div><span style=\"font-size: 10px; padding: 2px 8px; border-radius: 6px; background: rgba(168, 85, 247, 0.15); color: #c084fc; font-weight: 700;\">GLOBAL ENGINE</span></div>");

        // Provider selection
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "style", "margin-bottom: 14px;");
        builder.AddMarkupContent(5, "<label class=\"elnotia-label\" style=\"font-size: 12px; margin-bottom: 4px;\">Default Intelligence Provider</label>");
        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "class", "elnotia-select");
        builder.AddAttribute(8, "style", "font-size: 12px; padding: 5px 10px;");
        builder.AddAttribute(9, "value", BindConverter.FormatValue(BrainService.Config.Provider));
        // A provider change is saved immediately. The purple border on the matching engine panel
        // below follows it on the next render.
        builder.AddAttribute(10, "onchange", EventCallback.Factory.CreateBinder<DjBrainProvider>(this, value =>
        {
            BrainService.Config.Provider = value;
            BrainService.SaveConfig();
        }, BrainService.Config.Provider));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(11, "option");
        builder.AddAttribute(12, "value", DjBrainProvider.SmartTemplates);
        builder.AddContent(13, "Smart Presets (Offline / Zero Setup)");
        builder.CloseElement();
        builder.OpenElement(14, "option");
        builder.AddAttribute(15, "value", DjBrainProvider.OllamaLocal);
        builder.AddContent(16, "Ollama (Local LLM)");
        builder.CloseElement();
        builder.OpenElement(17, "option");
        builder.AddAttribute(18, "value", DjBrainProvider.CloudApi);
        builder.AddContent(19, "Cloud API (OpenAI / Groq / OpenRouter / Gemini)");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Ollama
        builder.OpenElement(20, "div");
        // A purple border marks the panel of the provider currently selected; the cloud panel
        // applies the same rule for CloudApi.
        builder.AddAttribute(21, "style", "background: #0f121a; border: 1px solid " + (BrainService.Config.Provider == DjBrainProvider.OllamaLocal ? "#7e22ce" : "#1e2433") + "; border-radius: 8px; padding: 12px; margin-bottom: 12px;");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 8px;");
        builder.AddMarkupContent(24, "<div style=\"display: flex; align-items: center; gap: 6px;\"><span style=\"font-size: 14px;\">🦙</span><span style=\"font-size: 12px; font-weight: 700; color: #fff;\">Ollama (Local Offline LLM)</span></div>");
        builder.OpenElement(25, "button");
        builder.AddAttribute(26, "class", "elnotia-dots-btn");
        builder.AddAttribute(27, "style", "font-size: 10px; padding: 2px 8px; color: #a855f7;");
        builder.AddAttribute(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
        {
            // After the model list is refreshed, the explicit render swaps the free-text model box
            // for a dropdown if any models were found.
            await BrainService.RefreshOllamaModelsAsync();
            StateHasChanged();
        }));
        builder.AddContent(29, "🔄 Detect Local Models");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(30, "div");
        builder.AddAttribute(31, "style", "display: grid; grid-template-columns: 2fr 1fr; gap: 8px; margin-bottom: 8px;");
        builder.OpenElement(32, "div");
        builder.AddMarkupContent(33, "<label class=\"elnotia-label\" style=\"font-size: 10px; margin-bottom: 2px;\">Ollama API Base URL</label>");
        builder.OpenElement(34, "input");
        builder.AddAttribute(35, "class", "elnotia-input");
        builder.AddAttribute(36, "style", "font-size: 11px; padding: 4px 8px;");
        builder.AddAttribute(37, "placeholder", "http://localhost:11434");
        builder.AddAttribute(38, "value", BindConverter.FormatValue(BrainService.Config.OllamaEndpoint));
        builder.AddAttribute(39, "onchange", BindBrainSetting(v => BrainService.Config.OllamaEndpoint = v, BrainService.Config.OllamaEndpoint));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(40, "div");
        builder.AddMarkupContent(41, "<label class=\"elnotia-label\" style=\"font-size: 10px; margin-bottom: 2px;\">Selected Model</label>");
        // With detected models, a dropdown limits the choice to those names; otherwise a text box
        // accepts any name. Both controls write the same OllamaModel setting through
        // BindBrainSetting.
        if (BrainService.DetectedOllamaModels.Any())
        {
            builder.OpenElement(42, "select");
            builder.AddAttribute(43, "class", "elnotia-select");
            builder.AddAttribute(44, "style", "font-size: 11px; padding: 4px 8px;");
            builder.AddAttribute(45, "value", BindConverter.FormatValue(BrainService.Config.OllamaModel));
            builder.AddAttribute(46, "onchange", BindBrainSetting(v => BrainService.Config.OllamaModel = v, BrainService.Config.OllamaModel));
            builder.SetUpdatesAttributeName("value");
            // Option frames reuse sequence numbers 47–49 for each detected model and are matched
            // by position in the list.
            foreach (var modelName in BrainService.DetectedOllamaModels)
            {
                builder.OpenElement(47, "option");
                builder.AddAttribute(48, "value", modelName);
                builder.AddContent(49, modelName);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(50, "input");
            builder.AddAttribute(51, "class", "elnotia-input");
            builder.AddAttribute(52, "style", "font-size: 11px; padding: 4px 8px;");
            builder.AddAttribute(53, "placeholder", "llama3:latest");
            builder.AddAttribute(54, "value", BindConverter.FormatValue(BrainService.Config.OllamaModel));
            builder.AddAttribute(55, "onchange", BindBrainSetting(v => BrainService.Config.OllamaModel = v, BrainService.Config.OllamaModel));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Checked a second time to choose the status line under the fields: a count plus a
        // comma-joined list, or a hint naming the configured endpoint.
        if (BrainService.DetectedOllamaModels.Any())
        {
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "style", "font-size: 10px; color: #10b981; font-weight: 600;");
            builder.AddContent(58, "✓ Found ");
            builder.AddContent(59, BrainService.DetectedOllamaModels.Count);
            builder.AddContent(60, " local models: ");
            builder.AddContent(61, string.Join(", ", BrainService.DetectedOllamaModels));
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(62, "div");
            builder.AddAttribute(63, "style", "font-size: 10px; color: #64748b;");
            builder.AddContent(64, "Click 'Detect Local Models' to scan your running Ollama instance at ");
            builder.AddContent(65, BrainService.Config.OllamaEndpoint);
            builder.AddContent(66, ".");
            builder.CloseElement();
        }
        builder.CloseElement();

        // Cloud provider
        builder.OpenElement(67, "div");
        builder.AddAttribute(68, "style", "background: #0f121a; border: 1px solid " + (BrainService.Config.Provider == DjBrainProvider.CloudApi ? "#7e22ce" : "#1e2433") + "; border-radius: 8px; padding: 12px; margin-bottom: 12px;");
        builder.AddMarkupContent(69, "<div style=\"display: flex; align-items: center; gap: 6px; margin-bottom: 8px;\"><span style=\"font-size: 14px;\">☁\uFE0F</span><span style=\"font-size: 12px; font-weight: 700; color: #fff;\">Cloud LLM Provider (OpenAI / Groq / OpenRouter)</span></div>");

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "style", "margin-bottom: 8px;");
        builder.AddMarkupContent(72, "<label class=\"elnotia-label\" style=\"font-size: 10px; margin-bottom: 2px;\">API Key</label>");
        builder.OpenElement(73, "input");
        // A password input only masks the key on screen; the value still passes through
        // BindBrainSetting and is saved with the rest of the config.
        builder.AddAttribute(74, "type", "password");
        builder.AddAttribute(75, "class", "elnotia-input");
        builder.AddAttribute(76, "style", "font-size: 11px; padding: 4px 8px; width: 100%;");
        builder.AddAttribute(77, "placeholder", "sk-...");
        builder.AddAttribute(78, "value", BindConverter.FormatValue(BrainService.Config.CloudApiKey));
        builder.AddAttribute(79, "onchange", BindBrainSetting(v => BrainService.Config.CloudApiKey = v, BrainService.Config.CloudApiKey));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "style", "display: grid; grid-template-columns: 2fr 1fr; gap: 8px; margin-bottom: 8px;");
        builder.OpenElement(82, "div");
        builder.AddMarkupContent(83, "<label class=\"elnotia-label\" style=\"font-size: 10px; margin-bottom: 2px;\">Endpoint URL</label>");
        builder.OpenElement(84, "input");
        builder.AddAttribute(85, "class", "elnotia-input");
        builder.AddAttribute(86, "style", "font-size: 11px; padding: 4px 8px;");
        builder.AddAttribute(87, "placeholder", "https://api.openai.com/v1");
        builder.AddAttribute(88, "value", BindConverter.FormatValue(BrainService.Config.CloudApiEndpoint));
        builder.AddAttribute(89, "onchange", BindBrainSetting(v => BrainService.Config.CloudApiEndpoint = v, BrainService.Config.CloudApiEndpoint));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(90, "div");
        builder.AddMarkupContent(91, "<label class=\"elnotia-label\" style=\"font-size: 10px; margin-bottom: 2px;\">Model ID</label>");
        builder.OpenElement(92, "input");
        builder.AddAttribute(93, "class", "elnotia-input");
        builder.AddAttribute(94, "style", "font-size: 11px; padding: 4px 8px;");
        builder.AddAttribute(95, "placeholder", "gpt-4o-mini");
        builder.AddAttribute(96, "value", BindConverter.FormatValue(BrainService.Config.CloudModel));
        builder.AddAttribute(97, "onchange", BindBrainSetting(v => BrainService.Config.CloudModel = v, BrainService.Config.CloudModel));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Quick presets
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "style", "display: flex; gap: 6px; align-items: center; flex-wrap: wrap;");
        builder.AddMarkupContent(100, "<span style=\"font-size: 10px; color: #64748b;\">Quick Presets:</span>");
        builder.OpenElement(101, "button");
        builder.AddAttribute(102, "class", "elnotia-dots-btn");
        builder.AddAttribute(103, "style", "font-size: 9px; padding: 1px 6px;");
        // Each preset overwrites the endpoint and the model together and saves at once. The API
        // key and Provider are left untouched, so a preset does not switch the active provider.
        builder.AddAttribute(104, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            BrainService.Config.CloudApiEndpoint = "https://api.groq.com/openai/v1";
            BrainService.Config.CloudModel = "llama-3.1-8b-instant";
            BrainService.SaveConfig();
        }));
        builder.AddContent(105, "Groq (Llama 3.1 8B - Ultra Fast)");
        builder.CloseElement();
        builder.OpenElement(106, "button");
        builder.AddAttribute(107, "class", "elnotia-dots-btn");
        builder.AddAttribute(108, "style", "font-size: 9px; padding: 1px 6px;");
        builder.AddAttribute(109, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            BrainService.Config.CloudApiEndpoint = "https://api.openai.com/v1";
            BrainService.Config.CloudModel = "gpt-4o-mini";
            BrainService.SaveConfig();
        }));
        builder.AddContent(110, "OpenAI (GPT-4o-mini)");
        builder.CloseElement();
        builder.OpenElement(111, "button");
        builder.AddAttribute(112, "class", "elnotia-dots-btn");
        builder.AddAttribute(113, "style", "font-size: 9px; padding: 1px 6px;");
        builder.AddAttribute(114, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
        {
            BrainService.Config.CloudApiEndpoint = "https://openrouter.ai/api/v1";
            BrainService.Config.CloudModel = "meta-llama/llama-3.1-8b-instruct";
            BrainService.SaveConfig();
        }));
        builder.AddContent(115, "OpenRouter");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Piper voices
        builder.OpenElement(116, "div");
        builder.AddAttribute(117, "style", "background: #0f121a; border: 1px solid #1e2433; border-radius: 8px; padding: 12px; margin-bottom: 12px;");
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "style", "display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 10px;");
        builder.AddMarkupContent(120, "<div><div style=\"display: flex; align-items: center; gap: 6px; margin-bottom: 2px;\"><span style=\"font-size: 14px;\">🎙\uFE0F</span><span style=\"font-size: 12px; font-weight: 700; color: #fff;\">Free Offline Neural Voices (Piper TTS)</span><span style=\"font-size: 9px; padding: 1px 6px; border-radius: 4px; background: rgba(16, 185, 129, 0.15); color: #10b981; font-weight: 700;\">100% LOCAL &amp; FREE</span></div><div style=\"font-size: 10px; color: #727988;\">Runs completely offline on your CPU via fast ONNX runtime ($0.00 / no cloud). Downloaded voices automatically appear as selectable options in the AI DJ.</div></div>");
        builder.OpenElement(121, "label");
        builder.AddAttribute(122, "style", "display: flex; align-items: center; gap: 6px; font-size: 10px; color: #94a3b8; cursor: pointer;");
        builder.OpenElement(123, "input");
        builder.AddAttribute(124, "type", "checkbox");
        // Reflects the service's stored flag on each render. Changes go through SetAutoDownload
        // instead of assigning the config directly.
        builder.AddAttribute(125, "checked", PiperService.Config.AutoDownload);
        builder.AddAttribute(126, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, (ChangeEventArgs e) =>
        {
            // e.Value is a bool for checkbox events; a null value is treated as false before the
            // cast.
            PiperService.SetAutoDownload((bool)(e.Value ?? false));
        }));
        builder.CloseElement();
        builder.AddContent(127, "Auto-download in background");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(128, "div");
        builder.AddAttribute(129, "style", "display: flex; flex-direction: column; gap: 8px;");
        // Each model row reuses sequence numbers 130–173, and rows are matched by their position
        // in Models.
        foreach (var model in PiperService.Models)
        {
            builder.OpenElement(130, "div");
            // A green border marks a downloaded model and a grey one everything else, including a
            // model that is currently downloading.
            builder.AddAttribute(131, "style", "background: #141822; border: 1px solid " + (model.IsDownloaded ? "#059669" : "#212836") + "; border-radius: 6px; padding: 8px 10px; display: flex; justify-content: space-between; align-items: center;");
            builder.OpenElement(132, "div");
            builder.AddAttribute(133, "style", "max-width: 70%;");
            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "style", "display: flex; align-items: center; gap: 6px;");
            builder.OpenElement(136, "span");
            builder.AddAttribute(137, "style", "font-size: 12px; font-weight: 700; color: #f1f5f9;");
            builder.AddContent(138, model.Name);
            builder.CloseElement();
            builder.OpenElement(139, "span");
            builder.AddAttribute(140, "style", "font-size: 9px; padding: 1px 5px; border-radius: 4px; background: #1e293b; color: #94a3b8;");
            builder.AddContent(141, model.Gender);
            builder.CloseElement();
            if (model.IsDownloaded)
            {
                builder.AddMarkupContent(142, "<span style=\"font-size: 9px; padding: 1px 5px; border-radius: 4px; background: rgba(16, 185, 129, 0.2); color: #34d399; font-weight: 700;\">✓ Ready for On-Air</span>");
            }
            builder.CloseElement();
            builder.OpenElement(143, "div");
            builder.AddAttribute(144, "style", "font-size: 10px; color: #64748b; margin-top: 2px;");
            builder.AddContent(145, model.Description);
            builder.AddContent(146, " • ");
            builder.AddMarkupContent(147, "<span style=\"color: #818cf8;\">~35 MB</span>");
            builder.CloseElement();
            // Progress appears only while IsDownloading is true. Its values refresh through
            // OnStatusChanged re-renders, not through polling.
            if (model.IsDownloading)
            {
                builder.OpenElement(148, "div");
                builder.AddAttribute(149, "style", "margin-top: 6px;");
                builder.OpenElement(150, "div");
                builder.AddAttribute(151, "style", "display: flex; justify-content: space-between; font-size: 9px; color: #38bdf8; margin-bottom: 2px;");
                builder.OpenElement(152, "span");
                builder.AddContent(153, model.StatusMessage);
                builder.CloseElement();
                builder.OpenElement(154, "span");
                builder.AddContent(155, model.DownloadProgressPct);
                builder.AddContent(156, "%");
                builder.CloseElement();
                builder.CloseElement();
                builder.OpenElement(157, "div");
                builder.AddAttribute(158, "style", "width: 100%; height: 4px; background: #1e293b; border-radius: 2px; overflow: hidden;");
                builder.OpenElement(159, "div");
                // The raw percentage becomes the bar width; for example, 42 renders as width: 42%.
                builder.AddAttribute(160, "style", $"width: {model.DownloadProgressPct}%; height: 100%; background: #38bdf8; transition: width 0.2s ease;");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(161, "div");
            builder.AddAttribute(162, "style", "display: flex; gap: 6px; align-items: center;");
            // Downloaded is checked before downloading, so a model flagged as both shows only the
            // Delete button.
            if (model.IsDownloaded)
            {
                builder.OpenElement(163, "button");
                builder.AddAttribute(164, "class", "elnotia-dots-btn");
                builder.AddAttribute(165, "style", "font-size: 9px; padding: 3px 8px; color: #ef4444;");
                builder.AddAttribute(166, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
                {
                    // Identifies the model by Id, using the loop variable captured for this row.
                    PiperService.DeleteModel(model.Id);
                }));
                builder.AddContent(167, "🗑\uFE0F Delete");
                builder.CloseElement();
            }
            else if (model.IsDownloading)
            {
                builder.AddMarkupContent(168, "<span style=\"font-size: 10px; color: #38bdf8;\">Downloading...</span>");
            }
            else
            {
                builder.OpenElement(169, "button");
                builder.AddAttribute(170, "class", "elnotia-btn-primary");
                builder.AddAttribute(171, "style", "font-size: 10px; padding: 4px 10px; background: #2563eb; border-color: #2563eb;");
                builder.AddAttribute(172, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                {
                    // The await keeps the handler pending until the download task ends; progress
                    // in between is drawn by the status-event re-renders.
                    await PiperService.DownloadModelAsync(model.Id);
                }));
                builder.AddContent(173, "⬇\uFE0F Download (~35 MB)");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Kokoro engine
        builder.OpenElement(174, "div");
        builder.AddAttribute(175, "style", "background: #0f121a; border: 1px solid #1e2433; border-radius: 8px; padding: 12px; margin-bottom: 12px;");
        builder.OpenElement(176, "div");
        builder.AddAttribute(177, "style", "display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 8px;");
        builder.AddMarkupContent(178, "<div><div style=\"display: flex; align-items: center; gap: 6px; margin-bottom: 2px;\"><span style=\"font-size: 14px;\">✨</span><span style=\"font-size: 12px; font-weight: 700; color: #fff;\">Ultra-Human Neural Engine (Kokoro-82M)</span><span style=\"font-size: 9px; padding: 1px 6px; border-radius: 4px; background: rgba(245, 158, 11, 0.15); color: #fbbf24; font-weight: 700;\">82M OPEN WEIGHTS • CPU REAL-TIME</span></div><div style=\"font-size: 10px; color: #727988;\">State-of-the-art open-source text-to-speech with natural vocal inflection and human warmth. Runs locally on standard Intel/AMD CPUs.</div></div>");
        builder.OpenElement(179, "span");
        // IsPythonAvailable is called twice per render, once for the colour and once for the
        // label.
        builder.AddAttribute(180, "style", "font-size: 10px; color: " + (KokoroService.IsPythonAvailable() ? "#10b981" : "#f59e0b") + "; font-weight: 600;");
        builder.AddContent(181, KokoroService.IsPythonAvailable() ? "✓ Python Ready" : "ℹ\uFE0F Python Optional");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(182, "div");
        // Green when the engine is installed, grey otherwise, matching the voice model rows.
        builder.AddAttribute(183, "style", "background: #141822; border: 1px solid " + (KokoroService.IsEngineInstalled ? "#059669" : "#212836") + "; border-radius: 6px; padding: 10px; display: flex; justify-content: space-between; align-items: center;");
        builder.OpenElement(184, "div");
        builder.OpenElement(185, "div");
        builder.AddAttribute(186, "style", "display: flex; align-items: center; gap: 6px;");
        builder.AddMarkupContent(187, "<span style=\"font-size: 12px; font-weight: 700; color: #f1f5f9;\">Kokoro-82M Voice Bank (7 Studio Personas)</span>");
        if (KokoroService.IsEngineInstalled)
        {
            builder.AddMarkupContent(188, "<span style=\"font-size: 9px; padding: 1px 5px; border-radius: 4px; background: rgba(16, 185, 129, 0.2); color: #34d399; font-weight: 700;\">✓ Ready for On-Air</span>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(189, "<div style=\"font-size: 10px; color: #64748b; margin-top: 2px;\">Includes Heart, Bella, Nicole, Adam, Michael, Emma &amp; George &bull; <span style=\"color: #fbbf24;\">~115 MB Total</span></div>");
        if (KokoroService.IsDownloading)
        {
            builder.OpenElement(190, "div");
            builder.AddAttribute(191, "style", "margin-top: 6px;");
            builder.OpenElement(192, "div");
            builder.AddAttribute(193, "style", "display: flex; justify-content: space-between; font-size: 9px; color: #fbbf24; margin-bottom: 2px;");
            builder.OpenElement(194, "span");
            builder.AddContent(195, KokoroService.StatusMessage);
            builder.CloseElement();
            builder.OpenElement(196, "span");
            builder.AddContent(197, KokoroService.DownloadProgressPct);
            builder.AddContent(198, "%");
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(199, "div");
            builder.AddAttribute(200, "style", "width: 280px; height: 4px; background: #1e293b; border-radius: 2px; overflow: hidden;");
            builder.OpenElement(201, "div");
            builder.AddAttribute(202, "style", $"width: {KokoroService.DownloadProgressPct}%; height: 100%; background: #fbbf24; transition: width 0.2s ease;");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "style", "display: flex; gap: 6px; align-items: center;");
        // Same precedence as the model rows: an installed engine shows Remove even if
        // IsDownloading is also true.
        if (KokoroService.IsEngineInstalled)
        {
            builder.OpenElement(205, "button");
            builder.AddAttribute(206, "class", "elnotia-dots-btn");
            builder.AddAttribute(207, "style", "font-size: 9px; padding: 4px 10px; color: #ef4444;");
            builder.AddAttribute(208, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                KokoroService.DeleteEngine();
            }));
            builder.AddContent(209, "🗑\uFE0F Remove");
            builder.CloseElement();
        }
        else if (KokoroService.IsDownloading)
        {
            builder.AddMarkupContent(210, "<span style=\"font-size: 10px; color: #fbbf24;\">Downloading...</span>");
        }
        else
        {
            builder.OpenElement(211, "button");
            builder.AddAttribute(212, "class", "elnotia-btn-primary");
            builder.AddAttribute(213, "style", "font-size: 10px; padding: 5px 12px; background: #d97706; border-color: #d97706;");
            builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
            {
                // As with the voice models, progress during this await comes from OnStatusChanged
                // re-renders.
                await KokoroService.DownloadEngineAsync();
            }));
            builder.AddContent(215, "⚡ 1-Click Setup & Download (~115 MB)");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Save row
        builder.OpenElement(216, "div");
        builder.AddAttribute(217, "style", "display: flex; justify-content: space-between; align-items: center; padding-top: 10px; border-top: 1px dashed #232731;");
        builder.AddMarkupContent(218, "<span style=\"font-size: 10px; color: #64748b;\">Stored securely in user directory: <code style=\"color: #c084fc;\">~/.elnotia/ai_dj/brain_config.json</code></span>");
        builder.OpenElement(219, "div");
        builder.AddAttribute(220, "style", "display: flex; gap: 8px; align-items: center;");
        // The status span is absent until the first SaveAiSettings call sets _aiSaveStatus.
        if (!string.IsNullOrEmpty(_aiSaveStatus))
        {
            builder.OpenElement(221, "span");
            builder.AddAttribute(222, "style", "font-size: 11px; color: #10b981; font-weight: 600;");
            builder.AddContent(223, _aiSaveStatus);
            builder.CloseElement();
        }
        builder.OpenElement(224, "button");
        builder.AddAttribute(225, "class", "elnotia-btn-primary");
        builder.AddAttribute(226, "style", "padding: 6px 16px; font-size: 11px; background: #7e22ce; border-color: #7e22ce;");
        // An explicit save that repeats what the per-field binders have already written, plus a
        // confirmation message.
        builder.AddAttribute(227, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveAiSettings));
        builder.AddContent(228, "💾 Save AI Settings");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderUpdatesTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "background: #161922; border: 1px solid #282f3e; border-radius: 10px; padding: 16px;");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display: flex; justify-content: space-between; align-items: flex-start; margin-bottom: 16px;");
        builder.OpenElement(4, "div");
        builder.AddMarkupContent(5, "<span style=\"font-size: 11px; font-weight: 800; color: #8b92a2; letter-spacing: 0.5px;\">INSTALLED VERSION</span>");
        builder.OpenElement(6, "h3");
        builder.AddAttribute(7, "style", "margin: 4px 0 0 0; font-size: 22px; font-weight: 800; color: #fff;");
        builder.AddContent(8, "v");
        builder.AddContent(9, CurrentVersion);
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "elnotia-btn-primary");
        builder.AddAttribute(12, "style", "display: flex; align-items: center; gap: 8px; padding: 8px 16px;");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckForUpdates));
        // The disabled attribute is omitted when false and present when true, which blocks repeat
        // clicks while a check is pending.
        builder.AddAttribute(14, "disabled", IsCheckingUpdates);
        if (IsCheckingUpdates)
        {
            builder.AddMarkupContent(15, "<span class=\"spinner-border spinner-border-sm\" role=\"status\"></span>");
            builder.AddMarkupContent(16, "<span>Checking...</span>");
        }
        else
        {
            builder.AddMarkupContent(17, "<span>⚡ Check for Updates</span>");
        }
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(UpdateCheckMessage))
        {
            builder.OpenElement(18, "div");
            // Blue styling for an available update and green for every other message, including
            // error text from the catch block.
            builder.AddAttribute(19, "style", "background: " + (IsUpdateAvailable ? "rgba(0, 210, 255, 0.1)" : "rgba(34, 197, 94, 0.1)") + "; border: 1px solid " + (IsUpdateAvailable ? "rgba(0, 210, 255, 0.3)" : "rgba(34, 197, 94, 0.3)") + "; border-radius: 8px; padding: 12px; margin-bottom: 14px;");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "style", "font-size: 13px; font-weight: 600; color: " + (IsUpdateAvailable ? "#00d2ff" : "#44ff44") + ";");
            builder.AddContent(22, UpdateCheckMessage);
            builder.CloseElement();
            // Both conditions are checked because a message can exist while AvailableUpdateInfo is
            // null, for example after an error.
            if (IsUpdateAvailable && AvailableUpdateInfo != null)
            {
                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "style", "margin-top: 8px; font-size: 12px; color: #ccc;");
                builder.AddContent(25, "Version ");
                builder.OpenElement(26, "strong");
                builder.AddContent(27, "v");
                builder.AddContent(28, AvailableUpdateInfo.LatestVersion);
                builder.CloseElement();
                builder.AddContent(29, " is available!");
                builder.OpenElement(30, "div");
                builder.AddAttribute(31, "style", "margin-top: 6px;");
                builder.OpenElement(32, "a");
                // An empty DownloadUrl falls back to a fixed downloads address, so the link always
                // has a target.
                builder.AddAttribute(33, "href", string.IsNullOrEmpty(AvailableUpdateInfo.DownloadUrl) ? "https://elnotia.example/downloads" : AvailableUpdateInfo.DownloadUrl);
                // The release page opens in a new browsing context, so the settings view stays
                // open.
                builder.AddAttribute(34, "target", "_blank");
                builder.AddAttribute(35, "style", "color: #00d2ff; text-decoration: underline;");
                builder.AddContent(36, "View Release & Download");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.AddMarkupContent(37, "<div style=\"font-size: 12px; color: #727988; line-height: 1.5;\">Elnotia automatically checks for updates daily via Windows background task. You can also run a check at any time by clicking above.</div>");
        builder.CloseElement();
    }

    private void RenderAudioTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "background: #161922; border: 1px solid #282f3e; border-radius: 10px; padding: 16px;");
        builder.AddMarkupContent(2, "<h4 style=\"margin: 0 0 12px 0; font-size: 13px; font-weight: 700; color: #fff;\">VB-Audio Virtual Cable Setup</h4>");
        builder.AddMarkupContent(3, "<p style=\"margin: 0 0 14px 0; font-size: 12px; color: #727988;\">The virtual cable driver allows background PC audio and desktop apps to stream directly into Elnotia without manual mixer routing.</p>");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "style", "display: flex; gap: 8px; margin-bottom: 12px;");
        builder.OpenElement(6, "button");
        builder.AddAttribute(7, "class", "elnotia-btn-primary");
        builder.AddAttribute(8, "style", "flex: 1;");
        // OneClickSetupAudio is async, and the callback awaits it, so the final message renders
        // once the install call returns.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OneClickSetupAudio));
        builder.AddContent(10, "1-Click Driver Setup");
        builder.CloseElement();
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "class", "elnotia-btn-secondary");
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RestoreSpeakerOutput));
        builder.AddContent(14, "Restore Physical Speakers");
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "class", "elnotia-btn-secondary");
        builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenWindowsSoundMixer));
        builder.AddContent(18, "Windows Sound Mixer");
        builder.CloseElement();
        builder.CloseElement();

        // The box appears only after an audio action has set a message, and it keeps the last one
        // until the next action.
        if (!string.IsNullOrEmpty(AudioStatusMessage))
        {
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "style", "font-size: 12px; color: #00d2ff; background: rgba(0, 210, 255, 0.08); padding: 8px 12px; border-radius: 6px; border: 1px solid rgba(0, 210, 255, 0.2);");
            builder.AddContent(21, AudioStatusMessage);
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void RenderLogsTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "style", "background: #161922; border: 1px solid #282f3e; border-radius: 10px; padding: 16px;");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "style", "display: flex; justify-content: space-between; align-items: center; margin-bottom: 10px;");
        builder.AddMarkupContent(4, "<h4 style=\"margin: 0; font-size: 13px; font-weight: 700; color: #fff;\">Application Logs</h4>");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "class", "elnotia-btn-secondary");
        builder.AddAttribute(7, "style", "font-size: 11px; padding: 4px 8px;");
        // Refresh re-reads the file synchronously, and the event callback re-renders afterwards.
        builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshLogs));
        builder.AddContent(9, "Refresh");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "style", "font-family: monospace; font-size: 11px; color: #94a3b8; background: #0c0e14; border: 1px solid #1a1e28; border-radius: 6px; padding: 10px; max-height: 250px; overflow-y: auto; white-space: pre-wrap;");
        // Added as text, so the log contents are HTML-encoded by the renderer. The pre-wrap style
        // keeps line breaks, and the panel scrolls beyond 250px.
        builder.AddContent(12, LogContent);
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "style", "display: flex; justify-content: space-between; align-items: center; margin-top: 10px;");
        builder.AddMarkupContent(15, "<span style=\"font-size: 11px; color: #727988;\">Location: ~/.elnotia/crash.log</span>");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "elnotia-btn-secondary");
        builder.AddAttribute(18, "style", "font-size: 11px; padding: 4px 8px; color: #ef4444;");
        // Clear deletes the file at once with no confirmation step, and the panel shows the
        // outcome message instead of the old contents.
        builder.AddAttribute(19, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearLogs));
        builder.AddContent(20, "Clear Logs");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
