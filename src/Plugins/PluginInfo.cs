namespace Elnotia.Plugins;

/// <summary>
/// A plugin file found in ~/.elnotia/plugins; Id is its file name.
/// </summary>
public class PluginInfo
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "0.0";
    public string Author { get; set; } = "";
    public string PluginType { get; set; } = "";
    public bool IsEnabled { get; set; } = true;
}
