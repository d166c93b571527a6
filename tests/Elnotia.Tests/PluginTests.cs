/*
 * Checks that the plugin loader lists files from .elnotia/plugins under the test home, reads their
 * metadata, and keeps an on/off toggle across reloads and new loaders. The loader starts empty,
 * and files written afterwards appear only after ReloadPlugins.
 */
using Elnotia.Plugins;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class PluginTests
{
    [Fact]
    public void PluginFilesAreListedAndToggleIsKept()
    {
        using var home = new TestHome();
        using var provider = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var loader = provider.GetRequiredService<PluginLoader>();
        Assert.Empty(loader.Plugins);

        var dir = Directory.CreateDirectory(Path.Combine(home.Path, ".elnotia", "plugins")).FullName;
        // A .json file in the folder is not listed among the plugins.
        File.WriteAllText(Path.Combine(dir, "twitch_config.json"), "{}");
        File.WriteAllText(Path.Combine(dir, "lyrics.py"), "__title__ = \"Lyrics Ticker\"\n__version__ = '1.2'\n__author__ = \"Ann\"\n");
        // Copying the Elnotia assembly gives a real .NET assembly. Its name and author both come
        // out as "Elnotia", and it starts enabled.
        File.Copy(typeof(PluginLoader).Assembly.Location, Path.Combine(dir, "Elnotia.dll"));
        loader.ReloadPlugins();
        // Ids are the file names, with the dll ahead of the py.
        Assert.Equal(new[] { "Elnotia.dll", "lyrics.py" }, loader.Plugins.Select(p => p.Id));
        var (dll, py) = (loader.Plugins[0], loader.Plugins[1]);
        Assert.Equal(("Elnotia", "Elnotia", "Assembly", true), (dll.Name, dll.Author, dll.PluginType, dll.IsEnabled));
        // The Python plugin's name, version and author are read from its __title__, __version__
        // and __author__ lines. Both single and double quotes are accepted.
        Assert.Equal(("Lyrics Ticker", "1.2", "Ann", "Python"), (py.Name, py.Version, py.Author, py.PluginType));

        loader.TogglePlugin("lyrics.py");
        loader.ReloadPlugins();
        Assert.False(loader.Plugins[1].IsEnabled);
        // A fresh loader sees the lyrics plugin off and the dll still on, so the toggle is kept
        // per file.
        Assert.Equal(new[] { true, false }, new PluginLoader().Plugins.Select(p => p.IsEnabled));
    }
}
