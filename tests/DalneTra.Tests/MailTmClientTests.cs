/*
 * Runs MailTmClient against the stub mail server over HTTP. One theory walks a mailbox through its
 * whole life, once with catchmail.io and once with mail.tm. The other tests use the stub's failure
 * switch to check retries, fallback to the next provider, error statuses with Retry-After, and
 * per-provider probes. RequestCompleted traces show each HTTP attempt with its attempt number and
 * its retry decision.
 */
using DalneTra.Core.Services;
using DalneTra.StubMailServer;

namespace DalneTra.Tests;

public sealed class MailTmClientTests : StubServerTest
{
    [Theory]
    [InlineData(MailTmClient.CatchMail)]
    [InlineData(MailTmClient.MailTm)]
    public async Task MailboxRoundTrip(string provider)
    {
        // With one provider only, a failure here cannot be hidden by fallback.
        using var client = new MailTmClient(null, Only(provider));
        var session = await client.CreateMailboxAsync(TimeSpan.FromMinutes(30), default);
        Assert.Equal(provider, session.ProviderId);
        Assert.EndsWith("@" + StubMailServer.StubMailServer.Domain(provider), session.Address);
        // ExpiresAt is CreatedAt plus the 30-minute lifetime passed in.
        Assert.Equal(session.CreatedAt.AddMinutes(30), session.ExpiresAt);
        Assert.True(await client.ValidateMailboxAsync(session, default));

        // Delivered straight into the stub's store; with the code mail below, the mailbox holds
        // two messages.
        Server.Deliver(new Delivery(session.Address, "hello@shop.example", "Shop", "Welcome", "Hi there"));
        var codeId = DeliverCodeMail(session.Address);
        var list = await client.ListMessagesAsync(session, default);
        Assert.Equal(2, list.Count);
        Assert.Equal(("Bank", "noreply@bank.example", "Вход в аккаунт"), list.Single(item => item.Id == codeId) is var summary ? (summary.From.DisplayName, summary.From.Address, summary.Subject) : default);

        var detail = await client.GetMessageAsync(session, codeId, default);
        Assert.Equal("Ваш код подтверждения: 482 913", detail.Text);
        Assert.Equal(["<p>Ваш код: <b>482 913</b></p>"], detail.Html);
        Assert.Equal(session.Address, detail.To.Single().Address);
        // The extractor joins "482 913" into "482913".
        Assert.Equal("482913", VerificationCodeExtractor.Extract(detail)[0]);
        var attachment = Assert.Single(detail.Attachments);
        // Size 6 is the byte length of "manual".
        Assert.Equal(("guide.txt", "text/plain", 6L), (attachment.Filename, attachment.ContentType, attachment.Size));
        Assert.Equal("manual"u8.ToArray(), await client.DownloadAttachmentAsync(session, attachment, default));

        await client.MarkSeenAsync(session, codeId, default);
        // Only mail.tm reports the message as seen afterwards; the stub's catchmail.io listing has
        // no seen field.
        Assert.Equal(provider == MailTmClient.MailTm, (await client.ListMessagesAsync(session, default)).Single(item => item.Id == codeId).Seen);
        await client.DeleteMessageAsync(session, codeId, default);
        Assert.Single(await client.ListMessagesAsync(session, default));
        var gone = await Assert.ThrowsAsync<MailTmException>(() => client.GetMessageAsync(session, codeId, default));
        // A 404 for the deleted message reaches the caller as MailTmException, tagged with
        // operation "message".
        Assert.Equal((404, provider, "message"), (gone.StatusCode, gone.ProviderId, gone.Operation));

        await client.DeleteMailboxAsync(session, default);
        // A catchmail.io address is public and cannot be disabled; a mail.tm account is gone.
        Assert.Equal(provider == MailTmClient.CatchMail, await client.ValidateMailboxAsync(session, default));
    }

