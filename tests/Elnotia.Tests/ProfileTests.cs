/*
 * Exercises the profile manager and theme service taken from the app's service collection. The
 * profile tests cover duplicating, switching, deleting, exporting and importing, refusing clashing
 * names and non-profile files, and keeping saved settings. Resolve builds a whole new provider on
 * each call. A second Resolve therefore sees only what was saved, and it stands in for a restart.
 */
using Elnotia.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class ProfileTests
{
    private static T Resolve<T>() where T : notnull =>
        Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider().GetRequiredService<T>();

    /// <summary>
    /// Copies the current profile as "Studio B", loads it to set and save its port, then loads
    /// Default again. Callers start on Default, with Studio B differing only by port.
    /// </summary>
    private static IProfileManager WithStudioB(int port)
    {
        var pm = Resolve<IProfileManager>();
        Assert.True(pm.DuplicateProfile(pm.CurrentProfile.ProfileName, "Studio B"));
        pm.LoadProfile("Studio B");
        pm.CurrentProfile.Port = port;
        pm.SaveProfile(pm.CurrentProfile);
        pm.LoadProfile("Default");
        return pm;
    }

    [Fact]
    public void ProfileIsDuplicatedSwitchedDeletedExportedAndImported()
    {
        using var home = new TestHome();
        var pm = WithStudioB(9002);
        // Default keeps port 8080 while Studio B holds 9002.
        Assert.Equal(8080, pm.CurrentProfile.Port);
        var file = Path.Combine(home.Path, "export.json");
        pm.ExportProfile("Studio B", file);
        Assert.True(pm.DeleteProfile("Studio B"));
        Assert.Equal(new[] { "Default" }, pm.GetAvailableProfiles());

        // The import recovers the profile name from the file itself, so Studio B returns with its
        // port.
        Assert.True(pm.ImportProfile(file, out var name));
        Assert.Equal("Studio B", name);
        pm.LoadProfile(name);
        Assert.Equal(9002, pm.CurrentProfile.Port);
    }

    [Fact]
    public void TakenNamesAndForeignFilesAreRefusedWithoutOverwriting()
    {
        using var home = new TestHome();
        var pm = WithStudioB(9002);
        var exported = Path.Combine(home.Path, "export.json");
        pm.ExportProfile("Default", exported);
        // Renames the exported Default to "studio b" inside the file, a case-only variant of an
        // existing profile name.
        File.WriteAllText(exported, File.ReadAllText(exported).Replace("\"Default\"", "\"studio b\""));
        var text = Path.Combine(home.Path, "notes.json");
        File.WriteAllText(text, "not a profile");
        var other = Path.Combine(home.Path, "other.json");
        File.WriteAllText(other, "{\"Volume\": 3}");

        // Name checks ignore case: "STUDIO B" and "studio b" both clash with "Studio B".
        Assert.False(pm.DuplicateProfile("Default", "STUDIO B"));
        Assert.False(pm.ImportProfile(exported, out _));
        // Plain text is refused, and so is JSON that does not hold a profile.
        Assert.False(pm.ImportProfile(text, out _));
        Assert.False(pm.ImportProfile(other, out _));
        // The Default profile cannot be deleted.
        Assert.False(pm.DeleteProfile("Default"));
        pm.LoadProfile("Studio B");
        // Studio B still has 9002 and there are still two profiles, so no refused call overwrote
        // or added anything.
        Assert.Equal(9002, pm.CurrentProfile.Port);
        Assert.Equal(2, pm.GetAvailableProfiles().Count);
    }

    [Fact]
    public void SavedSettingsAreThereAfterRestart()
    {
        using var home = new TestHome();
        var p = Resolve<IProfileManager>().CurrentProfile;
        // A new profile's active station is its single primary station.
        Assert.Equal(p.ActiveStationId, Assert.Single(p.Stations, s => s.IsPrimary).Id);
        p.Port = 8123;
        p.Bitrate = 192;
        p.UiScalePercentage = 125;
        // Card layout is a list of columns, each a list of card ids. After reload, the nested
        // lists must match element by element.
        p.MultiColumnCards = new() { new() { "card-chat" }, new() { "card-queue", "card-polls" } };
        // Saving through a separate provider shows that the change is stored, not shared in
        // memory.
        Resolve<IProfileManager>().SaveProfile(p);

        var loaded = Resolve<IProfileManager>().CurrentProfile;
        Assert.Equal((8123, 192, 125), (loaded.Port, loaded.Bitrate, loaded.UiScalePercentage));
        Assert.Equal(p.MultiColumnCards, loaded.MultiColumnCards);
    }

    [Fact]
    public void LightAndDarkThemesDifferAndUnknownGivesNone()
    {
        var themes = Resolve<IThemeService>();
        var dark = themes.GetTheme("midnight");
        var light = themes.GetTheme("Daylight");
        Assert.False(dark.IsLight);
        Assert.True(light.IsLight);
        // The accent passed in comes back as --accent, while --bg-main differs between light and
        // dark.
        var lightVars = light.GetConsoleCssVariables("#ff0000");
        Assert.NotEqual(dark.GetConsoleCssVariables("#ff0000")["--bg-main"], lightVars["--bg-main"]);
        Assert.Equal("#ff0000", lightVars["--accent"]);
        // An unknown theme name gives null rather than a fallback theme.
        Assert.Null(themes.GetTheme("no-such-theme"));
    }
}
