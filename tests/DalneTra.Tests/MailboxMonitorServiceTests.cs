/*
 * Checks that MailboxMonitorService reports each delivered message as new at most once, against a
 * fresh stub server. Seeding marks message IDs as already known, so only later deliveries count as
 * new. The tests cover two syncs at once, a sync that fails on a bad token, and the polling loop
 * started by Start and stopped by DisposeAsync.
 */
using DalneTra.Core.Models;
using DalneTra.Core.Services;
using DalneTra.StubMailServer;

namespace DalneTra.Tests;

public sealed class MailboxMonitorServiceTests : StubServerTest
{
    /// <summary>
    /// Builds a delivery to the mailbox's address with a fixed sender and a plain body; only the
    /// subject changes between calls.
    /// </summary>
    private Delivery Mail(MailboxSession mailbox, string subject) => new(mailbox.Address, "a@shop.example", "Shop", subject, "text");

    [Fact]
    public async Task SeededIdsAreNotNewAndADeliveredMessageIsNewOnce()
    {
        using var client = new MailTmClient(null, Only(MailTmClient.CatchMail));
        var mailbox = await client.CreateMailboxAsync(TimeSpan.FromMinutes(10), default);
        await using var monitor = new MailboxMonitorService(client);
        var seen = Server.Deliver(Mail(mailbox, "old"))!;
        monitor.SeedKnownMessages(mailbox.Id, [seen]);
        var fresh = Server.Deliver(Mail(mailbox, "new"))!;

        // A manual sync and a poll at once: the gate makes them take turns.
        var results = await Task.WhenAll(monitor.SyncMailboxAsync(mailbox, default), monitor.SyncMailboxAsync(mailbox, default));

        // Both syncs list the old and the new message, but across both results the fresh ID is new
        // only once, because whichever sync runs second already knows it.
        Assert.All(results, result => Assert.Equal(2, result.Messages.Count));
        Assert.Equal([fresh], results.SelectMany(result => result.NewMessages).Select(message => message.Id));
    }

    [Fact]
    public async Task AFailedSyncReportsTheErrorAndKeepsWhatIsKnown()
    {
        using var client = new MailTmClient(null, Only(MailTmClient.MailTm));
        var mailbox = await client.CreateMailboxAsync(TimeSpan.FromMinutes(10), default);
        await using var monitor = new MailboxMonitorService(client);
        monitor.SeedKnownMessages(mailbox.Id, []);
        var id = Server.Deliver(Mail(mailbox, "hello"))!;
        var token = mailbox.Token;
        // The stub answers 401 to the swapped token; the real token is kept so it can be restored.
        mailbox.Token = "revoked";

        var failed = await monitor.SyncMailboxAsync(mailbox, default);
        // The failure comes back in the result's Error instead of being thrown.
        Assert.Equal(401, Assert.IsType<MailTmException>(failed.Error).StatusCode);
        Assert.Empty(failed.NewMessages);

        mailbox.Token = token;
        // The message that the failed sync missed is reported as new now, so a failed sync marks
        // nothing as known.
        Assert.Equal([id], (await monitor.SyncMailboxAsync(mailbox, default)).NewMessages.Select(message => message.Id));
    }

    [Fact]
    public async Task PollingDeliversNewMailUntilDisposed()
    {
        using var client = new MailTmClient(null, Only(MailTmClient.CatchMail));
        var mailbox = await client.CreateMailboxAsync(TimeSpan.FromMinutes(10), default);
        var monitor = new MailboxMonitorService(client);
        monitor.SeedKnownMessages(mailbox.Id, []);
        // Continuations run asynchronously, so the awaiting test does not resume inside the event
        // handler.
        var arrived = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var synced = 0;
        monitor.MailboxSynced += (_, result) =>
        {
            Interlocked.Increment(ref synced);
            if (result.NewMessages.Count > 0)
            {
                arrived.TrySetResult(result.NewMessages[0].Id);
            }
        };

        monitor.Start(() => [mailbox], TimeSpan.FromMilliseconds(100));
        var id = Server.Deliver(Mail(mailbox, "polled"));

        Assert.Equal(id, await arrived.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        await monitor.DisposeAsync();
        var afterDispose = Volatile.Read(ref synced);
        // 400 ms spans four polling intervals, so an unchanged count shows that no sync ran after
        // DisposeAsync returned.
        await Task.Delay(400);
        Assert.Equal(afterDispose, Volatile.Read(ref synced));
    }
}
