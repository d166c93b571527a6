using Elnotia.Metadata;
using Elnotia.UI.Services;
using Microsoft.AspNetCore.Components;

namespace Elnotia.UI.Pages;

public partial class Dashboard
{
    [Inject] private ChatToastService ActiveToastService { get; set; } = default!;

    /// <summary>
    /// Identifies this console among chat clients, so its own toasts are told apart from
    /// listeners' toasts.
    /// </summary>
    private readonly string _myFingerprint = Guid.NewGuid().ToString("N");

    /// <summary>
    /// A chat switched off for the active station is locked: listeners' messages are dropped.
    /// </summary>
    private bool IsChatLocked => !ActiveStationConfig.EnableChat;

    private static ChatMessage SetupToastMessageUI(ChatMessage msg, ToastUiMode mode)
    {
        msg.UiMode = mode;
        return msg;
    }
}
