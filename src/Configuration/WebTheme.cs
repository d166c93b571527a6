namespace Elnotia.Configuration;

/// <summary>
/// A listener-website theme and the console CSS variables that match it.
/// </summary>
public class WebTheme
{
    private readonly string _defaultAccent;
    private readonly Dictionary<string, string> _variables;

    public bool IsLight { get; }

    internal WebTheme(bool isLight, string defaultAccent, Dictionary<string, string> variables)
    {
        IsLight = isLight;
        _defaultAccent = defaultAccent;
        _variables = variables;
    }

    /// <summary>
    /// The theme's colours plus "--accent"; a blank accent takes the theme's own.
    /// </summary>
    public Dictionary<string, string> GetConsoleCssVariables(string? accent) =>
        new(_variables) { ["--accent"] = string.IsNullOrWhiteSpace(accent) ? _defaultAccent : accent };
}
