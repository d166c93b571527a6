/*
 * Keeps custom voice profiles on disk as one folder per profile under the user's home directory,
 * each folder holding a profile.json and a copied reference audio file. The constructor creates
 * the root folder and fills Profiles from disk. CreateProfileAsync writes a new folder and appends
 * to that same list, while DeleteProfile removes both the folder and the list entry.
 * CreateProfileAsync names each folder after the profile's Id, and DeleteProfile relies on that to
 * find the files. Directory, load and delete failures are logged to the console, while
 * CreateProfileAsync throws on bad input or failed file work.
 */
using System.IO;
using System.Text.Json;

namespace Elnotia.Audio;

/// <summary>
/// User-created custom voice profile, storing name, reference audio path, and cloning engine type.
/// </summary>
public class CustomVoiceProfile
{
    /// <summary>
    /// The default GUID is replaced by CreateProfileAsync, and by the stored value when
    /// profile.json contains an Id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public string ReferenceAudioPath { get; set; } = string.Empty;
    public VoiceCloningEngineType EngineType { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string Description { get; set; } = string.Empty;
}

/// <summary>
/// Manages persistent storage, creation, and loading of user-created custom voice profiles
/// inside %USERPROFILE%\.elnotia\voices\.
/// </summary>
public class VoiceProfileManager
{
    private readonly string _storageRoot;
    public List<CustomVoiceProfile> Profiles { get; } = new List<CustomVoiceProfile>();

    public VoiceProfileManager()
    {
        _storageRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "voices");
        // A failure here is only logged, so LoadAllProfiles then finds no directory and returns
        // with an empty list.
        EnsureDirectoryExists(_storageRoot);
        LoadAllProfiles();
    }

    public string StorageRoot => _storageRoot;

    private static void EnsureDirectoryExists(string path)
    {
        try
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VoiceProfileManager] Failed to create directory '{path}': {ex.Message}");
        }
    }

    public void LoadAllProfiles()
    {
        // Calling this again reloads from disk and discards any in-memory entries.
        Profiles.Clear();
        if (!Directory.Exists(_storageRoot)) return;

        try
        {
            var subDirs = Directory.GetDirectories(_storageRoot);
            foreach (var subDir in subDirs)
            {
                var jsonPath = Path.Combine(subDir, "profile.json");
                if (File.Exists(jsonPath))
                {
                    try
                    {
                        // A corrupt or unreadable profile.json is skipped silently, so one bad
                        // folder does not stop the others from loading.
                        var profile = JsonSerializer.Deserialize<CustomVoiceProfile>(File.ReadAllText(jsonPath));
                        if (profile != null && !string.IsNullOrWhiteSpace(profile.Name))
                        {
                            Profiles.Add(profile);
                        }
                    }
                    catch { }
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VoiceProfileManager] Error loading profiles: {ex.Message}");
        }
    }

    public async Task<CustomVoiceProfile> CreateProfileAsync(string name, string sourceAudioPath, VoiceCloningEngineType engineType, string description = "")
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("Profile name cannot be empty.", nameof(name));

        if (!File.Exists(sourceAudioPath))
            throw new FileNotFoundException("Source reference audio not found.", sourceAudioPath);

        // This value names the folder and becomes the profile's Id.
        var safeId = Guid.NewGuid().ToString("N");
        var profileDir = Path.Combine(_storageRoot, safeId);
        EnsureDirectoryExists(profileDir);

        // For example, "Clip.MP3" is stored as "reference.mp3", and a source with no extension is
        // stored as "reference.wav".
        var extension = Path.GetExtension(sourceAudioPath).ToLowerInvariant();
        if (string.IsNullOrEmpty(extension)) extension = ".wav";
        var targetAudioPath = Path.Combine(profileDir, "reference" + extension);

        await Task.Run(() => File.Copy(sourceAudioPath, targetAudioPath, true));

        var profile = new CustomVoiceProfile
        {
            Id = safeId,
            Name = name.Trim(),
            ReferenceAudioPath = targetAudioPath,
            EngineType = engineType,
            CreatedAt = DateTime.UtcNow,
            Description = description.Trim()
        };

        var jsonPath = Path.Combine(profileDir, "profile.json");
        var jsonContent = JsonSerializer.Serialize(profile, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(jsonPath, jsonContent);

        // The profile is added only after both files are written, so a failed copy or write throws
        // before the list changes.
        Profiles.Add(profile);
        return profile;
    }

    public bool DeleteProfile(string profileId)
    {
        var profile = Profiles.Find(p => p.Id == profileId);
        // An unknown id returns false without touching the disk.
        if (profile == null) return false;

        var profileDir = Path.Combine(_storageRoot, profileId);
        try
        {
            if (Directory.Exists(profileDir))
            {
                Directory.Delete(profileDir, true);
            }
            // The entry is removed only after the folder deletion succeeds; if deletion throws,
            // the method returns false and the profile stays listed.
            Profiles.Remove(profile);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[VoiceProfileManager] Error deleting profile {profileId}: {ex.Message}");
            return false;
        }
    }
}
