/*
 * Gives each deriving test class a new stub mail server per test through xUnit's async lifetime.
 * Helpers point a client at one provider, produce an unused local URI and deliver a mail that
 * carries a code.
 */
using System.Net;
using System.Net.Sockets;
using DalneTra.StubMailServer;

namespace DalneTra.Tests;

/// <summary>
/// Starts a fresh stand-in mail server (stubs/) for each test.
/// </summary>
public abstract class StubServerTest : IAsyncLifetime
{
    protected StubMailServer.StubMailServer Server { get; private set; } = null!;

    public async Task InitializeAsync() => Server = await StubMailServer.StubMailServer.StartAsync();

    public async Task DisposeAsync() => await Server.DisposeAsync();

    protected Dictionary<string, Uri> Only(string provider) => new() { [provider] = Server.BaseAddress(provider) };

    protected static Uri ClosedPort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The listener is disposed on return, so nothing from this method is still listening on
        // that port afterwards.
        return new Uri($"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/");
    }

    protected string DeliverCodeMail(string address) => Server.Deliver(new Delivery(address, "noreply@bank.example", "Bank", "Вход в аккаунт",
        "Ваш код подтверждения: 482 913", "<p>Ваш код: <b>482 913</b></p>", [new DeliveredAttachment("guide.txt", "text/plain", "manual"u8.ToArray())]))!;
}
