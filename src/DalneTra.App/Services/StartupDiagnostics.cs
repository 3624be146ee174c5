using System.Runtime.InteropServices;
using System.Text;

namespace DalneTra.App.Services;

/// <summary>
/// Appends to startup.log in AppDataPaths.Root. Smoke runs (--smoke-test, --network-smoke-test)
/// write their SMOKE_TEST_PASS or SMOKE_TEST_FAIL line there and set the exit code.
/// </summary>
internal static class StartupDiagnostics
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(AppDataPaths.Root, "startup.log");

    public static bool IsNetworkSmokeTest => HasSwitch("--network-smoke-test");

    public static bool IsSmokeTest => IsNetworkSmokeTest || HasSwitch("--smoke-test");

    /// <summary>
    /// From --capture-ui=path or --capture-ui path; a smoke run saves a PNG of the window there.
    /// </summary>
    public static string? UiCapturePath => AppDataPaths.ReadArgumentValue("--capture-ui");

    public static void Initialize()
    {
        Write("DalneTra starting", null,
        [
            "Version: " + (typeof(StartupDiagnostics).Assembly.GetName().Version?.ToString(3) ?? "?"),
            "OS: " + RuntimeInformation.OSDescription,
            "Arguments: " + string.Join(' ', Environment.GetCommandLineArgs().Skip(1)),
            "Data: " + AppDataPaths.Root
        ]);
    }

    public static void Write(string message, Exception? exception = null, IEnumerable<string>? details = null)
    {
        var text = new StringBuilder()
            .Append(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz")).Append("  ").AppendLine(message);
        foreach (var detail in details ?? [])
        {
            text.Append("    ").AppendLine(detail);
        }
        if (exception is not null)
        {
            text.AppendLine(exception.ToString());
        }

        try
        {
            lock (Gate)
            {
                File.AppendAllText(LogPath, text.ToString());
            }
        }
        catch (Exception)
        {
            // The log is the last resort for reporting; failing to write it must not add a failure.
        }
    }

    public static void ShowFatal(string title, Exception exception)
    {
        Write("FATAL: " + title, exception);
        MessageBoxW(IntPtr.Zero, $"{exception.Message}\n\nПодробности записаны в {LogPath}", title, MbIconError);
    }

    private static bool HasSwitch(string name) =>
        Environment.GetCommandLineArgs().Skip(1).Any(argument => argument.Equals(name, StringComparison.OrdinalIgnoreCase));

    private const uint MbIconError = 0x10;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint type);
}
