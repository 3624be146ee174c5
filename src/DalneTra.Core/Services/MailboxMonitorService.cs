using System.Collections.Concurrent;
using DalneTra.Core.Models;

namespace DalneTra.Core.Services;

/// <summary>
/// Messages is the server's list; NewMessages those whose ids were not known for the mailbox.
/// A failed sync carries Error and empty lists. SyncedAt is local time.
/// </summary>
public sealed record MailboxSyncResult(MailboxSession Mailbox, IReadOnlyList<MailMessageSummary> Messages, IReadOnlyList<MailMessageSummary> NewMessages, DateTimeOffset SyncedAt, Exception? Error);

/// <summary>
/// Polls every mailbox once per interval. Syncs of one mailbox never overlap, so a poll and a
/// manual sync cannot both report the same message as new.
/// </summary>
public sealed class MailboxMonitorService(MailTmClient client) : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, HashSet<string>> _knownIds = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _gates = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource _stop = new();
    private Func<MailboxSession[]> _mailboxes = () => [];
    private TimeSpan _interval;
    private Task? _polling;

    public event EventHandler<MailboxSession>? MailboxSyncStarted;
    public event EventHandler<MailboxSyncResult>? MailboxSynced;

    /// <summary>
    /// The delegate is read at every poll, so mailboxes added or removed later are followed.
    /// </summary>
    public void Start(Func<MailboxSession[]> mailboxes, TimeSpan interval)
    {
        _mailboxes = mailboxes;
        _interval = interval;
        _polling ??= Task.Run(() => PollAsync(_stop.Token));
    }

    /// <summary>
    /// Takes effect for the next wait.
    /// </summary>
    public void SetInterval(TimeSpan interval)
    {
        _interval = interval;
    }

    /// <summary>
    /// Replaces the known ids of a mailbox; an empty set makes every message of its next sync new.
    /// </summary>
    public void SeedKnownMessages(string mailboxId, IEnumerable<string> messageIds)
    {
        _knownIds[mailboxId] = new HashSet<string>(messageIds, StringComparer.Ordinal);
    }

    public void ForgetMailbox(string mailboxId)
    {
        _knownIds.TryRemove(mailboxId, out _);
    }

    public async Task SyncAllNowAsync(CancellationToken cancellationToken)
    {
        foreach (var mailbox in _mailboxes())
        {
            await SyncMailboxAsync(mailbox, cancellationToken);
        }
    }

    public async Task<MailboxSyncResult> SyncMailboxAsync(MailboxSession mailbox, CancellationToken cancellationToken)
    {
        var gate = _gates.GetOrAdd(mailbox.Id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancellationToken);
        try
        {
            MailboxSyncStarted?.Invoke(this, mailbox);
            MailboxSyncResult result;
            try
            {
                var messages = await client.ListMessagesAsync(mailbox, cancellationToken);
                var known = _knownIds.GetOrAdd(mailbox.Id, _ => new HashSet<string>(StringComparer.Ordinal));
                List<MailMessageSummary> newMessages;
                lock (known)
                {
                    newMessages = messages.Where(message => known.Add(message.Id)).ToList();
                }
                result = new MailboxSyncResult(mailbox, messages, newMessages, DateTimeOffset.Now, null);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                result = new MailboxSyncResult(mailbox, [], [], DateTimeOffset.Now, exception);
            }

            MailboxSynced?.Invoke(this, result);
            return result;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Stops polling and returns once no sync is running.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_polling is not null)
        {
            await _polling;
        }
        foreach (var gate in _gates.Values)
        {
            await gate.WaitAsync();
            gate.Release();
        }
        _stop.Dispose();
    }

    private async Task PollAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_interval, cancellationToken);
                await SyncAllNowAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                // A failure of one round, such as reading the mailbox list, must not end polling.
            }
        }
    }
}
