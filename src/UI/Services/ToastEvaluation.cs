/*
 * Records a toast decision: its UI mode, plus earlier messages cleared, each with a target mode.
 */
using Elnotia.Metadata;

namespace Elnotia.UI.Services;

public record ToastEvaluation(bool IsToast, ToastUiMode IncomingUi, IReadOnlyList<ClearedToast> ClearedMessages);

public record ClearedToast(ChatMessage Message, ToastUiMode TargetUi);
