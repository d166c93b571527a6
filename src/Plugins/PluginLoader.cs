/*
 * Lists the plugin files in the user's plugins folder, rebuilt at construction and by
 * ReloadPlugins; nothing here loads or runs a plugin. Each .dll is described from its version
 * resource and each .py from its module-level dunder lines. A plugin's enabled flag comes from the
 * saved set of disabled ids, which TogglePlugin updates and writes back.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Elnotia.Plugins;

/// <summary>
/// Lists the plugin assemblies (*.dll) and Python plugins (*.py) in ~/.elnotia/plugins. The ids of
/// disabled plugins are kept in plugins_state.json in the same folder.
/// </summary>
public class PluginLoader
{
    private readonly string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "plugins");
    private HashSet<string> _disabled = new();

    public List<PluginInfo> Plugins { get; private set; } = new();
    public event EventHandler? PluginsChanged;

    private string StatePath => Path.Combine(_folder, "plugins_state.json");

    public PluginLoader()
    {
        Load();
    }

    public void ReloadPlugins()
    {
        Load();
        PluginsChanged?.Invoke(this, EventArgs.Empty);
    }

    public void TogglePlugin(string id)
    {
        var plugin = Plugins.FirstOrDefault(p => p.Id == id);
        if (plugin == null) return;
        plugin.IsEnabled = !plugin.IsEnabled;
        // The set, not the PluginInfo, is what survives a reload. Ids are file names, so a renamed
        // file starts out enabled.
        if (plugin.IsEnabled) _disabled.Remove(id); else _disabled.Add(id);
        try
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(_disabled));
        }
        catch (Exception ex)
        {
            // If the save fails, the change stays in memory and the event still fires, but the
            // next reload reads whatever the file last held.
            Console.WriteLine($"[PluginLoader] Failed to save plugin state: {ex.Message}");
        }
        PluginsChanged?.Invoke(this, EventArgs.Empty);
    }

    private void Load()
    {
        var plugins = new List<PluginInfo>();
        try
        {
            // A missing file or a JSON null gives an empty set. A read or parse error jumps to the
            // catch and keeps the previous set.
            _disabled = File.Exists(StatePath) ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(StatePath)) ?? new() : new();
            if (Directory.Exists(_folder))
            {
                // Files are sorted by path, so the list order is stable across reloads. The
                // extension test ignores case, and other files are skipped.
                foreach (var file in Directory.GetFiles(_folder).Order())
                {
                    var info = Path.GetExtension(file).ToLowerInvariant() switch
                    {
                        ".dll" => ReadAssembly(file),
                        ".py" => ReadPython(file),
                        _ => null
                    };
                    if (info == null) continue;
                    info.IsEnabled = !_disabled.Contains(info.Id);
                    plugins.Add(info);
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PluginLoader] Failed to read plugins: {ex.Message}");
        }
        // Assigned even after an error, in which case Plugins holds only the files read before it.
        Plugins = plugins;
    }

    private static PluginInfo ReadAssembly(string file)
    {
        // The assembly's version resource: product name, file version and company.
        var versionInfo = FileVersionInfo.GetVersionInfo(file);
        return new PluginInfo
        {
            Id = Path.GetFileName(file),
            Name = string.IsNullOrWhiteSpace(versionInfo.ProductName) ? Path.GetFileNameWithoutExtension(file) : versionInfo.ProductName,
            Version = string.IsNullOrWhiteSpace(versionInfo.FileVersion) ? "0.0" : versionInfo.FileVersion,
            Author = versionInfo.CompanyName ?? "",
            PluginType = "Assembly"
        };
    }

    private static PluginInfo ReadPython(string file)
    {
        // Module-level dunders: __title__ = "...", __version__ = "...", __author__ = "...".
        var text = File.ReadAllText(file);
        // Only a line that starts with the dunder counts, and the value runs to the first quote of
        // either kind, so __version__ = '1.2' gives "1.2". Without a match the group is empty,
        // which leads to the fallbacks below.
        string Meta(string key) => Regex.Match(text, $@"^__{key}__\s*=\s*[""'](.*?)[""']", RegexOptions.Multiline).Groups[1].Value;
        return new PluginInfo
        {
            Id = Path.GetFileName(file),
            Name = Meta("title") is { Length: > 0 } title ? title : Path.GetFileNameWithoutExtension(file),
            Version = Meta("version") is { Length: > 0 } version ? version : "0.0",
            Author = Meta("author"),
            PluginType = "Python"
        };
    }
}
