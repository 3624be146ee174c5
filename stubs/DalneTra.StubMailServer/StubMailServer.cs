// Stand-in for the public mail services catchmail.io, mail.tm and mail.gw, for tests and tries on
// this machine: in memory, on 127.0.0.1, each provider under its own path prefix. Not the real
// services. Mail arrives through POST /deliver (in place of SMTP); POST /fail makes a provider
// answer with an error status.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DalneTra.StubMailServer;

public sealed record Delivery(string To, string From, string FromName, string Subject, string Text, string Html = "", List<DeliveredAttachment>? Attachments = null);

/// <summary>Content travels as base64 in JSON.</summary>
public sealed record DeliveredAttachment(string Filename, string ContentType, byte[] Content);

/// <summary>Status 0 clears the failure; RetryAfter is sent in seconds.</summary>
public sealed record Failure(string Provider, int Status, int? RetryAfter = null);

public sealed class StubMailServer : IAsyncDisposable
{
    public static readonly string[] Providers = ["catchmail.io", "mail.tm", "mail.gw"];
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly WebApplication _app;
    private readonly object _lock = new();
    private readonly List<Account> _accounts = [];
    private readonly List<StoredMessage> _messages = [];
    private readonly Dictionary<string, Failure> _failures = [];

    private StubMailServer(WebApplication app)
    {
        _app = app;
        // Provider failures are switched on through /fail; while one is set, every path under that
        // provider gets the stored status, an optional Retry-After header and an empty body, which
        // the real services never do on request.
        _app.Use(async (context, next) =>
        {
            var provider = context.Request.Path.Value!.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            Failure? failure;
            lock (_lock)
            {
                _failures.TryGetValue(provider, out failure);
            }
            if (failure is null)
            {
                await next();
                return;
            }
            if (failure.RetryAfter is { } seconds)
            {
                context.Response.Headers.RetryAfter = seconds.ToString();
            }
            context.Response.StatusCode = failure.Status;
        });
        _app.MapPost("/deliver", (Delivery mail) => Deliver(mail) is { } id ? Results.Created("/deliver/" + id, new { id }) : Results.NotFound());
        _app.MapPost("/fail", (Failure failure) =>
        {
            Fail(failure.Provider, failure.Status, failure.RetryAfter);
            return Results.NoContent();
        });
        MapCatchMail();
        MapMailTm("mail.tm");
        MapMailTm("mail.gw");
    }

    public Uri Root { get; private set; } = null!;

    public Dictionary<string, Uri> BaseAddresses => Providers.ToDictionary(provider => provider, BaseAddress);