    [Fact]
    public async Task FailingProviderFallsBackUntilAllFail()
    {
        // catchmail.io answers every request with 503, so mailbox creation has to move on to
        // another provider.
        Server.Fail(MailTmClient.CatchMail, 503);
        using var client = new MailTmClient(null, Server.BaseAddresses);
        var traces = new List<MailRequestTrace>();
        client.RequestCompleted += (_, trace) => traces.Add(trace);

        var session = await client.CreateMailboxAsync(TimeSpan.FromMinutes(10), default);

        Assert.Equal(MailTmClient.MailTm, session.ProviderId);
        // catchmail.io gets three attempts; only the third does not retry, and then the client
        // moves on.
        Assert.Equal([(1, 503, true), (2, 503, true), (3, 503, false)],
            traces.Where(trace => trace.ProviderId == MailTmClient.CatchMail).Select(trace => (trace.Attempt, trace.StatusCode, trace.WillRetry)));
        // mail.tm answered each call on the first attempt: one GET and two POSTs, with no repeats.
        Assert.Equal(["GET", "POST", "POST"], traces.Where(trace => trace.ProviderId == MailTmClient.MailTm).Select(trace => trace.Method));

        Server.Fail(MailTmClient.MailTm, 503);
        Server.Fail(MailTmClient.MailGw, 500);
        var all = await Assert.ThrowsAsync<MailTmException>(() => client.CreateMailboxAsync(TimeSpan.FromMinutes(10), default));
        // 500 is mail.gw's status, not mail.tm's 503, and the provider is reported as "all".
        Assert.Equal(("all", 500, "create"), (all.ProviderId, all.StatusCode, all.Operation));
    }

    [Fact]
    public async Task ErrorStatusesReachTheCaller()
    {
        using var client = new MailTmClient(null, Server.BaseAddresses);
        var traces = new List<MailRequestTrace>();
        client.RequestCompleted += (_, trace) => traces.Add(trace);
        Server.Fail(MailTmClient.CatchMail, 503);
        var session = await client.CreateMailboxAsync(TimeSpan.FromMinutes(10), default);
        // The session is now on mail.tm; traces from its creation are dropped.
        traces.Clear();

        Server.Fail(MailTmClient.MailTm, 429, retryAfterSeconds: 1);
        var limited = await Assert.ThrowsAsync<MailTmException>(() => client.ListMessagesAsync(session, default));
        Assert.Equal((429, TimeSpan.FromSeconds(1), MailTmClient.MailTm, "list"), (limited.StatusCode, limited.RetryAfter, limited.ProviderId, limited.Operation));
        // A one-second Retry-After is waited out and retried, and the call gives up after three
        // attempts with the wait still attached.
        Assert.Equal(3, traces.Count);

        // A wait longer than the client holds a call goes to the caller at once.
        traces.Clear();
        Server.Fail(MailTmClient.MailTm, 429, retryAfterSeconds: 60);
        Assert.Equal(TimeSpan.FromSeconds(60), (await Assert.ThrowsAsync<MailTmException>(() => client.ListMessagesAsync(session, default))).RetryAfter);
        // A single trace: the 60-second wait was not retried.
        Assert.Single(traces);

        traces.Clear();
        // Status 0 clears the failure, so the 401 below comes from the bad token alone.
        Server.Fail(MailTmClient.MailTm, 0);
        session.Token = "expired";
        Assert.Equal(401, (await Assert.ThrowsAsync<MailTmException>(() => client.ListMessagesAsync(session, default))).StatusCode);
        // A 401 is not retried.
        Assert.Single(traces);
    }

    [Fact]
    public async Task ProbesAndSilenceReportEachProvider()
    {
        Server.Fail(MailTmClient.CatchMail, 503);
        var addresses = Server.BaseAddresses;
        // The mail.gw address is replaced by ClosedPort(), so probes and calls to mail.gw get no
        // answer at all.
        addresses[MailTmClient.MailGw] = ClosedPort();
        using var client = new MailTmClient(null, addresses);

        var probes = await client.ProbeProvidersAsync(default);

        // With no answer, mail.gw has a null status; catchmail.io reports its forced 503.
        Assert.Equal([(MailTmClient.CatchMail, false, 503), (MailTmClient.MailTm, true, 200), (MailTmClient.MailGw, false, (int?)null)],
            probes.Select(probe => (probe.ProviderName, probe.IsAvailable, probe.StatusCode)));
        // The token is never checked, since no server answers.
        var silent = await Assert.ThrowsAsync<MailTmException>(() => client.ListMessagesAsync(new() { ProviderId = MailTmClient.MailGw, Token = "t" }, default));
        Assert.Equal(408, silent.StatusCode);
    }
}
