/*
 * Renders three dashboard cards with a RenderTreeBuilder: chat moderation for listeners, polls,
 * and branding for the web page. AddListenerCardBodies stores each body under its card key in a
 * dictionary the caller passes in. Each body reads the current profile, the active poll, the chat
 * list and the reaction counts every time it renders. Buttons and inputs call the dashboard's
 * handlers or flip show flags such as ShowBansManager and ShowSongHistory, and those flags decide
 * which extra panels the next render draws.
 */
using Elnotia.Metadata;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Elnotia.UI.Pages;

public partial class Dashboard
{
    private const string ListenerMutedStyle = "color: #94a3b8;";
    private const string ListenerButtonStyle = "align-self: flex-start;";
    private const string ListenerPopupStyle = "background: #151922; border: 1px solid #38bdf8; border-radius: 8px; padding: 6px;";

    /// <summary>
    /// The indexer assigns rather than adds, so a key already in the caller's map is overwritten
    /// instead of throwing.
    /// </summary>
    private void AddListenerCardBodies(Dictionary<string, Action<RenderTreeBuilder>> bodies)
    {
        bodies["card-chat"] = ChatCardBody;
        bodies["card-polls"] = PollsCardBody;
        bodies["card-web-branding"] = WebBrandingCardBody;
    }

