/*
 * Checks the song request queue's order, statuses and change events, and that submissions are
 * refused while requests are disabled. Each test takes a controller from a fresh provider.
 */
using Elnotia.Metadata;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class RequestTests
{
    private static SongRequestController NewController() =>
        Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider().GetRequiredService<SongRequestController>();

    [Fact]
    public void RequestsAreQueuedAcceptedMovedAndRemoved()
    {
        var requests = NewController();
        int changes = 0;
        requests.QueueChanged += (_, _) => changes++;
        var a = requests.SubmitRequest("Band A - First");
        var b = requests.SubmitRequest("Band B - Second");
        requests.UpdateStatus(a.Id, "Accepted");
        requests.MoveUp(b.Id);
        // MoveUp puts the later request first. Statuses are strings, and a new request is
        // "Pending".
        Assert.Equal(new[] { (b.Id, "Pending"), (a.Id, "Accepted") }, requests.GetLiveQueue().Select(r => (r.Id, r.Status)));
        requests.RemoveRequest(b.Id);
        Assert.Equal(a.Id, Assert.Single(requests.GetLiveQueue()).Id);
        requests.ClearQueue();
        Assert.Empty(requests.GetLiveQueue());
        // Six calls changed the queue (two submits, the status update, the move, the removal and
        // the clear), and six events were raised.
        Assert.Equal(6, changes);
    }

    [Fact]
    public void RequestIsRefusedWhileDisabled()
    {
        var requests = NewController();
        requests.IsEnabled = false;
        // A disabled controller returns null and queues nothing.
        Assert.Null(requests.SubmitRequest("Band A - First"));
        Assert.Empty(requests.GetLiveQueue());
    }
}
