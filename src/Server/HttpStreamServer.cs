/*
 * Runs a small ASP.NET Core app that Start builds and binds, with Map putting one address filter
 * in front of the HTML pages, the JSON endpoints and a catch-all mount route that hands each
 * listener to that station's BroadcastHub. Every request finds its station through Find and reads
 * the current profile when it runs, so settings changes apply without a restart. _lock only
 * serializes Start and Stop, while the poll and the green room list have their own locks. Pages
 * learn of branding or history changes by polling version counters that /api/state reports.
 */
using System.Net;
using System.Net.Sockets;
using Elnotia.Configuration;
using Elnotia.Metadata;

namespace Elnotia.Server;

/// <summary>
/// The station's own web server, apart from the console: each station's stream on its mount and
/// the listener website (page, green room, overlay and the JSON endpoints they poll), which feed
/// the same chat, request, reaction and poll services the console reads. Pages pick a station with
/// ?station={mount}; without it they show the primary station.
/// </summary>
public class HttpStreamServer
{
    /// <summary>
    /// PostGreenRoomMessage drops the oldest message once the list passes this size, so the 101st
    /// post evicts the first.
    /// </summary>
    private const int MaxGreenRoomMessages = 100;
    private readonly IMultiStationManager _stations;
    private readonly IProfileManager _profiles;
    private readonly IThemeService _themes;
    /// <summary>
    /// Start calls Stop while already holding this lock, which works because C# locks are reentrant
    /// on the same thread.
    /// </summary>
    private readonly object _lock = new();
    private readonly object _pollLock = new();
    private readonly List<ChatMessage> _greenRoom = new();
    private WebApplication? _app;
    private int _port;
    /// <summary>
    /// A single poll shared by every station, or null when none runs; votes change its arrays in
    /// place under _pollLock.
    /// </summary>
    private PollState? _poll;
    /// <summary>
    /// Pages compare these with the last value they saw, so only a change matters, not the number
    /// itself.
    /// </summary>
    private int _brandingVersion, _historyVersion;

    public HttpStreamServer(IMultiStationManager stations, IProfileManager profiles, IThemeService themes)
    {
        _stations = stations;
        _profiles = profiles;
        _themes = themes;
    }

    public bool IsListening => _app != null;

    public PollState? ActivePoll
    {
        get { lock (_pollLock) return _poll; }
    }

    public event EventHandler<PollState?>? PollChanged;
    public event Action<ChatMessage>? GreenRoomMessagePosted;

    /// <summary>
    /// Listens on every interface at this port; already listening there does nothing, another port
    /// moves the server. Throws when the port cannot be bound.
    /// </summary>
    public void Start(int port)
    {
        lock (_lock)
        {
            // Same port and already running: return without restarting, so connected listeners
            // keep their streams.
            if (_app != null && _port == port) return;
            Stop();
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://0.0.0.0:{port}");
            var app = builder.Build();
            // Routes and the middleware must be registered before StartAsync.
            Map(app);
            try
            {
                // Blocks until bound, so a port already in use throws to the caller here.
                app.StartAsync().GetAwaiter().GetResult();
            }
            catch
            {
                // The failed app is disposed and _app was already cleared by Stop, so IsListening
                // reads false afterwards.
                app.DisposeAsync().AsTask().Wait();
                throw;
            }
            _app = app;
            _port = port;
        }
        Console.WriteLine($"[HttpStreamServer] Listening on port {port}");
    }

    public void Stop()
    {
        lock (_lock)
        {
            if (_app == null) return;
            // Off the caller's synchronization context (the console's circuit), which the host's
            // shutdown would otherwise wait on while this thread blocks it.
            var app = _app;
            // The five-second grace covers open listener streams, which end sooner because the
            // mount route's token is linked to ApplicationStopping.
            Task.Run(async () => { await app.StopAsync(TimeSpan.FromSeconds(5)); await app.DisposeAsync(); }).Wait();
            _app = null;
        }
        Console.WriteLine("[HttpStreamServer] Stopped");
    }

