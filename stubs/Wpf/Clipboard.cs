// Stand-in for the WPF clipboard of the desktop host: it keeps the text in the process.
namespace System.Windows;

public static class Clipboard
{
    private static string _text = string.Empty;

    public static void SetText(string text) => _text = text;
}
