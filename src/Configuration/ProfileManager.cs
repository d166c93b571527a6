/*
 * Every lookup scans the profiles folder again and matches the file name without regard to case,
 * so the casing on disk becomes the profile name when one is loaded. Read and Write turn JSON and
 * I/O errors into a console line plus null or false. The constructor sets CurrentProfile, and
 * LoadProfile replaces it only when loading succeeds. SaveProfile writes whichever profile it is
 * given, not only the current one. ExportProfile throws FileNotFoundException for an unknown name.
 */
using System.Text.Json;

namespace Elnotia.Configuration;

public interface IProfileManager
{
    ElnotiaProfile CurrentProfile { get; }
    void SaveProfile(ElnotiaProfile profile);
    List<string> GetAvailableProfiles();
    void LoadProfile(string name);
    bool DuplicateProfile(string sourceName, string newName);
    bool DeleteProfile(string name);
    void ExportProfile(string name, string path);
    bool ImportProfile(string path, out string name);
}

/// <summary>
/// Keeps each stream profile as ~/.elnotia/profiles/{name}.json. Names match without regard to
/// case, as the console compares them. A first start writes "Default" with one primary station;
/// "Default" is the fallback and cannot be deleted.
/// </summary>
public class ProfileManager : IProfileManager
{
    private const string DefaultName = "Default";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly string _profilesDir;

    public ElnotiaProfile CurrentProfile { get; private set; }

    public ProfileManager()
    {
        _profilesDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "profiles");
        Directory.CreateDirectory(_profilesDir);
        var file = FindFile(DefaultName);
        // An unreadable Default.json falls back to a fresh default in memory, but it is not
        // overwritten, because the write below happens only when no file exists.
        CurrentProfile = (file != null ? Read(file) : null) ?? CreateDefault();
        // Forced so that a Default.json whose stored name differs still acts as the fallback
        // profile.
        CurrentProfile.ProfileName = DefaultName;
        if (file == null) Write(CurrentProfile);
    }

    private static ElnotiaProfile CreateDefault()
    {
        var profile = new ElnotiaProfile { ProfileName = DefaultName };
        // The station takes its branding from the new profile; both start with the mount point
        // "stream".
        var station = new StationConfig { Name = "Main Station", StationName = profile.StationName, GenreTag = profile.GenreTag, IsPrimary = true };
        profile.Stations.Add(station);
        profile.ActiveStationId = station.Id;
        return profile;
    }

    /// <summary>
    /// Overwrites an existing file found in any casing and keeps that file's name.
    /// </summary>
    public void SaveProfile(ElnotiaProfile profile) => Write(profile);

    /// <summary>
    /// The current profile comes first, so a picker that starts on the first entry keeps it.
    /// </summary>
    public List<string> GetAvailableProfiles() =>
        Directory.GetFiles(_profilesDir, "*.json")
            .Select(f => Path.GetFileNameWithoutExtension(f))
            .OrderBy(n => !n.Equals(CurrentProfile.ProfileName, StringComparison.OrdinalIgnoreCase))
            .ThenBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// A missing or unreadable profile leaves the current one in place.
    /// </summary>
    public void LoadProfile(string name)
    {
        var file = FindFile(name);
        var profile = file != null ? Read(file) : null;
        if (profile == null)
        {
            Console.WriteLine($"[ProfileManager] Profile '{name}' not found or unreadable; keeping '{CurrentProfile.ProfileName}'.");
            return;
        }
        // The file name, not the stored name, becomes ProfileName: a file "Night.json" holding
        // "ProfileName": "Day" loads as "Night".
        profile.ProfileName = Path.GetFileNameWithoutExtension(file);
        CurrentProfile = profile;
    }

    public bool DuplicateProfile(string sourceName, string newName)
    {
        // A null name stays null and is refused by IsValidName.
        newName = newName?.Trim();
        var source = FindFile(sourceName);
        // Refused when a profile with the new name already exists in any casing.
        if (!IsValidName(newName) || source == null || FindFile(newName) != null) return false;
        var copy = Read(source);
        if (copy == null) return false;
        copy.ProfileName = newName;
        return Write(copy);
    }

    public bool DeleteProfile(string name)
    {
        var file = FindFile(name);
        // The given name is checked, so "DEFAULT" and "default" are refused too.
        if (file == null || string.Equals(name, DefaultName, StringComparison.OrdinalIgnoreCase)) return false;
        File.Delete(file);
        return true;
    }

    public void ExportProfile(string name, string path)
    {
        var file = FindFile(name) ?? throw new FileNotFoundException($"Profile '{name}' not found.");
        // Overwrites an existing file at the target path.
        File.Copy(file, path, true);
    }

    /// <summary>
    /// Takes the profile under the name stored in the file; a file that is not a profile, or one
    /// whose name is taken, is refused.
    /// </summary>
    public bool ImportProfile(string path, out string name)
    {
        // Stays empty on every refusal.
        name = "";
        var profile = Read(path);
        // Unlike LoadProfile, the name stored inside the file decides; a file without ProfileName
        // gets "" and is refused.
        if (profile == null || !IsValidName(profile.ProfileName) || FindFile(profile.ProfileName) != null) return false;
        if (!Write(profile)) return false;
        name = profile.ProfileName;
        return true;
    }

    private string? FindFile(string name) =>
        Directory.GetFiles(_profilesDir, "*.json")
            .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// On Linux GetInvalidFileNameChars lists only '/' and '\0', so the backslash is checked
    /// separately to keep names that work on Windows as well.
    /// </summary>
    private static bool IsValidName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name.IndexOf('\\') < 0;

    private static ElnotiaProfile? Read(string file)
    {
        try
        {
            // A file holding only the JSON literal null gives null here without an exception;
            // exceptions other than the three below propagate.
            return JsonSerializer.Deserialize<ElnotiaProfile>(File.ReadAllText(file));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Console.WriteLine($"[ProfileManager] Cannot read profile '{file}': {ex.Message}");
            return null;
        }
    }

    private bool Write(ElnotiaProfile profile)
    {
        if (!IsValidName(profile.ProfileName))
        {
            Console.WriteLine($"[ProfileManager] Invalid profile name '{profile.ProfileName}'; not saved.");
            return false;
        }
        try
        {
            // Reuses an existing file found in any casing, so a change of case does not create a
            // second file on a case-sensitive file system.
            var file = FindFile(profile.ProfileName) ?? Path.Combine(_profilesDir, profile.ProfileName + ".json");
            File.WriteAllText(file, JsonSerializer.Serialize(profile, JsonOptions));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Console.WriteLine($"[ProfileManager] Error saving profile '{profile.ProfileName}': {ex.Message}");
            return false;
        }
    }
}
