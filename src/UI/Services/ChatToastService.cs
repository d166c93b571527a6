using Elnotia.Metadata;

namespace Elnotia.UI.Services;

/// <summary>
/// Decides how an incoming chat message shows on the console. A message of type "toast" becomes
/// the one toast on screen; the toast it replaces goes back to a standard chat line.
/// </summary>
public class ChatToastService
{
    private readonly object _lock = new();
    private ChatMessage? _activeToast;

    public ToastEvaluation EvaluateIncoming(ChatMessage message)
    {
        var cleared = new List<ClearedToast>();
        if (message.Type != "toast") return new(false, ToastUiMode.Standard, cleared);
        lock (_lock)
        {
            if (_activeToast != null && _activeToast.Id != message.Id)
                cleared.Add(new(_activeToast, ToastUiMode.Standard));
            _activeToast = message;
        }
        return new(true, ToastUiMode.Toast, cleared);
    }
}
