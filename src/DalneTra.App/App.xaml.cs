/*
 * Starts the WinUI app and wires its services, and also runs a startup smoke test when diagnostics
 * request one. OnLaunched allows only one normal instance. It builds the window, the mail client,
 * the encrypted state store and the view model, then either shows the window or hides it for a
 * background start. In smoke-test mode, a callback from the window runs the state, capture and
 * optional network checks in order, and the outcome is reported through Environment.ExitCode.
 * Closing the window or a failed launch disposes the shared services and ends the app.
 */
using System.Text;
using DalneTra.App.Services;
using DalneTra.App.ViewModels;
using DalneTra.Core.Models;
using DalneTra.Core.Services;
using Microsoft.UI.Xaml;

namespace DalneTra.App;

public sealed partial class App : Application
{
    /// <summary>
    /// A known token that is written into the test state so it can be compared after reload and
    /// searched for as raw UTF-8 bytes in the state file.
    /// </summary>
    private const string SmokeSecret = "dalnetra-smoke-secret";

    private SingleInstanceService? _singleInstance;
    private NotificationService? _notifications;
    private NativeWindowService? _nativeWindow;
    private SecureStateStore? _stateStore;
    private MainViewModel? _viewModel;
    private MainWindow? _window;
    /// <summary>
    /// Set on the first close so teardown runs once, even if Closed fires again while the view
    /// model is still being disposed.
    /// </summary>
    private bool _shuttingDown;
    private bool _smokeTest;
    private bool _networkSmokeTest;

    public App()
    {
        StartupDiagnostics.Write("App constructor entered");
        InitializeComponent();
        // With explicit shutdown, the process keeps running while the window is hidden and ends
        // only when Exit is called.
        DispatcherShutdownMode = DispatcherShutdownMode.OnExplicitShutdown;
        UnhandledException += OnUnhandledException;
        StartupDiagnostics.Write("App initialized");
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        StartupDiagnostics.Write("OnLaunched entered");
        try
        {
            _smokeTest = StartupDiagnostics.IsSmokeTest;
            _networkSmokeTest = StartupDiagnostics.IsNetworkSmokeTest;
            // Smoke tests skip the single-instance check. A second normal launch signals the first
            // instance, releases its own handle and exits without creating a window.
            if (!_smokeTest)
            {
                _singleInstance = new SingleInstanceService();
                if (!_singleInstance.IsFirstInstance)
                {
                    _singleInstance.SignalExistingInstance();
                    _singleInstance.Dispose();
                    _singleInstance = null;
                    Exit();
                    return;
                }
            }

            // The view model always needs the notification service, but it is registered only for
            // a normal run.
            _notifications = new NotificationService();
            if (!_smokeTest)
            {
                _notifications.Register();
            }

            _window = new MainWindow();
            StartupDiagnostics.Write("Main window object created");
            _nativeWindow = new NativeWindowService(_window);

            // This one client is shared by the view model and the attachment previewer, and each
            // request it completes is logged through OnMailRequestCompleted.
            var mailClient = new MailTmClient(null, null);
            mailClient.RequestCompleted += OnMailRequestCompleted;
            _stateStore = new SecureStateStore();
            _viewModel = new MainViewModel(
                _window.DispatcherQueue,
                mailClient,
                _stateStore,
                _notifications,
                new ClipboardService(_window.DispatcherQueue),
                new AutostartService(),
                new AttachmentPreviewService(mailClient),
                new UpdateService(),
                _nativeWindow);
            _window.AttachViewModel(_viewModel, _nativeWindow, !_smokeTest);
            if (_smokeTest)
            {
                _nativeWindow.SetCompact(false);
                _viewModel.PrepareSmokePreview();
            }

            _window.Closed += OnWindowClosed;
            if (_singleInstance is not null)
            {
                // Show is queued on the window's dispatcher rather than called from the event
                // handler directly.
                _singleInstance.ShowRequested += (_, _) => _window.DispatcherQueue.TryEnqueue(_nativeWindow.Show);
                _singleInstance.StartListening();
            }

            // The --background flag hides the window at launch, and the explicit shutdown mode
            // keeps the app alive. Smoke tests ignore this flag and always activate the window.
            if (Environment.GetCommandLineArgs().Any(argument => argument.Equals("--background", StringComparison.OrdinalIgnoreCase))
                && !_smokeTest)
            {
                _nativeWindow.Hide();
            }
            else
            {
                if (_smokeTest)
                {
                    // The callback is registered before Activate and later receives either null or
                    // the exception from the window's own checks.
                    _window.BeginStartupSmokeTest(OnStartupSmokeTestCompleted);
                }

                _window.Activate();
                StartupDiagnostics.Write("Main window activated");
            }
        }
        catch (Exception exception)
        {
            // The failure path disposes only the services created so far, so a fault early in
            // launch still leaves nothing open.
            if (_smokeTest)
            {
                StartupDiagnostics.Write("SMOKE_TEST_FAIL: launch", exception);
                Environment.ExitCode = 1;
            }
            else
            {
                StartupDiagnostics.ShowFatal("DalneTra launch failed", exception);
            }

            _nativeWindow?.Dispose();
            _notifications?.Dispose();
            _singleInstance?.Dispose();
            Exit();
        }
    }

