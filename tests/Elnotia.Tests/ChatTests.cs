/*
 * Tests the live chat service from Program's registrations: posting, the event, emoji replacement,
 * nicknames, removal, bans and clearing. It also covers the drop rules for listener messages:
 * repeats, a locked chat, and chat being turned off, while host messages still go through.
 */
using Elnotia.Metadata;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class ChatTests
{
    /// <summary>
    /// Each call builds a new provider, so no chat state is shared between tests.
    /// </summary>
    private static ILiveChatService NewChat() =>
        Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider().GetRequiredService<ILiveChatService>();

    [Fact]
    public void ListenerAndHostMessagesArePostedAndModerated()
    {
        var chat = NewChat();
        var posted = new List<ChatMessage>();
        chat.MessagePosted += posted.Add;
        var msg = chat.PostListenerMessage("ann", "hello", "u1");
        Assert.Same(msg, Assert.Single(posted));
        // The host message's ":)" must come back as 🙂.
        chat.AddMessage("DJ", "welcome :)", true, "#ef4444", null);
        Assert.Equal(new[] { "hello", "welcome 🙂" }, chat.GetRecentMessages().Select(m => m.Text));

        // A nickname rewrites the sender of earlier messages and is applied to later ones.
        chat.AssignNickname("ann", "Annie");
        Assert.Equal("Annie", msg.Sender);
        Assert.Equal("Annie", chat.PostListenerMessage("ann", "hi again", "u1").Sender);
        chat.RemoveMessage(msg.Id);
        Assert.DoesNotContain(msg, chat.GetRecentMessages());

        // A ban rejects new posts from u1 and removes u1's earlier messages.
        chat.BanUser("u1", "Annie");
        Assert.Null(chat.PostListenerMessage("ann", "let me in", "u1"));
        Assert.DoesNotContain(chat.GetRecentMessages(), m => m.UserId == "u1");
        chat.UnbanUser("u1");
        Assert.NotNull(chat.PostListenerMessage("ann", "thanks", "u1"));
        chat.Clear();
        Assert.Empty(chat.GetRecentMessages());
    }

    [Fact]
    public void ListenerMessagesAreDroppedWhenDisabledLockedOrRepeated()
    {
        var chat = NewChat();
        var first = chat.PostListenerMessage("bob", "same", "u2");
        Assert.False(chat.EvaluateMessageSpam(first, isLocked: false).ShouldDrop);
        // An identical repeat from the same listener is rejected with null.
        Assert.Null(chat.PostListenerMessage("bob", "same", "u2"));
        // A locked chat drops listener messages, while a host message is let through.
        Assert.True(chat.EvaluateMessageSpam(new ChatMessage { Sender = "bob", Text = "new" }, isLocked: true).ShouldDrop);
        Assert.False(chat.EvaluateMessageSpam(new ChatMessage { Sender = "DJ", IsHost = true }, isLocked: true).ShouldDrop);

        // With status set to false, listener posts are refused but the host can still post.
        chat.NotifyStatusChanged(false);
        Assert.Null(chat.PostListenerMessage("bob", "other", "u2"));
        chat.AddMessage("DJ", "host still talks", true);
        // Two messages remain: bob's first "same" and the host message.
        Assert.Equal(2, chat.GetRecentMessages().Count);
    }
}
