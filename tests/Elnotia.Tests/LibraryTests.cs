/*
 * Exercises the library scanner and its database on a temporary tree. A first scan indexes every
 * wav, and a rescan reads only a changed file while taking the rest from the cache. The folder
 * tree counts tracks per folder, a sibling folder sharing the root's name prefix stays out of the
 * root's tree, and a folder without audio yields nothing. Cancelling straight after starting still
 * ends the scan.
 */
using Elnotia.Audio;
using Microsoft.Extensions.DependencyInjection;

namespace Elnotia.Tests;

public class LibraryTests
{
    [Fact]
    public async Task ScanIndexesFolderAndRescanUsesCache()
    {
        using var home = new TestHome();
        var root = Directory.CreateDirectory(Path.Combine(home.Path, "Music")).FullName;
        var rock = Directory.CreateDirectory(Path.Combine(root, "Rock")).FullName;
        var empty = Directory.CreateDirectory(Path.Combine(root, "Empty")).FullName;
        PlayerTests.WriteWav(Path.Combine(root, "Alpha - One.wav"), 1000);
        PlayerTests.WriteWav(Path.Combine(rock, "Beta - Two.wav"), 2000);
        PlayerTests.WriteWav(Path.Combine(rock, "Gamma - Three.wav"), 3000);
        File.WriteAllText(Path.Combine(empty, "notes.txt"), "not audio");
        using var provider = Program.AddElnotiaServices(new ServiceCollection()).BuildServiceProvider();
        var scanner = provider.GetRequiredService<ILibraryIndexService>();
        var db = provider.GetRequiredService<ILibraryDatabaseService>();
        var progress = new List<LibraryScanProgressEventArgs>();
        // Progress events are collected under a lock because the handler can be called away from
        // the test's thread.
        scanner.ProgressChanged += (_, e) => { lock (progress) progress.Add(e); };

        // Subscribes to ScanCompleted before starting, so a scan that ends quickly is not missed.
        // It unsubscribes afterward so each scan gets a fresh handler.
        async Task<LibraryScanCompletedEventArgs> Scan(string folder)
        {
            var done = new TaskCompletionSource<LibraryScanCompletedEventArgs>();
            EventHandler<LibraryScanCompletedEventArgs> handler = (_, e) => done.TrySetResult(e);
            scanner.ScanCompleted += handler;
            await scanner.StartScanAsync(folder);
            var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
            scanner.ScanCompleted -= handler;
            return result;
        }

        var first = await Scan(root);
        // All three wav files are new; notes.txt is not counted.
        Assert.Equal((3, 3, 0), (first.TotalIndexed, first.NewlyIndexed, first.CacheHits));
        lock (progress) Assert.Contains(progress, p => p.ScannedCount == 3 && p.TotalCount == 3);
        // Rewriting Beta at 0.2 s changes the file, so the rescan indexes 1 track anew and takes 2
        // from the cache.
        PlayerTests.WriteWav(Path.Combine(rock, "Beta - Two.wav"), 2000, seconds: 0.2); // changed file is read again
        var second = await Scan(root);
        Assert.Equal((3, 1, 2), (second.TotalIndexed, second.NewlyIndexed, second.CacheHits));

        var tree = Assert.Single(await db.GetFolderTreeAsync(new[] { root }));
        Assert.Equal((1, 3), (tree.DirectTrackCount, tree.TotalTrackCount));
        Assert.Equal(2, tree.Children.Single(c => c.Name == "Rock").TotalTrackCount);
        Assert.Equal(0, tree.Children.Single(c => c.Name == "Empty").TotalTrackCount);
        var tracks = (await db.GetTracksForFolderAsync(root)).Select(t => t.ToPlaylistTrack()).ToList();
        Assert.Equal(new[] { "Alpha", "Beta", "Gamma" }, tracks.Select(t => t.Artist));
        // The rewritten Beta is expected at 200 ms, and the other two at 400 ms.
        Assert.Equal(new[] { 400, 200, 400 }, tracks.Select(t => (int)Math.Round(t.Duration.TotalMilliseconds)));
        // The string concatenation gives a path that begins with root's full text. Its track must
        // not be counted under root.
        var sibling = Directory.CreateDirectory(root + "Old").FullName; // MusicOld beside Music
        PlayerTests.WriteWav(Path.Combine(sibling, "Delta - Four.wav"), 1000);
        await Scan(sibling);
        Assert.Equal(3, Assert.Single(await db.GetFolderTreeAsync(new[] { root })).TotalTrackCount);

        var none = await Scan(empty);
        Assert.Equal((0, false), (none.TotalIndexed, none.WasCancelled));
        Assert.Empty(await db.GetTracksForFolderAsync(empty));

        var stopped = new TaskCompletionSource();
        scanner.ScanCompleted += (_, _) => stopped.TrySetResult();
        await scanner.StartScanAsync(root);
        scanner.CancelScan(); // before the scan's task has begun
        // ScanCompleted must still fire after so early a cancel, and IsScanning must end false.
        await stopped.Task.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.False(scanner.IsScanning);
    }
}
