/*
 * Produces short spoken radio announcements for the next track, from a local Ollama server, a
 * chat-completions cloud endpoint or a built-in template. Settings live in a JSON file under the
 * user profile. The constructor loads that file and starts model detection without waiting for it;
 * SaveConfig writes the file back. GenerateLinerAsync chooses the backend by Config.Provider, and
 * both backends send the prompt from BuildPrompt. If the backend returns nothing or throws,
 * GenerateSmartTemplate supplies the text instead. Every result passes through SanitizeScript and
 * is kept in LastGeneratedLiner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Elnotia.Audio
{
    /// <summary>
    /// Rich radio broadcasting context passed to the autonomous AI DJ brain.
    /// </summary>
    public class StationBroadcastContext
    {
        public string CurrentTrack { get; set; }
        public string CurrentArtist { get; set; }
        public string NextTrack { get; set; }
        public string NextArtist { get; set; }
        /// <summary>
        /// The template path also falls back to this same name when the context holds a blank
        /// StationName.
        /// </summary>
        public string StationName { get; set; } = "Elnotia FM";
        public string RequesterName { get; set; }
        public string CustomNotes { get; set; }
    }

    /// <summary>
    /// Custom settings representing the AI brain configurations.
    /// </summary>
    public class AiDjBrainConfig
    {
        public DjBrainProvider Provider { get; set; }
        public DjVibe Vibe { get; set; }
        /// <summary>
        /// These initializers also apply to properties missing from the saved JSON, because the
        /// deserializer builds the object with the default constructor first.
        /// </summary>
        public string OllamaEndpoint { get; set; } = "http://localhost:11434";
        public string OllamaModel { get; set; } = "llama3:latest";
        public string CloudApiEndpoint { get; set; } = "https://api.openai.com/v1";
        public string CloudApiKey { get; set; } = string.Empty;
        public string CloudModel { get; set; } = "gpt-4o-mini";
        public int MaxWords { get; set; } = 30;
        public bool AutoAnnounceEnabled { get; set; } = false;
        public int AutoAnnounceInterval { get; set; } = 3;
        public AutoBanterSchedule? BanterSchedule { get; set; }
    }

    public class AiDjBrainService
    {
        /// <summary>
        /// LoadConfig replaces this whole object, so code holding the old instance keeps the old
        /// settings.
        /// </summary>
        public AiDjBrainConfig Config { get; private set; } = new AiDjBrainConfig();
        /// <summary>
        /// RefreshOllamaModelsAsync clears this list before each request, so a reader can see it
        /// empty while a refresh is running.
        /// </summary>
        public List<string> DetectedOllamaModels { get; } = new List<string>();

        private readonly string _configPath;
        /// <summary>
        /// One client is shared by all instances; each call sets a shorter limit of its own (3, 45
        /// or 8 seconds) with a CancellationTokenSource.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Only GenerateLinerAsync sets and clears this flag; it does not stop a second call from
        /// starting.
        /// </summary>
        public bool IsGenerating { get; private set; } = false;
        public string LastGeneratedLiner { get; private set; } = string.Empty;

        public AiDjBrainService()
        {
            // If the folder cannot be created, the error is ignored here; later loads and saves
            // then fail inside their own try blocks and only log.
            string elnotiaDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".elnotia", "ai_dj");
            if (!Directory.Exists(elnotiaDir))
            {
                try { Directory.CreateDirectory(elnotiaDir); } catch { }
            }
            _configPath = Path.Combine(elnotiaDir, "brain_config.json");
            // Loading must come before the refresh, because the refresh builds its URL from
            // Config.OllamaEndpoint before its first await.
            LoadConfig();
            // The task is discarded, and all of its exceptions are caught inside the method.
            _ = RefreshOllamaModelsAsync(); // Auto-detect local models on launch
        }

        public void LoadConfig()
        {
            try
            {
                // With no file, the current Config stays as it is, which on first run is the
                // defaults.
                if (File.Exists(_configPath))
                {
                    string json = File.ReadAllText(_configPath);
                    var cfg = JsonSerializer.Deserialize<AiDjBrainConfig>(json);
                    // A file holding the JSON literal null deserializes to null and leaves Config
                    // unchanged; malformed JSON throws, which is logged and also leaves Config
                    // unchanged.
                    if (cfg != null)
                    {
                        Config = cfg;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[AiDjBrainService] Error loading config: " + ex.Message);
            }
        }

        public void SaveConfig()
        {
            try
            {
                // Enum settings such as Provider and Vibe are written as numbers, the serializer's
                // default.
                string json = JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_configPath, json);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[AiDjBrainService] Error saving config: " + ex.Message);
            }
        }

        /// <summary>
        /// Auto-detects installed lightweight open-source Ollama models (e.g. llama3.2, phi4-mini) running locally.
        /// </summary>
        public async Task<List<string>> RefreshOllamaModelsAsync()
        {
            // Clearing first means any failure below returns an empty list instead of stale names.
            DetectedOllamaModels.Clear();
            try
            {
                string url = Config.OllamaEndpoint.TrimEnd('/') + "/api/tags";
                // A short 3-second limit keeps the launch-time probe from hanging when no local
                // server is running.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                var res = await _httpClient.GetAsync(url, cts.Token);
                if (res.IsSuccessStatusCode)
                {
                    var json = await res.Content.ReadFromJsonAsync<JsonDocument>(cts.Token);
                    // Expects a body like {"models":[{"name":"..."}]}; entries with no name or an
                    // empty name are skipped.
                    if (json != null && json.RootElement.TryGetProperty("models", out var modelsArr))
                    {
                        foreach (var m in modelsArr.EnumerateArray())
                        {
                            if (m.TryGetProperty("name", out var nameProp))
                            {
                                string? name = nameProp.GetString();
                                if (!string.IsNullOrEmpty(name)) DetectedOllamaModels.Add(name);
                            }
                        }
                    }
                }
            }
            catch { }
            // Returns the same list instance as DetectedOllamaModels, not a copy.
            return DetectedOllamaModels;
        }

        /// <summary>
        /// Generates a live on-air DJ announcement liner based on present context.
        /// </summary>
        public async Task<string> GenerateLinerAsync(StationBroadcastContext context)
        {
            IsGenerating = true;
            string generated = string.Empty;
            try
            {
                // A Provider value with no case here leaves generated empty, so the template is
                // used.
                switch (Config.Provider)
                {
                    case DjBrainProvider.OllamaLocal:
                        generated = await GenerateWithOllamaAsync(context);
                        break;
                    case DjBrainProvider.CloudApi:
                        generated = await GenerateWithCloudAsync(context);
                        break;
                }

                // A backend that returns empty or whitespace text (bad status, missing field,
                // missing key) falls through to the template.
                if (string.IsNullOrWhiteSpace(generated))
                {
                    generated = GenerateSmartTemplate(context);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[AiDjBrainService] AI generation fallback: " + ex.Message);
                generated = GenerateSmartTemplate(context);
            }
            finally
            {
                IsGenerating = false;
            }

            // Sanitize output (strip markdown, quotes, extra labels)
            LastGeneratedLiner = SanitizeScript(generated);
            // A reply that sanitizes to nothing (all code fence or brackets) takes the template too.
            if (LastGeneratedLiner.Length == 0) LastGeneratedLiner = SanitizeScript(GenerateSmartTemplate(context));
            return LastGeneratedLiner;
        }

        private async Task<string> GenerateWithOllamaAsync(StationBroadcastContext context)
        {
            string prompt = BuildPrompt(context);
            string endpoint = Config.OllamaEndpoint.TrimEnd('/') + "/api/generate";

            // With stream set to false, Ollama returns one JSON object whose "response" field
            // holds the whole text; num_predict caps the output at 60 tokens.
            var reqBody = new
            {
                model = string.IsNullOrWhiteSpace(Config.OllamaModel) ? "llama3:latest" : Config.OllamaModel,
                prompt = prompt,
                stream = false,
                options = new { temperature = 0.7, num_predict = 60 }
            };

            // 45 seconds lies below the client's 60-second timeout, so this token is what normally
            // ends a slow local request.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var response = await _httpClient.PostAsJsonAsync(endpoint, reqBody, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                return string.Empty;
            }

            var json = await response.Content.ReadFromJsonAsync<JsonDocument>(cts.Token);
            if (json != null && json.RootElement.TryGetProperty("response", out var textProp))
            {
                return textProp.GetString() ?? string.Empty;
            }

            return string.Empty;
        }

        private async Task<string> GenerateWithCloudAsync(StationBroadcastContext context)
        {
            // With no key, no request is sent, and the caller falls back to the template.
            if (string.IsNullOrWhiteSpace(Config.CloudApiKey)) return string.Empty;

            string prompt = BuildPrompt(context);
            string endpoint = Config.CloudApiEndpoint.TrimEnd('/') + "/chat/completions";

            using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Config.CloudApiKey);

            var reqBody = new
            {
                model = string.IsNullOrWhiteSpace(Config.CloudModel) ? "gpt-4o-mini" : Config.CloudModel,
                messages = new[]
                {
                    new { role = "system", content = "You are a professional FM radio co-host and DJ. Write only the exact words you will say on air. Never use quotes, stage directions, asterisks, or introductory commentary." },
                    new { role = "user", content = prompt }
                },
                max_tokens = 60,
                temperature = 0.7
            };

            req.Content = JsonContent.Create(reqBody);
            // At 8 seconds, a slow cloud reply throws cancellation, which GenerateLinerAsync
            // catches before using the template.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            var response = await _httpClient.SendAsync(req, cts.Token);

            if (!response.IsSuccessStatusCode)
            {
                return string.Empty;
            }

            var json = await response.Content.ReadFromJsonAsync<JsonDocument>(cts.Token);
            // Reads choices[0].message.content; GetProperty throws if "message" is missing, and
            // the caller handles that exception.
            if (json != null && json.RootElement.TryGetProperty("choices", out var choices) && choices.GetArrayLength() > 0)
            {
                var firstChoice = choices[0];
                var message = firstChoice.GetProperty("message");
                if (message.TryGetProperty("content", out var content))
                {
                    return content.GetString() ?? string.Empty;
                }
            }

            return string.Empty;
        }

        private string BuildPrompt(StationBroadcastContext context)
        {
            // Values with no case of their own get the generic friendly description.
            string vibeDesc = Config.Vibe switch
            {
                DjVibe.HighEnergyTop40 => "High energy, punchy, exciting commercial radio style.",
                DjVibe.LateNightChill => "Late-night, sultry, relaxed, smooth and intimate FM tone.",
                DjVibe.ClassicRock => "Edgy, passionate, authentic rock radio DJ vibe.",
                DjVibe.ShortPunchy => "Ultra short, punchy (under 10 words), straight to the song.",
                _ => "Friendly, engaging, professional radio personality."
            };

            // The featured track falls back to the current one: with NextTrack blank and
            // CurrentTrack "Song A", the prompt features "Song A".
            string nextSong = string.IsNullOrWhiteSpace(context.NextTrack) ? context.CurrentTrack : context.NextTrack;
            // A whitespace NextArtist falls back to CurrentArtist even when that is null, and the
            // null then becomes "featured artist" in the line below.
            string? nextArtist = string.IsNullOrWhiteSpace(context.NextArtist) ? context.CurrentArtist : context.NextArtist;

            var sb = new StringBuilder();
            sb.AppendLine($"Role: Live broadcast radio DJ for station '{context.StationName}'.");
            sb.AppendLine($"Vibe: {vibeDesc}");
            // Formats local time with the current culture's AM/PM designator, e.g. 9:05 PM.
            sb.AppendLine($"Current Time: {DateTime.Now:h:mm tt}.");

            if (!string.IsNullOrWhiteSpace(nextSong))
            {
                sb.AppendLine($"Featured Track: '{nextSong}' by {nextArtist ?? "featured artist"}.");
            }

            // Both lines are added only when both tracks are set and differ, the same test the
            // template uses for its transition line.
            if (!string.IsNullOrWhiteSpace(context.CurrentTrack) && !string.IsNullOrWhiteSpace(context.NextTrack) && context.CurrentTrack != context.NextTrack)
            {
                sb.AppendLine($"Just spun: '{context.CurrentTrack}' by {context.CurrentArtist ?? "the artist"}.");
                sb.AppendLine($"Playing right now: '{context.NextTrack}' by {context.NextArtist ?? "the artist"}.");
            }

            if (!string.IsNullOrWhiteSpace(context.RequesterName))
            {
                sb.AppendLine($"Listener request shoutout: {context.RequesterName}.");
            }

            if (!string.IsNullOrWhiteSpace(context.CustomNotes)) sb.AppendLine($"Host's liner to build on: {context.CustomNotes}");

            // Names nextSong and nextArtist even if they are blank; the 25-word limit is fixed
            // here and does not come from Config.
            sb.AppendLine($"Task: Announce the music on air. You MUST explicitly name the track '{nextSong}' and artist '{nextArtist}'. Keep it under 25 words. Output ONLY the exact words to speak on air.");

            return sb.ToString();
        }

        private string GenerateSmartTemplate(StationBroadcastContext context)
        {
            // The template always gives a usable sentence, because every blank field is replaced
            // with a generic phrase.
            string station = string.IsNullOrWhiteSpace(context.StationName) ? "Elnotia FM" : context.StationName;
            // Track priority is NextTrack, then CurrentTrack, then the phrase "this track"; artist
            // follows the same order below.
            string song = string.IsNullOrWhiteSpace(context.NextTrack) ? (string.IsNullOrWhiteSpace(context.CurrentTrack) ? "this track" : context.CurrentTrack) : context.NextTrack;
            string artist = string.IsNullOrWhiteSpace(context.NextArtist) ? (string.IsNullOrWhiteSpace(context.CurrentArtist) ? "featured artist" : context.CurrentArtist) : context.NextArtist;
            string time = DateTime.Now.ToString("h:mm tt");

            // A requester shoutout comes before the transition and vibe lines, whatever else the
            // context holds.
            if (!string.IsNullOrWhiteSpace(context.RequesterName))
            {
                return $"Going out to {context.RequesterName}, this is {song} by {artist}, right here on {station}!";
            }

            if (!string.IsNullOrWhiteSpace(context.CurrentTrack) && !string.IsNullOrWhiteSpace(context.NextTrack) && context.CurrentTrack != context.NextTrack)
            {
                // Each track keeps its own artist here; a blank one reads as "featured artist", as
                // in the other lines.
                string lastArtist = string.IsNullOrWhiteSpace(context.CurrentArtist) ? "featured artist" : context.CurrentArtist;
                string nextArtist = string.IsNullOrWhiteSpace(context.NextArtist) ? "featured artist" : context.NextArtist;
                return $"That was {context.CurrentTrack} by {lastArtist}. Right now on {station}, here comes {context.NextTrack} from {nextArtist}!";
            }

            // For example, HighEnergyTop40 with station "Elnotia FM", time 9:05 PM and song "X" by
            // "Y" gives "Turn it up! It's 9:05 PM on Elnotia FM, and here is X by Y!".
            return Config.Vibe switch
            {
                DjVibe.HighEnergyTop40 => $"Turn it up! It's {time} on {station}, and here is {song} by {artist}!",
                DjVibe.LateNightChill => $"Settling in with {station} at {time}. Enjoy {song} from {artist}.",
                DjVibe.ClassicRock => $"Crank it up! You're locked into {station}, and this is {song} by {artist}!",
                DjVibe.ShortPunchy => $"{station}, {time}. Next up: {song} by {artist}.",
                _ => $"You're listening to {station}. Here is {song} by {artist}."
            };
        }

        /// <summary>
        /// Removes code fences, asterisks, and parenthesized and bracketed text, strips quote marks
        /// from the ends, and then drops a leading speaker label; the order matters, because the
        /// label check only matches at the start of what remains.
        /// </summary>
        private static string SanitizeScript(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

            string cleaned = raw.Trim();
            // Singleline lets a fence span several lines, and the lazy match removes each fenced
            // block on its own instead of everything from the first fence to the last.
            cleaned = Regex.Replace(cleaned, @"```.*?```", "", RegexOptions.Singleline);
            // Every asterisk is removed, but quotes, backticks and spaces are trimmed only at the
            // two ends of the text.
            cleaned = cleaned.Replace("**", "").Replace("*", "").Trim('"', '\'', '`', ' ');
            // This also removes parentheses inside the words themselves, so "Song (Remix)" becomes
            // "Song".
            cleaned = Regex.Replace(cleaned, @"\([^\)]*\)", "").Trim();
            cleaned = Regex.Replace(cleaned, @"\[[^\]]*\]", "").Trim();

            // Remove common AI prefixes like "DJ:" or "Announcer:"
            cleaned = Regex.Replace(cleaned, @"^(DJ|Host|Announcer|Script|Voice):\s*", "", RegexOptions.IgnoreCase).Trim();

            return cleaned;
        }
    }
}
