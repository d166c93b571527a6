/*
 * Holds a fixed table built once. Each theme is a light flag, an accent colour and seven CSS
 * custom properties. Dark and Light build the same shape and differ only in the flag and in the
 * text and muted colours.
 */
namespace Elnotia.Configuration;

public interface IThemeService
{
    WebTheme? GetTheme(string name);
}

/// <summary>
/// The website themes by key ("midnight", "neon" dark; "daylight", "paper" light),
/// matched without regard to case. An unknown key gives null, and the console keeps its base
/// dark styles.
/// </summary>
public class ThemeService : IThemeService
{
    /// <summary>
    /// Case-insensitive keys, so "Midnight" finds the same theme as the profile's default
    /// "midnight".
    /// </summary>
    private static readonly Dictionary<string, WebTheme> Themes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["midnight"] = Dark("#00d2ff", "#0b0e14", "#0d1017", "#1c2230", "#141923", "#232c3d"),
        ["neon"] = Dark("#d946ef", "#0c0716", "#140b22", "#2a1a45", "#1b1030", "#3b2560"),
        ["daylight"] = Light("#0284c7", "#f1f3f7", "#ffffff", "#e2e8f0", "#f8fafc", "#cbd5e1"),
        ["paper"] = Light("#b45309", "#f7f3ea", "#fffdf8", "#e7dfcf", "#fbf7ee", "#d6cbb5")
    };

    /// <summary>
    /// The null check is needed because Dictionary.TryGetValue throws on a null key.
    /// </summary>
    public WebTheme? GetTheme(string name) =>
        name != null && Themes.TryGetValue(name, out var theme) ? theme : null;

    /// <summary>
    /// Passes false as the first argument, where Light passes true, and uses light text on dark
    /// backgrounds.
    /// </summary>
    private static WebTheme Dark(string accent, string bg, string topbar, string topbarBorder, string pill, string pillBorder) =>
        new(false, accent, Variables(bg, "#f1f5f9", "#94a3b8", topbar, topbarBorder, pill, pillBorder));

    private static WebTheme Light(string accent, string bg, string topbar, string topbarBorder, string pill, string pillBorder) =>
        new(true, accent, Variables(bg, "#0f172a", "#64748b", topbar, topbarBorder, pill, pillBorder));

    /// <summary>
    /// A new dictionary for each theme; the keys are CSS custom property names.
    /// </summary>
    private static Dictionary<string, string> Variables(string bg, string text, string muted, string topbar, string topbarBorder, string pill, string pillBorder) => new()
    {
        ["--bg-main"] = bg,
        ["--text-main"] = text,
        ["--text-muted"] = muted,
        ["--topbar-bg"] = topbar,
        ["--topbar-border"] = topbarBorder,
        ["--pill-bg"] = pill,
        ["--pill-border"] = pillBorder
    };
}