    public void CreatePoll(string question, List<string> options)
    {
        // A new poll replaces the old one outright, discarding its votes and voters.
        var poll = new PollState(question, options);
        lock (_pollLock) _poll = poll;
        // Raised after the lock is released.
        PollChanged?.Invoke(this, poll);
    }

    public void EndPoll()
    {
        lock (_pollLock) _poll = null;
        PollChanged?.Invoke(this, null);
    }

    public void PostGreenRoomMessage(string sender, string text, bool isHost, string color)
    {
        var msg = new ChatMessage { Sender = sender, Text = text, IsHost = isHost, Color = color };
        // The list itself is the lock object; GetGreenRoomMessages locks the same one.
        lock (_greenRoom)
        {
            _greenRoom.Add(msg);
            if (_greenRoom.Count > MaxGreenRoomMessages) _greenRoom.RemoveAt(0);
        }
        // Raised for console posts and web posts alike, outside the lock.
        GreenRoomMessagePosted?.Invoke(msg);
    }

    public IReadOnlyList<ChatMessage> GetGreenRoomMessages()
    {
        // A copy, so callers can enumerate while new posts arrive.
        lock (_greenRoom) return _greenRoom.ToList();
    }

    /// <summary>Open pages reload the station's branding at their next poll.</summary>
    public void BroadcastBrandingUpdate() => Interlocked.Increment(ref _brandingVersion);

    /// <summary>Open pages reload the song history at their next poll.</summary>
    public void BroadcastHistoryUpdate() => Interlocked.Increment(ref _historyVersion);

    /// <summary>
    /// JSON bodies bind to these records; the pages send camelCase keys, which binding matches
    /// case-insensitively.
    /// </summary>
    private record ChatPost(string Sender, string Text, string? UserId, string? Fingerprint);
    private record RequestPost(string Query);
    private record ReactionPost(string Reaction);
    private record VotePost(string UserId, int Option);
    private record GreenRoomPost(string Pin, string Sender, string Text, string? Color, bool IsHost);