    /// <summary>
    /// Reads the profile once, so every row in this render shows the same profile's chat settings.
    /// The panels for bans, the blacklist and assigning a nickname come first, then the message
    /// list, then the host's input.
    /// </summary>
    private void ChatCardBody(RenderTreeBuilder b)
    {
        var p = ProfileManager.CurrentProfile;
        UiRow(b, r =>
        {
            UiCheck(r, "Chat open to listeners", p.EnableChat, _ => ToggleChatEnabled());
            // The counts in these labels are taken at render time, so they update only on the next
            // render.
            UiButton(r, $"Bans ({p.BannedUsers.Count})", () => ShowBansManager = !ShowBansManager);
            UiButton(r, $"Nickname blacklist ({p.NicknameBlacklist.Count})", () => ShowBlacklistManager = !ShowBlacklistManager, id: "blacklistToggle");
            UiButton(r, "Clear chat", ClearChat);
        });
        if (ShowBansManager)
        {
            b.OpenElement(0, "div");
            b.AddAttribute(1, "style", ListenerPopupStyle);
            // An empty ban list still opens the popup frame and shows a placeholder line instead
            // of rows.
            if (p.BannedUsers.Count == 0) UiText(b, "No banned listeners.", ListenerMutedStyle);
            // Iterates a copy of the ban list, and each lambda captures its own ban, so Unban acts
            // on the row it was drawn on.
            foreach (var ban in p.BannedUsers.ToList())
                UiRow(b, r =>
                {
                    UiText(r, $"{ban.Nickname} ({ban.UserId}) · {ban.BannedAt.ToLocalTime():g}");
                    UiButton(r, "Unban", () => UnbanUser(ban.UserId));
                });
            b.CloseElement();
        }
        if (ShowBlacklistManager)
            UiRow(b, r =>
            {
                UiInput(r, NewBlacklistWord, v => NewBlacklistWord = v, "Word refused in nicknames", id: "blacklistWord");
                UiButton(r, "Add", AddBlacklistWord, id: "blacklistAdd");
                foreach (var word in p.NicknameBlacklist.ToList())
                    UiButton(r, word + " ✕", () => RemoveBlacklistWord(word));
            }, ListenerPopupStyle);
        if (ShowAssignNicknameModal)
            UiRow(b, r =>
            {
                UiText(r, $"Nickname for {AssignTargetUser}:");
                // Cancel only clears the flag; the nickname typed so far stays in
                // NewAssignedNickname.
                UiInput(r, NewAssignedNickname, v => NewAssignedNickname = v, "New nickname");
                UiButton(r, "Assign", ConfirmAssignNickname);
                UiButton(r, "Cancel", () => ShowAssignNicknameModal = false);
            }, ListenerPopupStyle);

        b.OpenElement(2, "div");
        b.AddAttribute(3, "id", "consoleChatContainer");
        // The fixed 260px height with overflow-y: auto makes a long chat scroll inside the card
        // instead of growing it.
        b.AddAttribute(4, "style", "height: 260px; overflow-y: auto; background: #0d1117; border-radius: 8px; padding: 6px; display: flex; flex-direction: column; gap: 4px;");
        // Messages in Hidden mode are skipped and the rest keep their list order. Each message
        // gets its own region, so the sequence numbers 0–1 it reuses never clash between messages.
        foreach (var msg in ConsoleChatMessages.Where(m => m.UiMode != ToastUiMode.Hidden).ToList())
        {
            bool toast = msg.UiMode == ToastUiMode.Toast;
            b.OpenRegion(5);
            b.OpenElement(0, "div");
            // Toast messages get an amber frame and a glass prefix on the sender; all other
            // visible messages get the dark frame.
            b.AddAttribute(1, "style", "border-radius: 6px; padding: 4px 6px; " + (toast ? "background: rgba(245, 158, 11, 0.15); border: 1px solid #f59e0b;" : "background: #141923; border: 1px solid #1f2637;"));
            UiRow(b, r =>
            {
                // Sender colour is the message's own Color when set, otherwise red for the host
                // and blue for listeners.
                UiText(r, (toast ? "🥂 " : "") + msg.Sender, $"font-weight: 700; color: {msg.Color ?? (msg.IsHost ? "#ef4444" : "#38bdf8")};");
                UiText(r, msg.Timestamp.ToLocalTime().ToString("HH:mm"), ListenerMutedStyle + " flex: 1;");
                // Nickname and Ban appear only on listener messages; the host's own lines can only
                // be deleted.
                if (!msg.IsHost)
                {
                    UiButton(r, "Nickname", () => OpenAssignNickname(msg.Sender));
                    UiButton(r, "Ban", () => BanUserFromMessage(msg));
                }
                UiButton(r, "Delete", () => DeleteChatMessage(msg));
            });
            UiText(b, msg.Text, "white-space: pre-wrap; word-break: break-word;");
            b.CloseElement();
            b.CloseRegion();
        }
        b.CloseElement();

        UiRow(b, r =>
        {
            // Each change is wrapped in a ChangeEventArgs and sent through OnHostChatMessageInput,
            // the same handler a raw input event uses.
            UiInput(r, HostChatMessage, v => OnHostChatMessageInput(new ChangeEventArgs { Value = v }), "Message the listeners…", id: "hostChatInput");
            UiButton(r, "😊", ToggleHostEmojiPicker);
            UiButton(r, "Send", SendHostMessage, id: "hostChatSend");
        });
        if (ShowHostEmojiPicker)
            UiRow(b, r =>
            {
                foreach (var emoji in QuickEmojis) UiButton(r, emoji, () => InsertHostEmoji(emoji));
            }, ListenerPopupStyle);
    }

    private void PollsCardBody(RenderTreeBuilder b)
    {
        var poll = StreamServer.ActivePoll;
        if (poll != null)
        {
            UiText(b, "📊 " + poll.Question, "font-weight: 700;");
            // Percentages use integer division and are guarded against zero votes. Votes of 3 and
            // 1 give 75% and 25%, while 1, 1, 1 give 33% each, so the shown figures can add up to
            // less than 100.
            int total = poll.Votes.Sum();
            for (int i = 0; i < poll.Options.Count; i++)
                UiText(b, $"{poll.Options[i]} — {poll.Votes[i]} vote(s) ({(total == 0 ? 0 : poll.Votes[i] * 100 / total)}%)");
            UiButton(b, "End poll", EndActivePoll, ListenerButtonStyle, id: "endPoll");
        }
        else UiText(b, "No poll open.", ListenerMutedStyle);
        // The form for a new poll is always drawn, even while a poll is open.
        UiInput(b, NewPollQuestion, v => NewPollQuestion = v, "Poll question", id: "pollQuestion");
        UiRow(b, r =>
        {
            UiInput(r, NewPollOption1, v => NewPollOption1 = v, "Option 1", id: "pollOption1");
            UiInput(r, NewPollOption2, v => NewPollOption2 = v, "Option 2", id: "pollOption2");
        });
        UiRow(b, r =>
        {
            UiButton(r, "Launch poll", LaunchCustomPoll, id: "launchPoll");
            UiButton(r, "⚔ Which track? (now vs. last)", QuickTrackBattle);
        });
    }

    private void WebBrandingCardBody(RenderTreeBuilder b)
    {
        var p = ProfileManager.CurrentProfile;
        // Field binds a label and an input to one profile property. Each change runs the setter
        // and then SaveBranding, so edits are kept with no separate save step.
        void Field(string label, string value, Action<string> set) => UiRow(b, r =>
        {
            UiText(r, label, ListenerMutedStyle + " width: 90px;");
            UiInput(r, value, v => { set(v); SaveBranding(); });
        });
        Field("Station name", p.StationName, v => p.StationName = v);
        Field("Tagline", p.StationTagline, v => p.StationTagline = v);
        Field("Page title", p.PageTitle, v => p.PageTitle = v);
        Field("Show title", p.ShowTitle, v => p.ShowTitle = v);
        Field("Host", p.HostName, v => p.HostName = v);
        Field("Genre", p.GenreTag, v => p.GenreTag = v);
        UiRow(b, r =>
        {
            UiText(r, "Theme", ListenerMutedStyle + " width: 90px;");
            // The theme choices are a fixed list of four names, and the pick goes to SetWebTheme.
            UiSelect(r, p.WebTheme, new[] { "midnight", "neon", "daylight", "paper" }, v => SetWebTheme(v));
            UiText(r, "Accent", ListenerMutedStyle);
            UiInput(r, p.AccentColor, SetAccentColor, type: "color");
        });
        UiRow(b, r =>
        {
            UiCheck(r, "Console follows web theme", p.SyncConsoleThemeWithWeb, v => ToggleSyncConsoleTheme(new ChangeEventArgs { Value = v }));
            UiCheck(r, "Dynamic backdrop", p.EnableDynamicBackdrop, v => ToggleDynamicBackdrop(new ChangeEventArgs { Value = v }));
        });

        UiText(b, "Navigation links", ListenerMutedStyle);
        foreach (var link in p.CustomNavLinks.ToList())
            UiRow(b, r =>
            {
                UiInput(r, link.Label, v => { link.Label = v; SaveBranding(); }, "Label");
                UiInput(r, link.Url, v => { link.Url = v; SaveBranding(); }, "https://…");
                UiButton(r, "✕", () => RemoveNavLink(link));
            });
        UiButton(b, "+ Add link", AddNavLink, ListenerButtonStyle);

        UiRow(b, r =>
        {
            UiCheck(r, "Song history on the page", p.EnableSongHistory, _ => ToggleSongHistoryEnabled());
            UiText(r, "last", ListenerMutedStyle);
            UiInput(r, p.SongHistoryLimit.ToString(), v => OnSongHistoryLimitChanged(new ChangeEventArgs { Value = v }), type: "number");
            UiButton(r, ShowSongHistory ? "Hide played" : "Played tracks", ToggleSongHistoryManager);
        });
        if (ShowSongHistory)
        {
            foreach (var item in ActiveHistoryService.GetHistory(p.SongHistoryLimit))
                UiRow(b, r =>
                {
                    UiText(r, $"{item.PlayedAt.ToLocalTime():HH:mm} {item.Artist} – {item.Title}", "flex: 1;");
                    UiButton(r, "✕", () => RemoveHistoryTrack(item.Id));
                });
            UiButton(b, "Clear history", ClearSessionHistory, ListenerButtonStyle);
        }

        var reactions = ActiveReactionService.GetAllCounts();
        // Counts joins a song's tallies as key and value pairs with two spaces between them, for
        // example "🔥 3  👍 1", and returns "none" for a missing or empty entry.
        string Counts(ReactionCounts? c) => c == null || c.Counts.Count == 0 ? "none" : string.Join("  ", c.Counts.Select(kv => $"{kv.Key} {kv.Value}"));
        UiRow(b, r =>
        {
            // GetValueOrDefault gives null when the current song has no reactions yet, which
            // Counts shows as "none".
            UiText(r, $"Reactions ({FormatSongKeyDisplay(ActiveReactionService.CurrentSongKey)}): {Counts(reactions.GetValueOrDefault(ActiveReactionService.CurrentSongKey))}", "flex: 1;");
            UiButton(r, "Reset", ResetCurrentSongReactions);
            UiButton(r, ShowAllSongReactions ? "Hide songs" : "All songs", ToggleSongReactionsManager);
        });
        if (ShowAllSongReactions)
            foreach (var (key, counts) in reactions)
            {
                var track = key.Split(" - ", 2); // "Artist - Title", or a title alone
                UiRow(b, r =>
                {
                    UiText(r, $"{FormatSongKeyDisplay(key)}: {Counts(counts)}", "flex: 1;");
                    // The key is split only at the first " - ". So "A - B - C" resets title "B -
                    // C" by artist "A", and a key with no separator is passed whole as the title
                    // with an empty artist.
                    UiButton(r, "Reset", () => ClearSongReactionsForTrack(track[^1], track.Length > 1 ? track[0] : ""));
                });
            }

        UiText(b, "Visualizer reactors", ListenerMutedStyle);
        foreach (var reactor in p.VisualizerReactors.ToList())
            UiRow(b, r =>
            {
                // A default reactor shows a "default" label in place of the Make default button,
                // and only reactors that are not built in get a delete button.
                UiCheck(r, $"{reactor.Emoji} {reactor.Label}", reactor.IsEnabled, _ => ToggleReactorEnabled(reactor));
                if (reactor.IsDefault) UiText(r, "default", ListenerMutedStyle);
                else UiButton(r, "Make default", () => SetDefaultReactor(reactor.Id));
                if (!reactor.IsBuiltin) UiButton(r, "✕", () => DeleteCustomReactor(reactor));
            });
        UiRow(b, r =>
        {
            // The emoji and label wait in dashboard fields until AddCustomReactor reads them.
            UiInput(r, _newReactorEmoji, v => _newReactorEmoji = v, "Emoji");
            UiInput(r, _newReactorLabel, v => _newReactorLabel = v, "New reactor");
            UiButton(r, "+ Add reactor", AddCustomReactor);
        });
    }
}