    /// <summary>
    /// Runs once the window's checks finish, in this order: state round-trip, optional PNG capture,
    /// optional network test. Any failure, including the exception passed in, ends in the catch
    /// with exit code 1. The window exits in both the pass and fail cases.
    /// </summary>
    private async void OnStartupSmokeTestCompleted(Exception? exception)
    {
        try
        {
            if (exception is not null)
            {
                throw exception;
            }

            await VerifySecureStateRoundTripAsync();
            var capturePath = StartupDiagnostics.UiCapturePath;
            if (!string.IsNullOrWhiteSpace(capturePath))
            {
                if (_window is null)
                {
                    throw new InvalidOperationException("The preview window is unavailable.");
                }

                await _window.CaptureUiAsync(capturePath);
            }

            if (_networkSmokeTest)
            {
                await VerifyNetworkRoundTripAsync();
            }

            // The pass report lists every check, and the labels for capture and network show
            // whether those steps ran or were skipped.
            StartupDiagnostics.Write(
                "SMOKE_TEST_PASS",
                null,
                [
                    "Compiled resources loaded",
                    "Window activated",
                    "DataContext applied",
                    "WinUI bindings evaluated",
                    "Native controls verified",
                    "DPAPI state round-trip verified",
                    string.IsNullOrWhiteSpace(capturePath) ? "UI preview capture skipped" : "UI preview PNG captured",
                    _networkSmokeTest ? "Mail API account round-trip verified" : "Mail API round-trip skipped"
                ]);
            Environment.ExitCode = 0;
        }
        catch (Exception failure)
        {
            StartupDiagnostics.Write("SMOKE_TEST_FAIL: UI verification", failure);
            Environment.ExitCode = 1;
        }

        _nativeWindow?.Exit();
    }

    /// <summary>
    /// Saves a state holding one mailbox with a unique address and the known token, then loads it
    /// back and compares both values. It finally reads the raw file to confirm neither value is
    /// stored as plain UTF-8.
    /// </summary>
    private async Task VerifySecureStateRoundTripAsync()
    {
        if (_stateStore is null)
        {
            throw new InvalidOperationException("The secure state store was not created.");
        }

        // The "N" format gives 32 hex digits without hyphens, so each run writes a distinct
        // address under the reserved .invalid domain.
        var marker = $"smoke-{Guid.NewGuid():N}@example.invalid";
        var state = new LocalState
        {
            Mailboxes =
            [
                new MailboxSession
                {
                    AccountId = "smoke",
                    Address = marker,
                    Token = SmokeSecret,
                    ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(5)
                }
            ]
        };
        await _stateStore.SaveAsync(state, CancellationToken.None);

        // SingleOrDefault throws if more than one mailbox comes back. If none comes back, saved is
        // null, the address check fails, and the method throws.
        var saved = (await _stateStore.LoadAsync(CancellationToken.None)).Mailboxes.SingleOrDefault();
        if (saved?.Address != marker || saved.Token != SmokeSecret)
        {
            throw new InvalidDataException("DPAPI state round-trip returned different data.");
        }

        var stateBytes = await File.ReadAllBytesAsync(_stateStore.StatePath, CancellationToken.None);
        var markerBytes = Encoding.UTF8.GetBytes(marker);
        var secretBytes = Encoding.UTF8.GetBytes(SmokeSecret);
        // Searches for each value as a byte sequence anywhere in the file; a match at any offset
        // counts as plaintext.
        if (stateBytes.AsSpan().IndexOf(markerBytes) >= 0 || stateBytes.AsSpan().IndexOf(secretBytes) >= 0)
        {
            throw new InvalidDataException("The state file contains unencrypted smoke-test data.");
        }
    }