    private void Map(WebApplication app)
    {
        // Runs before every endpoint, streams included; a refused client gets an empty 403.
        app.Use(async (ctx, next) =>
        {
            if (IsAllowed(ctx.Connection.RemoteIpAddress)) await next(ctx);
            else ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
        });
        app.MapGet("/", () => Results.Content(ListenerPages.Station, "text/html; charset=utf-8"));
        app.MapGet("/greenroom", () => Results.Content(ListenerPages.GreenRoom, "text/html; charset=utf-8"));
        app.MapGet("/overlay", () => Results.Content(ListenerPages.Overlay, "text/html; charset=utf-8"));

        app.MapGet("/api/state", (string? station) =>
        {
            var s = Find(station);
            if (s == null) return Results.NotFound();
            var p = _profiles.CurrentProfile;
            // Only the counts for the current song key; with none recorded, reactions serializes
            // as null and the page shows zeros.
            var reactions = s.ReactionService.GetAllCounts().GetValueOrDefault(s.ReactionService.CurrentSongKey);
            PollState? poll;
            // The poll is global, so every station's state reports the same one.
            lock (_pollLock) poll = _poll;
            return Results.Json(new
            {
                brandingVersion = _brandingVersion,
                historyVersion = _historyVersion,
                isLive = s.IsLive,
                mount = s.Config.MountPoint,
                listeners = s.Hub.ActiveClientCount,
                nowPlaying = s.MetadataService.CurrentMetadata,
                reactions = reactions?.Counts,
                poll,
                chatEnabled = ChatOpen(s),
                requestsEnabled = RequestsOpen(s),
                historyEnabled = p.EnableSongHistory
            });
        });
        app.MapGet("/api/branding", (string? station) =>
        {
            var s = Find(station);
            if (s == null) return Results.NotFound();
            var p = _profiles.CurrentProfile;
            // A station's own field wins unless blank: a station with an empty tagline shows the
            // profile's tagline.
            string Pick(string own, string profile) => string.IsNullOrWhiteSpace(own) ? profile : own;
            return Results.Json(new
            {
                stationName = Pick(s.Config.StationName, p.StationName),
                tagline = Pick(s.Config.StationTagline, p.StationTagline),
                pageTitle = Pick(s.Config.PageTitle, p.PageTitle),
                showTitle = Pick(s.Config.ShowTitle, p.ShowTitle),
                hostName = Pick(s.Config.HostName, p.HostName),
                genre = Pick(s.Config.GenreTag, p.GenreTag),
                accent = p.AccentColor,
                theme = _themes.GetTheme(p.WebTheme)?.GetConsoleCssVariables(p.AccentColor) ?? new Dictionary<string, string> { ["--accent"] = p.AccentColor },
                navLinks = p.CustomNavLinks,
                reactors = p.VisualizerReactors.Where(r => r.IsEnabled),
                defaultVisualizer = p.DefaultVisualizerMode,
                dynamicBackdrop = p.EnableDynamicBackdrop,
                stations = _stations.GetAllStations().Select(x => new { name = x.Config.Name, mount = x.Config.MountPoint })
            });
        });
        // Reading and posting chat both need chat switched on for the profile and the station,
        // else 403.
        app.MapGet("/api/chat", (string? station) =>
            Find(station) is { } s && ChatOpen(s) ? Results.Json(s.ChatService.GetRecentMessages()) : Results.StatusCode(403));
        app.MapPost("/api/chat", (ChatPost post, string? station) =>
        {
            // The nickname blacklist matches substrings ignoring case, so an entry "admin" rejects
            // "SuperAdmin".
            if (Find(station) is not { } s || !ChatOpen(s) || string.IsNullOrWhiteSpace(post.Sender) || string.IsNullOrWhiteSpace(post.Text)
                || _profiles.CurrentProfile.NicknameBlacklist.Any(w => post.Sender.Contains(w, StringComparison.OrdinalIgnoreCase)))
                return Results.StatusCode(403);
            var msg = s.ChatService.PostListenerMessage(post.Sender.Trim(), post.Text.Trim(), post.UserId, post.Fingerprint);
            // A null from the chat service, its own refusal, also becomes 403.
            return msg == null ? Results.StatusCode(403) : Results.Json(msg);
        });
        app.MapPost("/api/request", (RequestPost post, string? station) =>
        {
            if (Find(station) is not { } s || !RequestsOpen(s) || string.IsNullOrWhiteSpace(post.Query)) return Results.StatusCode(403);
            var request = s.RequestController.SubmitRequest(post.Query.Trim());
            return request == null ? Results.StatusCode(403) : Results.Json(request);
        });
        // Reactions have no feature switch; an unknown station gives 400 rather than 403.
        app.MapPost("/api/reaction", (ReactionPost post, string? station) =>
        {
            if (Find(station) is not { } s || string.IsNullOrWhiteSpace(post.Reaction)) return Results.BadRequest();
            return Results.Json(s.ReactionService.AddReaction(post.Reaction));
        });
        app.MapGet("/api/history", (string? station) =>
        {
            var p = _profiles.CurrentProfile;
            if (Find(station) is not { } s || !p.EnableSongHistory) return Results.StatusCode(403);
            return Results.Json(s.HistoryService.GetHistory(p.SongHistoryLimit));
        });
        // Voting takes no station parameter because the poll is shared.
        app.MapPost("/api/poll", (VotePost post) =>
        {
            PollState? poll;
            lock (_pollLock)
            {
                poll = _poll;
                if (poll == null) return Results.NotFound();
                // Option must index Votes: a three-option poll accepts 0 to 2.
                if (post.Option < 0 || post.Option >= poll.Votes.Length || string.IsNullOrWhiteSpace(post.UserId)) return Results.BadRequest();
                // Each user id counts once; a repeat vote returns 409 and leaves the counts
                // unchanged.
                if (!poll.Voters.Add(post.UserId)) return Results.Conflict();
                poll.Votes[post.Option]++;
            }
            PollChanged?.Invoke(this, poll);
            return Results.Json(poll);
        });
        app.MapGet("/api/greenroom", (string? pin) => PinMatches(pin)
            ? Results.Json(GetGreenRoomMessages().Select(m => new { id = m.Id, sender = m.Sender, text = m.Text, color = m.Color, isHost = m.IsHost, timestamp = m.Timestamp }))
            : Results.StatusCode(403));
        app.MapPost("/api/greenroom", (GreenRoomPost post, HttpContext ctx) =>
        {
            if (!PinMatches(post.Pin)) return Results.StatusCode(403);
            if (string.IsNullOrWhiteSpace(post.Sender) || string.IsNullOrWhiteSpace(post.Text)) return Results.BadRequest();
            // Only the studio machine itself may post as the host.
            bool isHost = post.IsHost && IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress!);
            // Without a colour, the host gets purple and guests green.
            PostGreenRoomMessage(post.Sender.Trim(), post.Text.Trim(), isHost, post.Color ?? (isHost ? "#a855f7" : "#22c55e"));
            return Results.Ok();
        });