    public static async Task<StubMailServer> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var server = new StubMailServer(builder.Build());
        await server._app.StartAsync();
        server.Root = new Uri(server._app.Urls.First() + "/");
        return server;
    }

    /// <summary>
    /// mail.tm and mail.gw get made-up .test domains, so mail.tm gives mail-tm.test, unlike the
    /// real services, which offer their own domains.
    /// </summary>
    public static string Domain(string provider) => provider == "catchmail.io" ? provider : provider.Replace('.', '-') + ".test";

    public Uri BaseAddress(string provider) => new(Root, provider + "/");

    /// <summary>
    /// Puts a message into a mailbox; returns its id, or null when no such mailbox exists.
    /// </summary>
    public string? Deliver(Delivery mail)
    {
        lock (_lock)
        {
            var account = _accounts.FirstOrDefault(item => item.Address.Equals(mail.To, StringComparison.OrdinalIgnoreCase));
            var catchMail = mail.To.EndsWith("@" + Domain("catchmail.io"), StringComparison.OrdinalIgnoreCase);
            if (account is null && !catchMail)
            {
                return null;
            }
            var attachments = (mail.Attachments ?? []).Select(item => new StoredAttachment(NewId(), item.Filename, item.ContentType, item.Content)).ToList();
            var message = new StoredMessage(NewId(), account?.Provider ?? "catchmail.io", account?.Id ?? "", mail.To.ToLowerInvariant(), mail, attachments, DateTimeOffset.UtcNow);
            _messages.Add(message);
            return message.Id;
        }
    }

    public void Fail(string provider, int status, int? retryAfterSeconds = null)
    {
        lock (_lock)
        {
            if (status == 0)
            {
                _failures.Remove(provider);
            }
            else
            {
                _failures[provider] = new Failure(provider, status, retryAfterSeconds);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    private void MapCatchMail()
    {
        var api = _app.MapGroup("/catchmail.io/api/v1");
        api.MapGet("/mailbox", (string address) => Locked(() =>
        {
            var messages = _messages.Where(item => item.Provider == "catchmail.io" && item.Mailbox == address.ToLowerInvariant()).ToList();
            return Results.Json(new
            {
                address,
                page = 1,
                page_size = 50,
                count = messages.Count,
                messages = messages.Select(item => new { id = item.Id, mailbox = item.Mailbox, from = item.Sender, subject = item.Mail.Subject, date = item.CreatedAt, size = item.Size })
            }, Json);
        }));
        api.MapGet("/message/{id}", (string id, string mailbox) => WithCatchMessage(id, mailbox, message => Results.Json(new
        {
            id = message.Id,
            mailbox = message.Mailbox,
            from = message.Sender,
            to = new[] { message.Mailbox },
            subject = message.Mail.Subject,
            date = message.CreatedAt,
            size = message.Size,
            headers = new Dictionary<string, string> { ["Message-ID"] = $"<{message.Id}@catchmail.io>" },
            body = new { text = message.Mail.Text, html = message.Mail.Html },
            attachments = message.Attachments.Select(item => new { id = item.Id, filename = item.Filename, content_type = item.ContentType, size = item.Content.Length })
        }, Json)));
        api.MapDelete("/message/{id}", (string id, string mailbox) => WithCatchMessage(id, mailbox, message =>
        {
            _messages.Remove(message);
            return Results.NoContent();
        }));
        api.MapGet("/message/{id}/attachment/{attachmentId}", (string id, string attachmentId, string mailbox) =>
            WithCatchMessage(id, mailbox, message => AttachmentResult(message, attachmentId)));
    }

    private void MapMailTm(string provider)
    {
        var api = _app.MapGroup("/" + provider);
        var domain = Domain(provider);
        // One fixed domain with id "domain-1" and an epoch date, unlike mail.tm, whose domain list
        // comes from the service.
        api.MapGet("/domains", () => Hydra([new { id = "domain-1", domain, isActive = true, isPrivate = false, createdAt = DateTimeOffset.UnixEpoch }]));
        api.MapPost("/accounts", (Credentials body) => Locked(() =>
        {
            var address = body.Address?.ToLowerInvariant() ?? "";
            if (!address.EndsWith("@" + domain) || address.Length <= domain.Length + 1 || string.IsNullOrEmpty(body.Password)
                || _accounts.Any(item => item.Address == address))
            {
                return Results.UnprocessableEntity(new { detail = "address: This value is already used or invalid." });
            }
            // The token is a random hex id valid until the account is deleted, unlike mail.tm,
            // which issues JWTs that expire.
            var account = new Account(NewId(), provider, address, body.Password, NewId());
            _accounts.Add(account);
            return Results.Json(AccountJson(account), Json, statusCode: 201);
        }));
        api.MapPost("/token", (Credentials body) => Locked(() =>
            _accounts.FirstOrDefault(item => item.Provider == provider && item.Address == body.Address?.ToLowerInvariant() && item.Password == body.Password) is { } account
                ? Results.Json(new { id = account.Id, token = account.Token }, Json)
                : Results.Json(new { code = 401, message = "Invalid credentials." }, Json, statusCode: 401)));
        api.MapGet("/me", (HttpRequest request) => WithAccount(provider, request, account => Results.Json(AccountJson(account), Json)));
        api.MapDelete("/accounts/{id}", (string id, HttpRequest request) => WithAccount(provider, request, account =>
        {
            if (account.Id != id)
            {
                return Results.NotFound();
            }
            _accounts.Remove(account);
            _messages.RemoveAll(item => item.AccountId == account.Id);
            return Results.NoContent();
        }));
        // Returns every message in one list and ignores paging, unlike mail.tm, which pages its
        // message list.
        api.MapGet("/messages", (HttpRequest request) => WithAccount(provider, request, account =>
            Hydra(_messages.Where(item => item.AccountId == account.Id).OrderByDescending(item => item.CreatedAt).Select(Summary).ToArray())));
        api.MapGet("/messages/{id}", (string id, HttpRequest request) => WithMessage(provider, id, request, message => Results.Json(Detail(message), Json)));
        // Only the seen field is applied, and the body is read whatever its content type, whereas
        // mail.tm expects merge-patch JSON.
        api.MapMethods("/messages/{id}", ["PATCH"], async (string id, HttpRequest request) =>
        {
            // Read by hand: the real service takes application/merge-patch+json, which the JSON
            // binding would refuse.
            var patch = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            return WithMessage(provider, id, request, message =>
            {
                if (patch.TryGetProperty("seen", out var seen))
                {
                    message.Seen = seen.GetBoolean();
                }
                return Results.Json(Detail(message), Json);
            });
        });
        api.MapDelete("/messages/{id}", (string id, HttpRequest request) => WithMessage(provider, id, request, message =>
        {
            _messages.Remove(message);
            return Results.NoContent();
        }));
        api.MapGet("/messages/{id}/attachment/{attachmentId}", (string id, string attachmentId, HttpRequest request) =>
            WithMessage(provider, id, request, message => AttachmentResult(message, attachmentId)));
    }

    private IResult Locked(Func<IResult> handler)
    {
        lock (_lock)
        {
            return handler();
        }
    }

    private IResult WithAccount(string provider, HttpRequest request, Func<Account, IResult> handler)
    {
        var header = request.Headers.Authorization.ToString();
        return Locked(() => header.StartsWith("Bearer ") && _accounts.FirstOrDefault(item => item.Provider == provider && item.Token == header[7..]) is { } account
            ? handler(account)
            : Results.Json(new { code = 401, message = "JWT Token not found" }, Json, statusCode: 401));
    }

    private IResult WithMessage(string provider, string id, HttpRequest request, Func<StoredMessage, IResult> handler) =>
        WithAccount(provider, request, account =>
            _messages.FirstOrDefault(item => item.Id == id && item.AccountId == account.Id) is { } message ? handler(message) : Results.NotFound());

    private IResult WithCatchMessage(string id, string mailbox, Func<StoredMessage, IResult> handler) => Locked(() =>
        _messages.FirstOrDefault(item => item.Id == id && item.Provider == "catchmail.io" && item.Mailbox == mailbox.ToLowerInvariant()) is { } message
            ? handler(message)
            : Results.NotFound());

    private static IResult AttachmentResult(StoredMessage message, string attachmentId) =>
        message.Attachments.FirstOrDefault(item => item.Id == attachmentId) is { } attachment
            ? Results.File(attachment.Content, attachment.ContentType, attachment.Filename)
            : Results.NotFound();

    private static IResult Hydra<T>(T[] members) =>
        Results.Json(new Dictionary<string, object> { ["hydra:member"] = members, ["hydra:totalItems"] = members.Length }, Json);

    /// <summary>
    /// used is always 0 and createdAt is always the epoch, unlike mail.tm, which reports real usage
    /// and the real creation time.
    /// </summary>
    private static object AccountJson(Account account) => new
    {
        id = account.Id,
        address = account.Address,
        quota = 40_000_000,
        used = 0,
        isDisabled = false,
        isDeleted = false,
        createdAt = DateTimeOffset.UnixEpoch
    };

    /// <summary>
    /// downloadUrl names a /download route that this stub does not map, so following it fails here,
    /// unlike on mail.tm.
    /// </summary>
    private static object Summary(StoredMessage message) => new
    {
        id = message.Id,
        accountId = message.AccountId,
        msgid = $"<{message.Id}@stub>",
        from = new { address = message.Mail.From, name = message.Mail.FromName },
        to = new[] { new { address = message.Mailbox, name = "" } },
        subject = message.Mail.Subject,
        intro = message.Mail.Text.Length > 120 ? message.Mail.Text[..120] : message.Mail.Text,
        seen = message.Seen,
        isDeleted = false,
        hasAttachments = message.Attachments.Count > 0,
        size = message.Size,
        downloadUrl = $"/messages/{message.Id}/download",
        createdAt = message.CreatedAt,
        updatedAt = message.CreatedAt
    };

    private static JsonObject Detail(StoredMessage message)
    {
        var detail = JsonSerializer.SerializeToNode(Summary(message), Json)!.AsObject();
        detail["text"] = message.Mail.Text;
        detail["html"] = JsonSerializer.SerializeToNode(message.Mail.Html.Length > 0 ? new[] { message.Mail.Html } : [], Json);
        // Always empty here.
        detail["verifications"] = new JsonArray();
        detail["attachments"] = JsonSerializer.SerializeToNode(message.Attachments.Select(item => new
        {
            id = item.Id,
            filename = item.Filename,
            contentType = item.ContentType,
            disposition = "attachment",
            transferEncoding = "base64",
            related = false,
            size = item.Content.Length,
            downloadUrl = $"/messages/{message.Id}/attachment/{item.Id}"
        }), Json);
        return detail;
    }

    private static string NewId() => Guid.NewGuid().ToString("N");

    private sealed record Credentials(string? Address, string? Password);

    private sealed record Account(string Id, string Provider, string Address, string Password, string Token);

    private sealed record StoredAttachment(string Id, string Filename, string ContentType, byte[] Content);

    private sealed record StoredMessage(string Id, string Provider, string AccountId, string Mailbox, Delivery Mail, List<StoredAttachment> Attachments, DateTimeOffset CreatedAt)
    {
        public bool Seen { get; set; }
        /// <summary>catchmail.io sends the sender as one string.</summary>
        public string Sender => $"{Mail.FromName} <{Mail.From}>";
        public int Size => Mail.Text.Length + Mail.Html.Length + Attachments.Sum(item => item.Content.Length);
    }
}
