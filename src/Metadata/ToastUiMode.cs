namespace Elnotia.Metadata;

/// <summary>
/// How a chat message shows on the console: not at all, as a plain line, or as the toast.
/// </summary>
public enum ToastUiMode
{
    Hidden,
    Standard,
    Toast
}