    /// <summary>
    /// Creates a real mailbox with a ten-minute lifetime, checks that it is enabled, and lists its
    /// messages. The finally block deletes the mailbox whether or not those steps succeeded.
    /// </summary>
    private static async Task VerifyNetworkRoundTripAsync()
    {
        using (var client = new MailTmClient(null, null))
        {
            client.RequestCompleted += OnMailRequestCompleted;
            MailboxSession? mailbox = null;
            try
            {
                mailbox = await client.CreateMailboxAsync(TimeSpan.FromMinutes(10), CancellationToken.None);
                if (!await client.ValidateMailboxAsync(mailbox, CancellationToken.None))
                {
                    throw new InvalidDataException("The temporary mailbox is disabled.");
                }

                await client.ListMessagesAsync(mailbox, CancellationToken.None);
                StartupDiagnostics.Write(
                    "Mail API round-trip passed",
                    null,
                    [
                        "Provider: " + mailbox.ProviderId,
                        "Domain: " + (mailbox.Address.Split('@').LastOrDefault() ?? "(unknown)")
                    ]);
            }
            finally
            {
                if (mailbox is not null)
                {
                    await client.DeleteMailboxAsync(mailbox, CancellationToken.None);
                }
            }
        }
    }

    /// <summary>
    /// One entry is written per request attempt. A null status code means no HTTP response arrived,
    /// and the elapsed time is rounded, so 1234.6 ms logs as "1235 ms".
    /// </summary>
    private static void OnMailRequestCompleted(object? sender, MailRequestTrace trace)
    {
        StartupDiagnostics.Write(
            "Mail API request",
            null,
            [
                "Provider: " + trace.ProviderId,
                "Operation: " + trace.Operation,
                "Method: " + trace.Method,
                $"Attempt: {trace.Attempt}",
                "Status: " + (trace.StatusCode?.ToString() ?? "(network)"),
                $"Elapsed: {trace.Elapsed.TotalMilliseconds:0} ms",
                $"Retry: {trace.WillRetry}",
                "Result: " + trace.Message
            ]);
    }

    private async void OnWindowClosed(object sender, WindowEventArgs args)
    {
        if (_shuttingDown)
        {
            return;
        }

        // The flag is set before the await, so a second Closed event during disposal returns at
        // once.
        _shuttingDown = true;
        try
        {
            if (_viewModel is not null)
            {
                await _viewModel.DisposeAsync();
            }
        }
        finally
        {
            // Runs even if view model disposal throws, so services are always released and Exit is
            // always called.
            _nativeWindow?.Dispose();
            _notifications?.Dispose();
            _singleInstance?.Dispose();
            Exit();
        }
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs args)
    {
        // In smoke mode the exception is marked handled and recorded, and the run ends with exit
        // code 1; otherwise the fatal message is shown and Handled stays false.
        if (_smokeTest)
        {
            args.Handled = true;
            StartupDiagnostics.Write("SMOKE_TEST_FAIL: unhandled WinUI exception", args.Exception);
            Environment.ExitCode = 1;
            _nativeWindow?.Exit();
            return;
        }

        StartupDiagnostics.ShowFatal("Unhandled WinUI exception", args.Exception);
    }
}
