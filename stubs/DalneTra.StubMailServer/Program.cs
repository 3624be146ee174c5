// Stand-in mail server, started by hand: dotnet run --project stubs/DalneTra.StubMailServer [-- port]
using DalneTra.StubMailServer;

await using var server = await StubMailServer.StartAsync(args.Length > 0 ? int.Parse(args[0]) : 0);
foreach (var provider in StubMailServer.Providers)
{
    Console.WriteLine($"{provider}: {server.BaseAddress(provider)}");
}
Console.WriteLine($"deliver: POST {server.Root}deliver   fail: POST {server.Root}fail   (Ctrl+C stops)");
var stopped = new TaskCompletionSource();
Console.CancelKeyPress += (_, eventArgs) => { eventArgs.Cancel = true; stopped.TrySetResult(); };
await stopped.Task;