        // Literal routes above take precedence over this parameter route, so only other
        // single-segment paths land here.
        app.MapGet("/{mount}", async (string mount, HttpContext ctx) =>
        {
            var s = Find(mount);
            if (s == null)
            {
                ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            // The format name is parsed ignoring case; an unknown name falls back to audio/mpeg,
            // while "opus" gives audio/ogg.
            string contentType = Enum.TryParse(s.Config.AudioFormat, true, out Encoding.AudioFormat f) ? f switch
            {
                Encoding.AudioFormat.Aac => "audio/aac",
                Encoding.AudioFormat.Opus => "audio/ogg",
                Encoding.AudioFormat.Flac => "audio/flac",
                _ => "audio/mpeg"
            } : "audio/mpeg";
            // Ends the stream when the client disconnects or the server shuts down.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            // False means off air with nothing written, so the status can still be set.
            if (!await s.Hub.ServeAsync(ctx.Response, contentType, cts.Token))
                ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        });
    }

    /// <summary>
    /// The station on this mount; no mount, or the profile's StreamMountPoint (the address the
    /// console shows), gives the primary station.
    /// </summary>
    private StationPipeline? Find(string? mount)
    {
        var all = _stations.GetAllStations();
        // With no station flagged primary, the active station stands in.
        var primary = all.FirstOrDefault(s => s.Config.IsPrimary) ?? _stations.GetActiveStation();
        if (string.IsNullOrEmpty(mount)) return primary;
        // Slashes are trimmed on both sides, so "/live" and "live/" both match a mount "live".
        mount = mount.Trim('/');
        // An exact mount match wins; otherwise the profile's StreamMountPoint is an alias for the
        // primary station, and anything else is null.
        return all.FirstOrDefault(s => s.Config.MountPoint.Trim('/').Equals(mount, StringComparison.OrdinalIgnoreCase))
            ?? (mount.Equals(_profiles.CurrentProfile.StreamMountPoint.Trim('/'), StringComparison.OrdinalIgnoreCase) ? primary : null);
    }

    private bool ChatOpen(StationPipeline s) => _profiles.CurrentProfile.EnableChat && s.Config.EnableChat;

    /// <summary>
    /// Requests need the profile switch, the station switch and the controller's own flag.
    /// </summary>
    private bool RequestsOpen(StationPipeline s) => _profiles.CurrentProfile.EnableSongRequests && s.Config.EnableSongRequests && s.RequestController.IsEnabled;

    /// <summary>
    /// An empty or missing pin always fails, so an unset passcode keeps the green room closed.
    /// </summary>
    private bool PinMatches(string? pin) =>
        !string.IsNullOrEmpty(pin) && pin == _profiles.CurrentProfile.GreenRoomPasscode;

    /// <summary>
    /// The studio machine is always served. Others need EnableNetworkAccess, and with
    /// RestrictToLocalNetwork an address of a private range.
    /// </summary>
    private bool IsAllowed(IPAddress? ip)
    {
        if (ip == null) return false;
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        var profile = _profiles.CurrentProfile;
        if (!profile.EnableNetworkAccess) return false;
        if (!profile.RestrictToLocalNetwork) return true;
        // IPv6 counts as local when link-local, unique-local or site-local.
        if (ip.AddressFamily == AddressFamily.InterNetworkV6) return ip.IsIPv6LinkLocal || ip.IsIPv6UniqueLocal || ip.IsIPv6SiteLocal;
        var b = ip.GetAddressBytes();
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }
}
