/*
 * Renders a microphone card with a device picker, a voice-effect picker and two talk controls, and
 * forwards the choices to the injected capture service and ducking mixer. The device list is read
 * once at initialization. The chosen device id is kept only in this component and is used when
 * capture starts. Push to Talk and the On Air latch set separate mixer flags, and each of them
 * calls StartCapture when it turns on.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Elnotia.Audio;

namespace Elnotia.UI.Components;

public class MicControlCard : ComponentBase
{
    [Inject] private VoiceEffectLoader EffectLoader { get; set; } = null!;
    [Inject] private MicrophoneCaptureService MicService { get; set; } = null!;
    [Inject] private AudioDuckingMixer Mixer { get; set; } = null!;

    /// <summary>
    /// Filled only in OnInitialized, so a microphone that appears later is not listed until the
    /// component is initialized again.
    /// </summary>
    private IEnumerable<MicrophoneDevice> Devices = Array.Empty<MicrophoneDevice>();
    /// <summary>
    /// Starts empty so it matches the default option, whose value is empty. Until a device is
    /// picked, StartCapture receives an empty id. Changing the selection affects only the next
    /// StartCapture call and does nothing to capture that is already running.
    /// </summary>
    private string SelectedDeviceId = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "elnotia-card");
        builder.AddMarkupContent(2, "<h4 style=\"color: white; margin-top: 0;\">Microphone</h4>\n    \n    ");

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "mb-3");
        builder.OpenElement(5, "select");
        builder.AddAttribute(6, "class", "form-select bg-dark text-white border-secondary");
        builder.AddAttribute(7, "value", BindConverter.FormatValue(SelectedDeviceId));
        builder.AddAttribute(8, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => SelectedDeviceId = value, SelectedDeviceId));
        builder.SetUpdatesAttributeName("value");
        builder.OpenElement(9, "option");
        // A value attribute with no content renders as an empty value, which maps back to an empty
        // SelectedDeviceId when this option is chosen.
        builder.AddAttribute(10, "value");
        builder.AddContent(11, "(System Default Microphone)");
        builder.CloseElement();
        foreach (var device in Devices)
        {
            builder.OpenElement(12, "option");
            builder.AddAttribute(13, "value", device.Id);
            builder.AddContent(14, device.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(15, "\n\n    ");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "mb-3");
        builder.AddMarkupContent(18, "<label class=\"form-label text-secondary small\">Voice Effect</label>\n        ");
        builder.OpenElement(19, "select");
        builder.AddAttribute(20, "class", "form-select bg-dark text-white border-secondary");
        builder.AddAttribute(21, "value", BindConverter.FormatValue(MicService.CurrentEffect));
        // Bound straight to the service property with no local copy, so a pick takes effect on
        // MicService at once and each render reads it back from there.
        builder.AddAttribute(22, "onchange", EventCallback.Factory.CreateBinder(this, (string value) => MicService.CurrentEffect = value, MicService.CurrentEffect));
        builder.SetUpdatesAttributeName("value");
        foreach (var provider in EffectLoader.AvailableProviders)
        {
            builder.OpenElement(23, "option");
            builder.AddAttribute(24, "value", provider.Id);
            builder.AddContent(25, provider.Name);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(26, "\n\n    ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "d-flex align-items-center");
        builder.OpenElement(29, "button");
        builder.AddAttribute(30, "class", "btn btn-outline-danger me-2");
        // Holding the button keeps talk active: mousedown sets the flag and starts capture,
        // mouseup only clears the flag. Leaving the button clears it too, since a release
        // outside the button raises no mouseup here.
        builder.AddAttribute(31, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, PttDown));
        builder.AddAttribute(32, "onmouseup", EventCallback.Factory.Create<MouseEventArgs>(this, PttUp));
        builder.AddAttribute(33, "onmouseleave", EventCallback.Factory.Create<MouseEventArgs>(this, PttUp));
        builder.AddContent(34, "Push To Talk");
        builder.CloseElement();
        builder.AddMarkupContent(35, "\n        ");
        builder.OpenElement(36, "button");
        // The class is recomputed on every render, and the click callback re-renders this
        // component, so the button shows btn-danger exactly while the latch is set.
        builder.AddAttribute(37, "class", "btn " + (Mixer.LatchActive ? "btn-danger" : "btn-outline-secondary"));
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleLatch));
        builder.AddContent(39, "On Air (Latch)");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        Devices = MicService.GetDevices();
    }

    private void PttDown()
    {
        Mixer.PushToTalkActive = true;
        MicService.StartCapture(SelectedDeviceId);
    }

    private void PttUp()
    {
        // Only the push-to-talk flag changes. LatchActive is left alone, so releasing the button
        // while latched keeps the mic on air.
        Mixer.PushToTalkActive = false;
    }

    private void ToggleLatch()
    {
        // Turning the latch off only clears the flag and calls nothing on MicService.
        Mixer.LatchActive = !Mixer.LatchActive;
        if (Mixer.LatchActive)
        {
            MicService.StartCapture(SelectedDeviceId);
        }
    }
}
