/*
 * Edits stream profiles: it lists the names from the profile manager, loads one, shows its fields
 * once it is loaded, and saves it on request. Picking another name goes through
 * SelectedProfileName, which notifies the parent and then loads that profile. Initialization
 * writes the backing field directly, so the first load raises no notification. The inputs write
 * into the loaded profile object as they change. Only the Save button copies format and bitrate
 * into the primary stations and hands the profile to the manager.
 */
using System.Globalization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Elnotia.Configuration;

namespace Elnotia.UI.Components;

public class ProfileEditorCard : ComponentBase
{
    [Inject] private IProfileManager ProfileManager { get; set; } = null!;

    /// <summary>
    /// Raised with the picked name before the card loads it, so the console takes its state from
    /// that profile.
    /// </summary>
    [Parameter] public EventCallback<string> ProfileSelected { get; set; }

    /// <summary>
    /// Read only in OnInitialized, so the list is not refreshed after a save or a rename.
    /// </summary>
    private IEnumerable<string> AvailableProfiles = Array.Empty<string>();
    /// <summary>
    /// Whatever ProfileManager.CurrentProfile holds after the last load. While it is null, only the
    /// profile selector renders.
    /// </summary>
    private ElnotiaProfile? CurrentProfile;

    /// <summary>
    /// This fallback stays in use only when the manager returns no names. It then also sits in the
    /// selector, where it matches no option.
    /// </summary>
    private string _selectedProfileName = "Default";
    public string SelectedProfileName
    {
        get => _selectedProfileName;
        set
        {
            // The guard means choosing the already selected name again neither raises
            // ProfileSelected nor reloads the profile.
            if (_selectedProfileName != value)
            {
                _selectedProfileName = value;
                // The returned task is discarded, so the load below does not wait for an
                // asynchronous handler to finish, and this setter does not observe any exception
                // from it.
                _ = ProfileSelected.InvokeAsync(value);
                LoadSelectedProfile();
            }
        }
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "elnotia-card");
        builder.AddMarkupContent(2, "<h4 style=\"color: white; margin-top: 0;\">Stream Profile</h4>\n\n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mb-3");
        builder.AddMarkupContent(5, "<label class=\"form-label text-muted\">Active Profile</label>\n        ");
        builder.OpenElement(6, "select");
        builder.AddAttribute(7, "class", "form-select bg-dark text-white border-secondary");
        builder.AddAttribute(8, "value", BindConverter.FormatValue(SelectedProfileName));
        // The binder assigns through the property rather than the field, so a pick in the dropdown
        // runs the notify-and-load path above.
        builder.AddAttribute(9, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => SelectedProfileName = value, SelectedProfileName));
        builder.SetUpdatesAttributeName("value");
        foreach (var profileName in AvailableProfiles)
        {
            builder.OpenElement(10, "option");
            builder.AddAttribute(11, "value", profileName);
            builder.AddContent(12, profileName);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Every field editor and the Save button sit inside this block, so none of them exists
        // until a profile has loaded.
        if (CurrentProfile is not null)
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "mb-3");
            builder.AddMarkupContent(15, "<label class=\"form-label text-muted\">Profile Name</label>\n            ");
            builder.OpenElement(16, "input");
            builder.AddAttribute(17, "type", "text");
            builder.AddAttribute(18, "class", "form-control bg-dark text-white border-secondary");
            builder.AddAttribute(19, "value", BindConverter.FormatValue(CurrentProfile.ProfileName));
            // These lambdas read CurrentProfile when the change event fires, not when the element
            // was rendered, so they write into whichever profile is current at that moment.
            builder.AddAttribute(20, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => CurrentProfile!.ProfileName = value, CurrentProfile.ProfileName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n        ");

            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "mb-3");
            builder.AddMarkupContent(24, "<label class=\"form-label text-muted\">Format</label>\n            ");
            builder.OpenElement(25, "select");
            builder.AddAttribute(26, "class", "form-select bg-dark text-white border-secondary");
            builder.AddAttribute(27, "value", BindConverter.FormatValue(CurrentProfile.AudioFormat));
            builder.AddAttribute(28, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => CurrentProfile!.AudioFormat = value, CurrentProfile.AudioFormat));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(29, "option");
            // The option values are the exact strings stored in AudioFormat. A stored value
            // spelled any other way matches none of the three options.
            builder.AddAttribute(30, "value", "Mp3");
            builder.AddContent(31, "MP3");
            builder.CloseElement();
            builder.AddMarkupContent(32, "\n                ");
            builder.OpenElement(33, "option");
            builder.AddAttribute(34, "value", "Aac");
            builder.AddContent(35, "AAC");
            builder.CloseElement();
            builder.AddMarkupContent(36, "\n                ");
            builder.OpenElement(37, "option");
            builder.AddAttribute(38, "value", "Opus");
            builder.AddContent(39, "Opus");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(40, "\n        ");

            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "mb-3");
            builder.AddMarkupContent(43, "<label class=\"form-label text-muted\">Bitrate (kbps)</label>\n            ");
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "input-group");
            builder.OpenElement(46, "select");
            builder.AddAttribute(47, "class", "form-select bg-dark text-white border-secondary");
            builder.AddAttribute(48, "style", "max-width: 120px;");
            // The dropdown and the number input below both bind Bitrate. Picking 192 fills the
            // input with 192. Typing 160 sets Bitrate to 160, and the dropdown then receives
            // "160", which matches none of its six options.
            builder.AddAttribute(49, "value", BindConverter.FormatValue(CurrentProfile.Bitrate));
            builder.AddAttribute(50, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => CurrentProfile!.Bitrate = value, CurrentProfile.Bitrate));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(51, "option");
            builder.AddAttribute(52, "value", "64");
            builder.AddContent(53, "64 kbps");
            builder.CloseElement();
            builder.AddMarkupContent(54, "\n                    ");
            builder.OpenElement(55, "option");
            builder.AddAttribute(56, "value", "96");
            builder.AddContent(57, "96 kbps");
            builder.CloseElement();
            builder.AddMarkupContent(58, "\n                    ");
            builder.OpenElement(59, "option");
            builder.AddAttribute(60, "value", "128");
            builder.AddContent(61, "128 kbps");
            builder.CloseElement();
            builder.AddMarkupContent(62, "\n                    ");
            builder.OpenElement(63, "option");
            builder.AddAttribute(64, "value", "192");
            builder.AddContent(65, "192 kbps");
            builder.CloseElement();
            builder.AddMarkupContent(66, "\n                    ");
            builder.OpenElement(67, "option");
            builder.AddAttribute(68, "value", "256");
            builder.AddContent(69, "256 kbps");
            builder.CloseElement();
            builder.AddMarkupContent(70, "\n                    ");
            builder.OpenElement(71, "option");
            builder.AddAttribute(72, "value", "320");
            builder.AddContent(73, "320 kbps");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(74, "\n                ");
            builder.OpenElement(75, "input");
            builder.AddAttribute(76, "type", "number");
            builder.AddAttribute(77, "class", "form-control bg-dark text-white border-secondary");
            builder.AddAttribute(78, "placeholder", "Custom...");
            // Invariant culture keeps the text of the number independent of the user's locale, in
            // line with what a number input sends.
            builder.AddAttribute(79, "value", BindConverter.FormatValue(CurrentProfile.Bitrate, CultureInfo.InvariantCulture));
            builder.AddAttribute(80, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => CurrentProfile!.Bitrate = value, CurrentProfile.Bitrate, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(81, "\n        ");

            builder.OpenElement(82, "div");
            builder.AddAttribute(83, "class", "mb-3");
            builder.AddMarkupContent(84, "<label class=\"form-label text-muted\">Broadcast Port</label>\n            ");
            builder.OpenElement(85, "input");
            builder.AddAttribute(86, "type", "number");
            builder.AddAttribute(87, "class", "form-control bg-dark text-white border-secondary");
            builder.AddAttribute(88, "value", BindConverter.FormatValue(CurrentProfile.Port, CultureInfo.InvariantCulture));
            // Stored exactly as typed. Nothing in this card limits the port to a range.
            builder.AddAttribute(89, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => CurrentProfile!.Port = value, CurrentProfile.Port, CultureInfo.InvariantCulture));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(90, "\n        ");

            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "mb-4");
            builder.AddMarkupContent(93, "<label class=\"form-label text-secondary small\">System Tray Behavior</label>\n            ");
            builder.OpenElement(94, "select");
            builder.AddAttribute(95, "class", "form-select elnotia-input");
            // The generic binder formats CloseToTrayMode as its member name and parses the chosen
            // name back to that member. This works because the option values below are set from
            // the same enum members.
            builder.AddAttribute(96, "value", BindConverter.FormatValue<CloseToTrayMode>(CurrentProfile.CloseMode));
            builder.AddAttribute(97, "onchange", EventCallback.Factory.CreateBinder<CloseToTrayMode>(this, value => CurrentProfile!.CloseMode = value, CurrentProfile.CloseMode));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(98, "option");
            builder.AddAttribute(99, "value", CloseToTrayMode.Ask);
            builder.AddContent(100, "Ask Every Time");
            builder.CloseElement();
            builder.AddMarkupContent(101, "\n                ");
            builder.OpenElement(102, "option");
            builder.AddAttribute(103, "value", CloseToTrayMode.MinimizeToTray);
            builder.AddContent(104, "Always Minimize to Tray");
            builder.CloseElement();
            builder.AddMarkupContent(105, "\n                ");
            builder.OpenElement(106, "option");
            builder.AddAttribute(107, "value", CloseToTrayMode.Close);
            builder.AddContent(108, "Always Exit Application");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(109, "button");
            builder.AddAttribute(110, "class", "elnotia-btn-primary w-100");
            // Edits so far live only in CurrentProfile. This button is the only path in the card
            // that reaches ProfileManager.SaveProfile.
            builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProfile));
            builder.AddContent(112, "Save Configuration");
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Called once per component instance. For example, names ["Studio", "Night"] select and
        // load "Studio" without raising ProfileSelected.
        AvailableProfiles = ProfileManager.GetAvailableProfiles();
        // Assigning the field bypasses the setter, which avoids an early ProfileSelected
        // notification and a second LoadSelectedProfile call.
        _selectedProfileName = AvailableProfiles.FirstOrDefault() ?? "Default";
        LoadSelectedProfile();
    }

    private void LoadSelectedProfile()
    {
        ProfileManager.LoadProfile(SelectedProfileName);
        // Read after LoadProfile returns, so the card holds whatever the manager exposes once the
        // load for this name has finished.
        CurrentProfile = ProfileManager.CurrentProfile;
    }

    private void SaveProfile()
    {
        // Does nothing when no profile loaded, though the button is not rendered in that case.
        if (CurrentProfile is not null)
        {
            // The primary station goes live with the format and bitrate set here.
            foreach (var station in CurrentProfile.Stations.Where(s => s.IsPrimary))
            {
                station.AudioFormat = CurrentProfile.AudioFormat;
                station.Bitrate = CurrentProfile.Bitrate;
            }
            // The copy runs before the save, so the saved stations already carry the new values.
            // For example, a profile set to Aac at 192 turns a primary station at Mp3 128 into Aac
            // 192.
            ProfileManager.SaveProfile(CurrentProfile);
        }
    }
}
