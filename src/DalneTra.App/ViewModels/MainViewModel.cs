/*
 * Drives the main window of a temporary-mail client. It restores saved state, lists mailboxes and
 * their messages, shows the selected message, and turns user commands, tray and hotkey events,
 * toast actions and background sync results into property changes the view binds to.
 * InitializeAsync must run first: until it sets _initialized, ScheduleSave does nothing and
 * selecting a mailbox starts no sync. The _state object is the model that gets persisted, holding
 * mailbox sessions, cached summaries and codes, history and settings; it is saved either after a
 * 400 ms debounce or at once through SaveNowAsync. MailboxMonitorService polls in the background,
 * and its events are posted to the dispatcher before ApplySyncResult merges them into
 * _messagesByMailbox and ApplyMessageFilter rebuilds VisibleMessages.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using DalneTra.App.Helpers;
using DalneTra.App.Models;
using DalneTra.App.Services;
using DalneTra.Core.Models;
using DalneTra.Core.Services;

namespace DalneTra.App.ViewModels;

/// <summary>
/// Background callbacks from the monitor, notifications, tray and update progress are posted to
/// _dispatcher before they touch the bound collections. DisposeAsync disposes the monitor, client
/// and update service handed to or built by this class.
/// </summary>
public sealed class MainViewModel : ObservableObject, IAsyncDisposable
{
    private readonly DispatcherQueue _dispatcher;
    private readonly MailTmClient _client;
    private readonly SecureStateStore _stateStore;
    private readonly NotificationService _notifications;
    private readonly ClipboardService _clipboard;
    private readonly AutostartService _autostart;
    private readonly AttachmentPreviewService _attachmentPreview;
    private readonly UpdateService _updates;
    private readonly NativeWindowService _nativeWindow;
    private readonly MailboxMonitorService _monitor;
    private readonly DispatcherTimer _clockTimer;
    /// <summary>
    /// Holds the message view models for each mailbox, keyed by mailbox id with ordinal comparison.
    /// ApplySyncResult replaces a mailbox's list as a whole, but it reuses existing instances
    /// matched by message id, so a selected message keeps its identity across polls.
    /// </summary>
    private readonly Dictionary<string, List<MessageItemViewModel>> _messagesByMailbox = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds full message bodies keyed by message id alone, not by mailbox.
    /// LoadSelectedMessageAsync and NotifyNewMessageAsync fill it, only DeleteSelectedMessageAsync
    /// removes entries, and it is not part of _state, so it is empty after a restart.
    /// </summary>
    private readonly Dictionary<string, MailMessageDetail> _detailCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Cancelled in DisposeAsync. Its token goes to the network calls and the debounced saves, and
    /// each debounce source is linked to it, so pending work stops at shutdown.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// The source for the one pending debounced save. ScheduleSave cancels and replaces it on every
    /// call.
    /// </summary>
    private CancellationTokenSource? _saveDebounce;
    /// <summary>
    /// InitializeAsync replaces this with the loaded state. Until then the settings properties read
    /// defaults from this fresh instance.
    /// </summary>
    private LocalState _state = new();
    private MailboxItemViewModel? _selectedMailbox;
    private MessageItemViewModel? _selectedMessage;
    private MailMessageDetail? _selectedDetail;
    private string _searchText = "";
    private int _filterIndex;
    private bool _isBusy;
    private bool _isLoadingMessage;
    private bool _isConnected;
    private bool _initialized;
    /// <summary>
    /// Set while RunClockTickAsync is running, so that a timer tick arriving meanwhile returns at
    /// once.
    /// </summary>
    private bool _clockTickRunning;
    /// <summary>
    /// Starts as true so the empty-list placeholder shows before the first filter pass fills
    /// VisibleMessages.
    /// </summary>
    private bool _isEmpty = true;
    private bool _hasError;
    private string _errorText = "";
    private string _connectionText = "Подключение…";
    private string _connectionDetail = "Проверяем доступность почтового сервиса";
    private string _lastSyncText = "Ещё не обновлялось";
    private string _messageBody = "";
    private string _messageRecipient = "";
    private string _updateStatus = "Обновления ещё не проверялись";
    private double _updateProgress;
    private UpdateManifest? _pendingUpdate;

    /// <summary>
    /// At startup this is ordered with pinned mailboxes first, then by most recent use.
    /// CreateMailboxAsync inserts new mailboxes at index 0.
    /// </summary>
    public ObservableCollection<MailboxItemViewModel> Mailboxes { get; } = [];
    /// <summary>
    /// ApplyMessageFilter rebuilds this from scratch. It holds the same instances as
    /// _messagesByMailbox does for the selected mailbox, filtered and searched.
    /// </summary>
    public ObservableCollection<MessageItemViewModel> VisibleMessages { get; } = [];
    /// <summary>
    /// These detail collections are cleared by ClearMessageDetail and refilled by
    /// LoadSelectedMessageAsync. The Has* properties are computed from their counts, so
    /// RefreshMessageDetailState must follow any change to them.
    /// </summary>
    public ObservableCollection<string> VerificationCodes { get; } = [];
    public ObservableCollection<Uri> Links { get; } = [];
    public ObservableCollection<AttachmentItemViewModel> Attachments { get; } = [];
    /// <summary>
    /// Newest removal comes first. This mirrors _state.History, which is the copy that gets saved;
    /// both are edited together in RemoveMailboxLocally and ClearHistoryAsync.
    /// </summary>
    public ObservableCollection<MailboxHistoryEntry> History { get; } = [];

    public MainViewModel(
        DispatcherQueue dispatcher,
        MailTmClient client,
        SecureStateStore stateStore,
        NotificationService notifications,
        ClipboardService clipboard,
        AutostartService autostart,
        AttachmentPreviewService attachmentPreview,
        UpdateService updates,
        NativeWindowService nativeWindow)
    {
        _dispatcher = dispatcher;
        _client = client;
        _stateStore = stateStore;
        _notifications = notifications;
        _clipboard = clipboard;
        _autostart = autostart;
        _attachmentPreview = attachmentPreview;
        _updates = updates;
        _nativeWindow = nativeWindow;
        // The monitor is built here from the shared client rather than passed in, so this class
        // starts it, feeds it mailboxes and disposes it.
        _monitor = new MailboxMonitorService(client);

        // Every command sends its exceptions to HandleCommandFailure. The can-execute delegates
        // read IsBusy, SelectedMailbox, SelectedMessage or PendingUpdate, and the setters of those
        // properties raise RaiseCanExecuteChanged on the matching commands. CreateMailboxCommand
        // has no can-execute check, so it can start while another operation is busy.
        CreateMailboxCommand = new AsyncRelayCommand(CreateMailboxAsync,
            exception: HandleCommandFailure);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, () => !IsBusy,
            exception: HandleCommandFailure);
        DiagnoseConnectionCommand = new AsyncRelayCommand(DiagnoseConnectionAsync, () => !IsBusy,
            exception: HandleCommandFailure);
        CopyAddressCommand = new AsyncRelayCommand(CopySelectedAddressAsync, () => SelectedMailbox is not null,
            exception: HandleCommandFailure);
        TogglePinCommand = new RelayCommand(TogglePin, () => SelectedMailbox is not null,
            HandleCommandFailure);
        DeleteMessageCommand = new AsyncRelayCommand(DeleteSelectedMessageAsync, () => SelectedMessage is not null,
            exception: HandleCommandFailure);
        CheckUpdatesCommand = new AsyncRelayCommand(() => CheckForUpdatesAsync(false),
            exception: HandleCommandFailure);
        InstallUpdateCommand = new AsyncRelayCommand(InstallPendingUpdateAsync, () => PendingUpdate is not null,
            exception: HandleCommandFailure);

        // Both handlers post their work to _dispatcher, so the monitor may raise these events from
        // any thread.
        _monitor.MailboxSyncStarted += OnMailboxSyncStarted;
        _monitor.MailboxSynced += OnMailboxSynced;
        _notifications.ActionRequested += OnNotificationAction;
        // Tray menu and hotkey events are re-posted to the dispatcher and run through the
        // commands, so they get the same failure handling as the buttons. The hotkey and the tray
        // copy item do the same thing.
        _nativeWindow.NewMailboxRequested += (_, _) => _dispatcher.TryEnqueue(() => CreateMailboxCommand.Execute(null));
        _nativeWindow.CopyAddressRequested += (_, _) => _dispatcher.TryEnqueue(() => CopyAddressCommand.Execute(null));
        _nativeWindow.HotkeyPressed += (_, _) => _dispatcher.TryEnqueue(() => CopyAddressCommand.Execute(null));
        _nativeWindow.CompactToggleRequested += (_, _) => _dispatcher.TryEnqueue(() => CompactMode = !CompactMode);
        _nativeWindow.ExitRequested += (_, _) => _dispatcher.TryEnqueue(_nativeWindow.Exit);

        // Every 30 seconds a tick refreshes the lifetime text and removes expired mailboxes. The
        // timer is started near the end of InitializeAsync, after the mailboxes are restored.
        _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _clockTimer.Tick += OnClockTick;
    }

    public AsyncRelayCommand CreateMailboxCommand { get; }
    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand DiagnoseConnectionCommand { get; }
    public AsyncRelayCommand CopyAddressCommand { get; }
    public RelayCommand TogglePinCommand { get; }
    public AsyncRelayCommand DeleteMessageCommand { get; }
    public AsyncRelayCommand CheckUpdatesCommand { get; }
    public AsyncRelayCommand InstallUpdateCommand { get; }

    public event EventHandler? ThemeChanged;
    public event EventHandler? CompactModeChanged;
    public event EventHandler<AttachmentPreview>? AttachmentPreviewReady;
    public event EventHandler<string>? TransientMessage;

    public MailboxItemViewModel? SelectedMailbox
    {
        get => _selectedMailbox;
        set
        {
            // SetProperty returns false for the same instance, so selecting the current mailbox
            // again does nothing at all, not even a sync.
            if (!SetProperty(ref _selectedMailbox, value))
            {
                return;
            }

            // The order of these steps matters. The saved id is updated before ScheduleSave.
            // SelectedMessage is cleared before ApplyMessageFilter, so no message from the
            // previous mailbox stays selected. The tray tooltip then shows the new address.
            _state.SelectedMailboxId = value?.Id;
            OnPropertyChanged(nameof(CurrentAddress));
            OnPropertyChanged(nameof(HasMailbox));
            OnPropertyChanged(nameof(PinButtonText));
            OnPropertyChanged(nameof(CurrentProviderText));
            OnPropertyChanged(nameof(CurrentMailboxLifetime));
            SelectedMessage = null;
            ApplyMessageFilter();
            RaiseCommandStates();
            UpdateTray();
            ScheduleSave();
            // During startup, SyncAllNowAsync covers every mailbox, so only selections made after
            // initialization start this fire-and-forget sync. Its result comes back through
            // MailboxSynced, not through this call.
            if (_initialized && value is not null)
            {
                _ = _monitor.SyncMailboxAsync(value.Session, _lifetime.Token);
            }
        }
    }

    public MessageItemViewModel? SelectedMessage
    {
        get => _selectedMessage;
        set
        {
            if (!SetProperty(ref _selectedMessage, value))
            {
                return;
            }

            // Every change here starts a detail load. For null, that load only clears the detail
            // panel. ApplyMessageFilter with preserveSelection writes _selectedMessage directly,
            // which keeps the selection without starting another load.
            _state.SelectedMessageId = value?.Id;
            DeleteMessageCommand.RaiseCanExecuteChanged();
            OnPropertyChanged(nameof(HasSelectedMessage));
            ScheduleSave();
            _ = LoadSelectedMessageAsync(value);
        }
    }

    public string CurrentAddress => SelectedMailbox?.Address ?? "Создайте временный адрес";
    public bool HasMailbox => SelectedMailbox is not null;
    public bool HasSelectedMessage => SelectedMessage is not null;
    public string PinButtonText => SelectedMailbox?.IsPinned == true ? "Открепить" : "Закрепить";
    /// <summary>
    /// Maps the session's provider id to a label. With no mailbox selected, or an id not listed
    /// here, the fallback text is shown.
    /// </summary>
    public string CurrentProviderText => SelectedMailbox?.Session.ProviderId switch
    {
        "mail.gw" => "Резервный узел · mail.gw",
        "mail.tm" => "Основной узел · mail.tm",
        "catchmail.io" => "Доступный узел · catchmail.io",
        _ => "catchmail.io · резервы mail.tm / mail.gw"
    };
    public string CurrentMailboxLifetime => SelectedMailbox?.LifetimeText ?? "Адрес ещё не создан";
    public bool HasVerificationCodes => VerificationCodes.Count > 0;
    public bool HasLinks => Links.Count > 0;
    public bool HasAttachments => Attachments.Count > 0;
    /// <summary>
    /// The first code extracted from the open message, or an empty string when it has none.
    /// </summary>
    public string PrimaryVerificationCode => VerificationCodes.FirstOrDefault() ?? "";

    public string SearchText
    {
        get => _searchText;
        set
        {
            if (SetProperty(ref _searchText, value))
            {
                ApplyMessageFilter();
            }
        }
    }

    public int FilterIndex
    {
        get => _filterIndex;
        set
        {
            // The index order matches the switch in ApplyMessageFilter: 0 all, 1 unread, 2 with
            // code, 3 with attachments. Values out of range are clamped, so 7 becomes 3 and -1
            // becomes 0.
            if (SetProperty(ref _filterIndex, Math.Clamp(value, 0, 3)))
            {
                ApplyMessageFilter();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        // Only RefreshCommand and DiagnoseConnectionCommand depend on this flag, so only their
        // can-execute state is raised.
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                RefreshCommand.RaiseCanExecuteChanged();
                DiagnoseConnectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsLoadingMessage
    {
        get => _isLoadingMessage;
        private set => SetProperty(ref _isLoadingMessage, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set => SetProperty(ref _isConnected, value);
    }

    public bool IsEmpty
    {
        get => _isEmpty;
        private set => SetProperty(ref _isEmpty, value);
    }

    public bool HasError
    {
        get => _hasError;
        private set => SetProperty(ref _hasError, value);
    }

    public string ErrorText
    {
        get => _errorText;
        private set => SetProperty(ref _errorText, value);
    }

    public string ConnectionText
    {
        get => _connectionText;
        private set => SetProperty(ref _connectionText, value);
    }

    public string ConnectionDetail
    {
        get => _connectionDetail;
        private set => SetProperty(ref _connectionDetail, value);
    }

    public string LastSyncText
    {
        get => _lastSyncText;
        private set => SetProperty(ref _lastSyncText, value);
    }

    public string MessageBody
    {
        get => _messageBody;
        private set => SetProperty(ref _messageBody, value);
    }

    public string MessageRecipient
    {
        get => _messageRecipient;
        private set => SetProperty(ref _messageRecipient, value);
    }

    public string UpdateStatus
    {
        get => _updateStatus;
        private set => SetProperty(ref _updateStatus, value);
    }

    public double UpdateProgress
    {
        get => _updateProgress;
        private set => SetProperty(ref _updateProgress, value);
    }

    public UpdateManifest? PendingUpdate
    {
        get => _pendingUpdate;
        private set
        {
            if (SetProperty(ref _pendingUpdate, value))
            {
                OnPropertyChanged(nameof(IsUpdateAvailable));
                InstallUpdateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsUpdateAvailable => PendingUpdate is not null;

    /// <summary>
    /// ToString(3) gives major.minor.build. The literal is used when the entry assembly or its
    /// version cannot be read.
    /// </summary>
    public string VersionText => "DalneTra " + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "2.0.0");

    /// <summary>
    /// The settings properties below read and write _state.Settings directly. Each returns early
    /// when the value is unchanged, which avoids a redundant save and notification, and persists
    /// through ScheduleSave, which does nothing before initialization.
    /// </summary>
    public bool NotificationsEnabled
    {
        get => _state.Settings.NotificationsEnabled;
        set
        {
            if (_state.Settings.NotificationsEnabled == value)
            {
                return;
            }
            _state.Settings.NotificationsEnabled = value;
            OnPropertyChanged();
            ScheduleSave();
        }
    }

    public bool NotificationSoundEnabled
    {
        get => _state.Settings.NotificationSoundEnabled;
        set
        {
            if (_state.Settings.NotificationSoundEnabled == value)
            {
                return;
            }
            _state.Settings.NotificationSoundEnabled = value;
            OnPropertyChanged();
            ScheduleSave();
        }
    }

    public bool StartWithWindows
    {
        get => _state.Settings.StartWithWindows;
        set
        {
            if (_state.Settings.StartWithWindows == value)
            {
                return;
            }
            // The autostart change is applied first. If it throws, the stored setting and the
            // bound toggle stay as they were, and only an error is shown.
            try
            {
                _autostart.SetEnabled(value);
                _state.Settings.StartWithWindows = value;
                OnPropertyChanged();
                ScheduleSave();
            }
            catch (Exception exception)
            {
                ShowError("Не удалось изменить автозапуск: " + exception.Message);
            }
        }
    }

    public bool MinimizeToTray
    {
        get => _state.Settings.MinimizeToTray;
        set
        {
            if (_state.Settings.MinimizeToTray == value)
            {
                return;
            }
            _state.Settings.MinimizeToTray = value;
            // Pushed to the window service right away, so the new behaviour applies without a
            // restart.
            _nativeWindow.MinimizeToTray = value;
            OnPropertyChanged();
            ScheduleSave();
        }
    }

    public bool CompactMode
    {
        get => _state.Settings.CompactMode;
        set
        {
            if (_state.Settings.CompactMode == value)
            {
                return;
            }
            _state.Settings.CompactMode = value;
            _nativeWindow.SetCompact(value);
            OnPropertyChanged();
            ScheduleSave();
            // Raised last, after the window service call and the scheduled save, so handlers read
            // the new value.
            CompactModeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public bool AutoUpdateEnabled
    {
        get => _state.Settings.AutoUpdateEnabled;
        set
        {
            if (_state.Settings.AutoUpdateEnabled == value)
            {
                return;
            }
            _state.Settings.AutoUpdateEnabled = value;
            OnPropertyChanged();
            ScheduleSave();
        }
    }

    public bool KeepMailboxHistory
    {
        get => _state.Settings.KeepMailboxHistory;
        set
        {
            if (_state.Settings.KeepMailboxHistory == value)
            {
                return;
            }
            _state.Settings.KeepMailboxHistory = value;
            OnPropertyChanged();
            ScheduleSave();
        }
    }

    public double PollIntervalSeconds
    {
        get => _state.Settings.PollIntervalSeconds;
        set
        {
            // Rounds, then clamps to 3 through 120 seconds: 2.6 becomes 3 and 200 becomes 120. The
            // comparison uses the normalized value, and the monitor's interval is changed live.
            var normalized = Math.Clamp((int)Math.Round(value), 3, 120);
            if (_state.Settings.PollIntervalSeconds == normalized)
            {
                return;
            }
            _state.Settings.PollIntervalSeconds = normalized;
            _monitor.SetInterval(TimeSpan.FromSeconds(normalized));
            OnPropertyChanged();
            ScheduleSave();
        }
    }

    public double MailboxLifetimeMinutes
    {
        get => _state.Settings.MailboxLifetimeMinutes;
        set
        {
            // Rounds, then clamps to 10 through 1440 minutes, so 9.4 becomes 10. Existing
            // mailboxes keep their expiry; only mailboxes created or unpinned later use the new
            // lifetime.
            var normalized = Math.Clamp((int)Math.Round(value), 10, 1440);
            if (_state.Settings.MailboxLifetimeMinutes == normalized)
            {
                return;
            }
            _state.Settings.MailboxLifetimeMinutes = normalized;
            OnPropertyChanged();
            ScheduleSave();
        }
    }

    public int ThemeIndex
    {
        get => (int)_state.Settings.Theme;
        set
        {
            // Clamps to 0 through 2 before casting to AppTheme, so a bound selector cannot store a
            // number outside that range.
            var theme = (AppTheme)Math.Clamp(value, 0, 2);
            if (_state.Settings.Theme == theme)
            {
                return;
            }
            _state.Settings.Theme = theme;
            OnPropertyChanged();
            ScheduleSave();
            ThemeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public AppTheme Theme => _state.Settings.Theme;
    public string GlobalHotkey => _state.Settings.GlobalHotkey;

    /// <summary>
    /// Restores state and starts background work; a second call after success returns at once. If a
    /// step throws before _initialized is set, the error is shown and IsBusy is cleared, but
    /// ScheduleSave stays inert and later selections start no sync.
    /// </summary>
    public async Task InitializeAsync()
    {
        if (_initialized)
        {
            return;
        }

        IsBusy = true;
        try
        {
            _state = await _stateStore.LoadAsync(_lifetime.Token);
            NormalizeSettings();
            // The actual autostart registration overrides the saved flag, so the toggle matches
            // the system even if the two drifted apart.
            _state.Settings.StartWithWindows = _autostart.IsEnabled();
            // An empty property name tells bindings that every property may have changed, so all
            // settings bound to the view re-read the loaded values.
            OnPropertyChanged(string.Empty);

            // Expired sessions are removed from _state before any view model is built. The bound
            // History is filled afterwards, so it includes the entries this step just added.
            MoveExpiredMailboxesToHistory();
            foreach (var item in _state.History.OrderByDescending(item => item.RemovedAt))
            {
                History.Add(item);
            }

            // Each restored mailbox gets its cached summaries wrapped in view models, with
            // DetectedCode set to the first cached code for that message. The monitor is then
            // seeded with the cached message ids for that mailbox.
            foreach (var session in _state.Mailboxes.OrderByDescending(item => item.IsPinned).ThenByDescending(item => item.LastUsedAt))
            {
                var item = new MailboxItemViewModel(session);
                Mailboxes.Add(item);
                var cached = _state.CachedMessages.GetValueOrDefault(session.Id) ?? [];
                var codes = _state.CachedCodes.GetValueOrDefault(session.Id) ?? [];
                var messages = cached.Select(summary => new MessageItemViewModel(summary)
                {
                    DetectedCode = codes.GetValueOrDefault(summary.Id)?.FirstOrDefault()
                }).ToList();
                _messagesByMailbox[session.Id] = messages;
                UpdateMailboxCounts(item, messages);
                _monitor.SeedKnownMessages(session.Id, cached.Select(message => message.Id));
            }

            // The message id is read before SelectedMailbox is set, because that setter clears
            // SelectedMessage and with it overwrites _state.SelectedMessageId with null.
            var selectedMessageId = _state.SelectedMessageId;
            SelectedMailbox = Mailboxes.FirstOrDefault(item => item.Id == _state.SelectedMailboxId) ?? Mailboxes.FirstOrDefault();
            if (SelectedMailbox is not null && !string.IsNullOrWhiteSpace(selectedMessageId))
            {
                // The saved message is restored only if it is visible under the current search
                // text and filter; otherwise the selection stays empty.
                ApplyMessageFilter();
                SelectedMessage = VisibleMessages.FirstOrDefault(item => item.Id == selectedMessageId);
            }

            _nativeWindow.MinimizeToTray = _state.Settings.MinimizeToTray;
            _nativeWindow.SetCompact(_state.Settings.CompactMode);
            // A failed hotkey registration is reported as a transient message and does not stop
            // startup.
            if (!_nativeWindow.RegisterGlobalHotkey(_state.Settings.GlobalHotkey))
            {
                TransientMessage?.Invoke(this, "Горячая клавиша " + _state.Settings.GlobalHotkey + " занята другой программой.");
            }

            // The monitor gets a delegate instead of a list, so each poll sees the current
            // _state.Mailboxes. ToArray hands it a fresh copy, so mailboxes added or removed later
            // do not disturb a poll that is already running.
            _monitor.Start(() => _state.Mailboxes.ToArray(), TimeSpan.FromSeconds(_state.Settings.PollIntervalSeconds));
            _clockTimer.Start();
            _initialized = true;
            // Actions that came in before this view model subscribed, such as a toast click that
            // launched the app, are replayed only now: the mailbox and message they name are
            // found only once the state is restored.
            foreach (var action in _notifications.TakePendingActions())
            {
                OnNotificationAction(_notifications, action);
            }

            // If no mailbox is left after restoring, a new one is created. Otherwise every mailbox
            // is synced immediately rather than on the first interval.
            if (Mailboxes.Count == 0)
            {
                await CreateMailboxAsync();
            }
            else
            {
                await _monitor.SyncAllNowAsync(_lifetime.Token);
            }
            if (_state.Settings.AutoUpdateEnabled)
            {
                // Fire-and-forget; CheckForUpdatesDelayedAsync waits four seconds and then checks
                // silently.
                _ = CheckForUpdatesDelayedAsync();
            }
        }
        catch (Exception exception)
        {
            ShowError(ToUserMessage(exception));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Deletes upstream first. A 401 or 404 still removes the mailbox locally, but any other
    /// failure leaves it in place and shows an error. The save runs immediately instead of being
    /// debounced.
    /// </summary>
    public async Task DeleteSelectedMailboxAsync()
    {
        var mailbox = SelectedMailbox;
        if (mailbox is null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            try
            {
                await _client.DeleteMailboxAsync(mailbox.Session, _lifetime.Token);
            }
            catch (MailTmException exception) when (exception.StatusCode is 401 or 404)
            {
                // The mailbox is already gone upstream; remove the local handle cleanly.
            }
            RemoveMailboxLocally(mailbox);
            await SaveNowAsync();
            TransientMessage?.Invoke(this, "Адрес удалён из DalneTra.");
        }
        catch (Exception exception)
        {
            ShowError(ToUserMessage(exception));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Saves at once with the label as given; this method does no trimming or validation of its
    /// own.
    /// </summary>
    public async Task RenameSelectedMailboxAsync(string label)
    {
        if (SelectedMailbox is null)
        {
            return;
        }

        SelectedMailbox.Label = label;
        await SaveNowAsync();
    }

    /// <summary>
    /// Clears both the persisted list and the bound collection, then saves at once.
    /// </summary>
    public async Task ClearHistoryAsync()
    {
        _state.History.Clear();
        History.Clear();
        await SaveNowAsync();
        TransientMessage?.Invoke(this, "История адресов очищена.");
    }

    public bool ApplyGlobalHotkey(string gesture)
    {
        // Splits on '+', drops empty parts, trims each part and joins them again, so " Ctrl +
        // Shift+ C " becomes "Ctrl+Shift+C". The setting is stored only after the window service
        // accepts the registration, so a rejected gesture leaves the old hotkey saved.
        var normalized = string.Join('+', gesture.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        if (!_nativeWindow.RegisterGlobalHotkey(normalized))
        {
            ShowError("Не удалось назначить сочетание. Используй, например, Ctrl+Shift+C или Alt+F8.");
            return false;
        }

        _state.Settings.GlobalHotkey = normalized;
        OnPropertyChanged(nameof(GlobalHotkey));
        ScheduleSave();
        TransientMessage?.Invoke(this, "Горячая клавиша: " + normalized);
        return true;
    }

    /// <summary>
    /// Blank or whitespace codes are ignored, without any message.
    /// </summary>
    public async Task CopyCodeAsync(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }
        await _clipboard.CopyAsync(code);
        TransientMessage?.Invoke(this, "Код " + code + " скопирован.");
    }

    public async Task CopyTextAsync(string text, string confirmation)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }
        await _clipboard.CopyAsync(text);
        TransientMessage?.Invoke(this, confirmation);
    }

    public async Task OpenLinkAsync(Uri uri)
    {
        // Only http and https URIs are launched. A null uri makes Scheme null, which fails the
        // pattern, so it is ignored.
        if (uri?.Scheme is "http" or "https")
        {
            await Windows.System.Launcher.LaunchUriAsync(uri);
        }
    }

    /// <summary>
    /// Uses IsLoadingMessage as the busy flag, so the message loading indicator shows during the
    /// download. The attachment is fetched with the selected mailbox's session, so it must belong
    /// to that mailbox.
    /// </summary>
    public async Task PreviewAttachmentAsync(AttachmentItemViewModel item)
    {
        if (item is null || SelectedMailbox is null)
        {
            return;
        }

        IsLoadingMessage = true;
        try
        {
            var preview = await _attachmentPreview.DownloadAndPreviewAsync(SelectedMailbox.Session, item.Attachment, _lifetime.Token);
            AttachmentPreviewReady?.Invoke(this, preview);
        }
        catch (Exception exception)
        {
            ShowError("Не удалось открыть вложение: " + ToUserMessage(exception));
        }
        finally
        {
            IsLoadingMessage = false;
        }
    }

    public async Task SaveAttachmentAsync(AttachmentItemViewModel item)
    {
        if (item is null || SelectedMailbox is null)
        {
            return;
        }

        IsLoadingMessage = true;
        try
        {
            var preview = await _attachmentPreview.DownloadAndPreviewAsync(SelectedMailbox.Session, item.Attachment, _lifetime.Token);
            // Saving downloads the attachment again through the same preview call, then writes
            // that result to Downloads under the item's file name.
            var path = await _attachmentPreview.SaveToDownloadsAsync(preview, item.Filename, _lifetime.Token);
            TransientMessage?.Invoke(this, "Сохранено: " + path);
        }
        catch (Exception exception)
        {
            ShowError("Не удалось сохранить вложение: " + ToUserMessage(exception));
        }
        finally
        {
            IsLoadingMessage = false;
        }
    }

    /// <summary>
    /// Only hides the banner. ErrorText keeps its last value until the next ShowError.
    /// </summary>
    public void DismissError()
    {
        HasError = false;
    }

    public void ReportUnexpectedError(string operation, Exception exception)
    {
        // Logs the full exception before showing the shortened, user-facing message.
        StartupDiagnostics.Write(operation, exception);
        ShowError(operation + ": " + ToUserMessage(exception));
    }

    /// <summary>
    /// Fills the view with fixed sample data when no mailbox exists: one session, two messages, a
    /// cached detail for the first message and one history entry. None of it is added to
    /// _state.Mailboxes or the caches, so the monitor never polls it.
    /// </summary>
    public void PrepareSmokePreview()
    {
        if (Mailboxes.Count > 0)
        {
            return;
        }

        var session = new MailboxSession
        {
            ProviderId = "mail.tm",
            AccountId = "postal-preview",
            Address = "swift-otter-52@mailer.tm",
            Token = "smoke-preview-token",
            CreatedAt = DateTimeOffset.UtcNow.AddMinutes(-4),
            LastUsedAt = DateTimeOffset.UtcNow,
            ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(56),
            Label = "Регистрации"
        };
        var code = new MailMessageSummary
        {
            Id = "postal-preview-code",
            AccountId = session.AccountId,
            From = new MailAddress("Steam", "noreply@steampowered.com"),
            To = [new MailAddress("", session.Address)],
            Subject = "Код подтверждения входа",
            Intro = "Ваш одноразовый код: 482 913",
            Seen = true,
            HasAttachments = true,
            Size = 18_240,
            CreatedAt = DateTimeOffset.UtcNow.AddMinutes(-1)
        };
        var welcome = new MailMessageSummary
        {
            Id = "postal-preview-welcome",
            AccountId = session.AccountId,
            From = new MailAddress("DalneTra", "hello@product-site.example"),
            To = [new MailAddress("", session.Address)],
            Subject = "Ящик готов к работе",
            Intro = "Письма появятся здесь автоматически.",
            Seen = false,
            Size = 2_048,
            CreatedAt = DateTimeOffset.UtcNow.AddMinutes(-3)
        };
        var messages = new List<MessageItemViewModel>
        {
            new(code),
            new(welcome)
        };
        _messagesByMailbox[session.Id] = messages;
        // The detail is cached under the message id, so selecting that message below loads it with
        // no network call.
        _detailCache[code.Id] = new MailMessageDetail
        {
            Id = code.Id,
            AccountId = session.AccountId,
            From = code.From,
            To = code.To,
            Subject = code.Subject,
            Intro = code.Intro,
            Seen = true,
            HasAttachments = true,
            Size = code.Size,
            CreatedAt = code.CreatedAt,
            Text = "Используйте код 482 913, чтобы подтвердить вход. Если это были не вы, просто проигнорируйте письмо. Подробнее: https://example.com/security",
            Attachments =
            [
                new MailAttachment
                {
                    Id = "postal-preview-guide",
                    Filename = "security-guide.pdf",
                    ContentType = "application/pdf",
                    Size = 18_240,
                    DownloadUrl = "/messages/postal-preview-code/attachment/postal-preview-guide"
                }
            ]
        };

        // The counts are set directly here, because UpdateMailboxCounts is not called on this
        // path: 2 messages with 1 unread.
        var mailbox = new MailboxItemViewModel(session)
        {
            MessageCount = messages.Count,
            UnreadCount = messages.Count(item => !item.Seen),
            SyncStatus = "Обновлено сейчас"
        };
        Mailboxes.Add(mailbox);
        History.Add(new MailboxHistoryEntry
        {
            Address = "coral-fox-18@mailer.tm",
            Label = "Покупки",
            CreatedAt = DateTimeOffset.Now.AddHours(-3),
            RemovedAt = DateTimeOffset.Now.AddHours(-1),
            MessagesReceived = 3
        });
        IsConnected = true;
        ConnectionText = "СЕРВИС РАБОТАЕТ";
        ConnectionDetail = "catchmail.io · 146 мс · резервы готовы";
        LastSyncText = "Обновлено сейчас";
        // Selecting the mailbox and then the first message runs the normal selection path, which
        // extracts codes, links and the attachment from the cached detail. That message is already
        // marked seen, so no read request is sent.
        SelectedMailbox = mailbox;
        SelectedMessage = messages[0];
    }

    /// <summary>
    /// Capped at eight mailboxes, counted from the bound list. A new session goes to the front of
    /// both _state.Mailboxes and Mailboxes with empty caches and an empty monitor seed, is saved
    /// immediately, and is then synced once directly.
    /// </summary>
    private async Task CreateMailboxAsync()
    {
        if (Mailboxes.Count >= 8)
        {
            ShowError("Одновременно можно держать до 8 ящиков. Удали ненужный адрес или дождись окончания его срока.");
            return;
        }
        IsBusy = true;
        HasError = false;
        ConnectionText = "ПОДКЛЮЧАЕМСЯ";
        ConnectionDetail = "Выбираем первый доступный почтовый узел";
        try
        {
            // The lifetime comes from the clamped setting, 10 to 1440 minutes.
            var session = await _client.CreateMailboxAsync(TimeSpan.FromMinutes(_state.Settings.MailboxLifetimeMinutes), _lifetime.Token);
            _state.Mailboxes.Insert(0, session);
            _state.CachedMessages[session.Id] = [];
            _state.CachedCodes[session.Id] = [];
            _messagesByMailbox[session.Id] = [];
            _monitor.SeedKnownMessages(session.Id, []);

            var viewModel = new MailboxItemViewModel(session);
            Mailboxes.Insert(0, viewModel);
            // Once initialized, setting SelectedMailbox also starts a fire-and-forget sync through
            // its setter, in addition to the awaited sync below.
            SelectedMailbox = viewModel;
            IsConnected = true;
            ConnectionText = "СЕРВИС РАБОТАЕТ";
            // CurrentProviderText already describes the new session here, because SelectedMailbox
            // was set first.
            ConnectionDetail = CurrentProviderText + " · адрес готов";
            await SaveNowAsync();
            await _monitor.SyncMailboxAsync(session, _lifetime.Token);
            TransientMessage?.Invoke(this, "Новый временный адрес создан.");
        }
        catch (Exception exception)
        {
            IsConnected = false;
            ConnectionText = "НЕТ СВЯЗИ";
            ConnectionDetail = ConnectionFailureDetail(exception);
            ShowError(ToUserMessage(exception));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// There is no catch here; failures reach HandleCommandFailure through the command. When no
    /// mailbox exists, one is created instead, and CreateMailboxAsync handles its own errors.
    /// </summary>
    private async Task RefreshAsync()
    {
        IsBusy = true;
        HasError = false;
        try
        {
            if (SelectedMailbox is null)
            {
                await CreateMailboxAsync();
                return;
            }
            await _monitor.SyncMailboxAsync(SelectedMailbox.Session, _lifetime.Token);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task DiagnoseConnectionAsync()
    {
        IsBusy = true;
        HasError = false;
        ConnectionText = "ДИАГНОСТИКА";
        ConnectionDetail = "Проверяем catchmail.io, mail.tm и mail.gw…";
        try
        {
            // Probes every provider. It counts as an outage only when none of them is available,
            // and then each provider is listed with its status code, or a network marker when no
            // status came back.
            var probes = await _client.ProbeProvidersAsync(_lifetime.Token);
            var reachable = probes.Where(probe => probe.IsAvailable).ToArray();
            if (reachable.Length == 0)
            {
                IsConnected = false;
                ConnectionText = "НЕТ СВЯЗИ";
                ConnectionDetail = string.Join(" · ", probes.Select(probe => $"{probe.ProviderName}: {probe.StatusCode?.ToString() ?? "сеть"}"));
                ShowError("Все почтовые узлы недоступны после повторных попыток. Проверь VPN, антивирус или системный прокси и нажми «Повторить».");
                return;
            }

            IsConnected = true;
            ConnectionText = "СЕРВИС РАБОТАЕТ";
            // Each reachable provider shows its elapsed time rounded to whole milliseconds, so
            // 146.4 ms is shown as 146.
            ConnectionDetail = string.Join(" · ", reachable.Select(probe => $"{probe.ProviderName} {probe.Elapsed.TotalMilliseconds:0} мс"));
            TransientMessage?.Invoke(this, "Соединение с почтовым сервисом проверено.");
        }
        catch (Exception exception)
        {
            IsConnected = false;
            ConnectionText = "НЕТ СВЯЗИ";
            ConnectionDetail = ConnectionFailureDetail(exception);
            ShowError(ToUserMessage(exception));
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task CopySelectedAddressAsync()
    {
        if (SelectedMailbox is null)
        {
            return;
        }

        await _clipboard.CopyAsync(SelectedMailbox.Address);
        // Copying counts as use: LastUsedAt decides the mailbox order at the next startup.
        SelectedMailbox.Session.LastUsedAt = DateTimeOffset.UtcNow;
        ScheduleSave();
        TransientMessage?.Invoke(this, "Адрес скопирован.");
    }

    private void TogglePin()
    {
        if (SelectedMailbox is null)
        {
            return;
        }

        // Unpinning restarts the lifetime from now with the current setting; for example, 60
        // minutes gives ExpiresAt equal to now plus 60 minutes. Pinning leaves ExpiresAt as it is.
        SelectedMailbox.IsPinned = !SelectedMailbox.IsPinned;
        if (!SelectedMailbox.IsPinned)
        {
            SelectedMailbox.Session.ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(_state.Settings.MailboxLifetimeMinutes);
            SelectedMailbox.RefreshTime();
        }
        OnPropertyChanged(nameof(PinButtonText));
        OnPropertyChanged(nameof(CurrentMailboxLifetime));
        ScheduleSave();
        TransientMessage?.Invoke(this, SelectedMailbox.IsPinned ? "Адрес закреплён." : "Адрес откреплён.");
    }

    /// <summary>
    /// Deletes on the server first. Only when that succeeds are the local list, the detail cache,
    /// the cached codes and the cached summaries updated. A 404 here is shown as an error, unlike
    /// mailbox deletion, and the message stays in the list.
    /// </summary>
    private async Task DeleteSelectedMessageAsync()
    {
        var mailbox = SelectedMailbox;
        var message = SelectedMessage;
        if (mailbox is null || message is null)
        {
            return;
        }

        try
        {
            await _client.DeleteMessageAsync(mailbox.Session, message.Id, _lifetime.Token);
            if (_messagesByMailbox.TryGetValue(mailbox.Id, out var local))
            {
                local.RemoveAll(item => item.Id == message.Id);
            }
            _detailCache.Remove(message.Id);
            if (_state.CachedCodes.TryGetValue(mailbox.Id, out var cachedCodes))
            {
                cachedCodes.Remove(message.Id);
            }
            // The cached summaries are rebuilt from the remaining view models, so the saved state
            // matches what is shown.
            _state.CachedMessages[mailbox.Id] = (_messagesByMailbox.GetValueOrDefault(mailbox.Id) ?? [])
                .Select(item => item.Summary)
                .ToList();
            // Clearing the selection first makes ApplyMessageFilter skip its selection checks. It
            // also starts a detail load for null, which only clears the panel.
            SelectedMessage = null;
            ApplyMessageFilter();
            UpdateMailboxCounts(mailbox, _messagesByMailbox.GetValueOrDefault(mailbox.Id) ?? []);
            ScheduleSave();
        }
        catch (Exception exception)
        {
            ShowError(ToUserMessage(exception));
        }
    }

    /// <summary>
    /// Clears the panel synchronously, then fills it from the cache or the server. Because the
    /// fetch is awaited, the user may have moved on meanwhile. The check after the fetch drops the
    /// result unless the same message in the same mailbox is still selected, but the fetched detail
    /// stays cached.
    /// </summary>
    private async Task LoadSelectedMessageAsync(MessageItemViewModel? message)
    {
        ClearMessageDetail();
        var mailbox = SelectedMailbox;
        if (message is null || mailbox is null)
        {
            return;
        }

        IsLoadingMessage = true;
        try
        {
            if (!_detailCache.TryGetValue(message.Id, out var detail))
            {
                detail = await _client.GetMessageAsync(mailbox.Session, message.Id, _lifetime.Token);
                _detailCache[message.Id] = detail;
            }
            if (SelectedMessage?.Id != message.Id || SelectedMailbox?.Id != mailbox.Id)
            {
                return;
            }

            _selectedDetail = detail;
            // A body that is empty or only whitespace after conversion to plain text is replaced
            // with a placeholder line.
            MessageBody = VerificationCodeExtractor.ToPlainText(detail);
            if (string.IsNullOrWhiteSpace(MessageBody))
            {
                MessageBody = "В письме нет текстового содержимого.";
            }
            // Only the address parts are joined, with a comma between them; display names are left
            // out.
            MessageRecipient = string.Join(", ", detail.To.Select(address => address.Address));
            var codes = VerificationCodeExtractor.Extract(detail);
            message.DetectedCode = codes.FirstOrDefault();
            if (!_state.CachedCodes.TryGetValue(mailbox.Id, out var cachedCodes))
            {
                cachedCodes = [];
                _state.CachedCodes[mailbox.Id] = cachedCodes;
            }
            // The codes are stored in _state for each mailbox and message, so after a restart
            // InitializeAsync can set DetectedCode without fetching the message again.
            cachedCodes[message.Id] = codes.ToList();
            foreach (var code in codes)
            {
                VerificationCodes.Add(code);
            }
            foreach (var link in VerificationCodeExtractor.ExtractLinks(detail))
            {
                Links.Add(link);
            }
            foreach (var attachment in detail.Attachments)
            {
                Attachments.Add(new AttachmentItemViewModel(attachment));
            }
            RefreshMessageDetailState();

            // The message is marked read locally before the server call, so it shows as read even
            // if that call fails. The counts, the save and the tray tooltip are refreshed either
            // way.
            if (!message.Seen)
            {
                message.Seen = true;
                detail.Seen = true;
                try
                {
                    await _client.MarkSeenAsync(mailbox.Session, message.Id, _lifetime.Token);
                }
                catch
                {
                    // An offline read status should not block showing the message.
                }
                UpdateMailboxCounts(mailbox, _messagesByMailbox.GetValueOrDefault(mailbox.Id) ?? []);
                ScheduleSave();
                UpdateTray();
            }
            // Re-filtering with preserveSelection keeps the selected instance without reloading
            // it. The detected code and read state may change which messages pass the filter.
            ApplyMessageFilter(preserveSelection: true);
        }
        catch (Exception exception)
        {
            ShowError(ToUserMessage(exception));
        }
        finally
        {
            IsLoadingMessage = false;
        }
    }

    /// <summary>
    /// Resets the shared detail state. Calling it at the start of every load keeps a new message
    /// from showing the codes or links of the previous one.
    /// </summary>
    private void ClearMessageDetail()
    {
        _selectedDetail = null;
        MessageBody = "";
        MessageRecipient = "";
        VerificationCodes.Clear();
        Links.Clear();
        Attachments.Clear();
        RefreshMessageDetailState();
    }

    /// <summary>
    /// The result is applied on the UI thread. If the dispatcher is no longer running, TryEnqueue
    /// returns false and the result is dropped.
    /// </summary>
    private void OnMailboxSynced(object? sender, MailboxSyncResult result)
    {
        _dispatcher.TryEnqueue(() => ApplySyncResult(result));
    }

    private void OnMailboxSyncStarted(object? sender, MailboxSession mailbox)
    {
        _dispatcher.TryEnqueue(() =>
        {
            // The mailbox is looked up by id, because it may have been removed since the poll
            // started.
            var ui = Mailboxes.FirstOrDefault(candidate => candidate.Id == mailbox.Id);
            if (ui is null)
            {
                return;
            }
            ui.IsSyncing = true;
            ui.SyncStatus = "Обновляем…";
        });
    }

    /// <summary>
    /// Merges one poll result into the UI. An error marks only that mailbox, and it changes the
    /// connection banner only when that mailbox is selected. On success the list is rebuilt in the
    /// result's order, reusing view models by id, and the cached summaries are replaced.
    /// </summary>
    private void ApplySyncResult(MailboxSyncResult result)
    {
        var mailbox = Mailboxes.FirstOrDefault(item => item.Id == result.Mailbox.Id);
        if (mailbox is null)
        {
            return;
        }

        mailbox.IsSyncing = false;
        if (result.Error is not null)
        {
            mailbox.SyncStatus = "Ошибка";
            if (SelectedMailbox?.Id == mailbox.Id)
            {
                IsConnected = false;
                ConnectionText = "НЕТ СВЯЗИ";
                ConnectionDetail = ConnectionFailureDetail(result.Error);
                ShowError(ToUserMessage(result.Error));
            }
            return;
        }

        mailbox.SyncStatus = $"Обновлено {result.SyncedAt:HH:mm:ss}";
        // Keying the old list by id lets a message that survives a poll keep the same view model
        // instance, including its DetectedCode and its place as the selection.
        var existingById = (_messagesByMailbox.GetValueOrDefault(mailbox.Id) ?? []).ToDictionary(item => item.Id, StringComparer.Ordinal);
        var updated = new List<MessageItemViewModel>(result.Messages.Count);
        foreach (var summary in result.Messages)
        {
            if (existingById.TryGetValue(summary.Id, out var existing))
            {
                existing.ApplySummary(summary);
                updated.Add(existing);
            }
            else
            {
                updated.Add(new MessageItemViewModel(summary));
            }
        }
        // Messages missing from the result drop out of the list here; their entries in the detail
        // cache remain.
        _messagesByMailbox[mailbox.Id] = updated;
        _state.CachedMessages[mailbox.Id] = updated.Select(item => item.Summary).ToList();
        UpdateMailboxCounts(mailbox, updated);
        LastSyncText = $"Обновлено {result.SyncedAt:HH:mm:ss}";

        // The banner and the visible list change only for the selected mailbox; the others update
        // just their own counts and status.
        if (SelectedMailbox?.Id == mailbox.Id)
        {
            HasError = false;
            IsConnected = true;
            ConnectionText = "СЕРВИС РАБОТАЕТ";
            ConnectionDetail = $"{mailbox.Session.ProviderId} · обновлено {result.SyncedAt:HH:mm:ss}";
            ApplyMessageFilter(preserveSelection: true);
        }
        // Each new message gets its own fire-and-forget notification task. The tray tooltip and
        // the save do not wait for them.
        foreach (var summary in result.NewMessages)
        {
            _ = NotifyNewMessageAsync(mailbox, summary);
        }
        UpdateTray();
        ScheduleSave();
    }

    /// <summary>
    /// Starts with a code found in the subject and intro, so a notification still carries one if
    /// the detail fetch fails. A code found in the full message replaces it. The fetched detail and
    /// codes are cached as well, so opening the message later makes no second request.
    /// </summary>
    private async Task NotifyNewMessageAsync(MailboxItemViewModel mailbox, MailMessageSummary summary)
    {
        var code = VerificationCodeExtractor.ExtractFromText(summary.Subject + "\n" + summary.Intro).FirstOrDefault();
        try
        {
            var detail = await _client.GetMessageAsync(mailbox.Session, summary.Id, _lifetime.Token);
            _detailCache[summary.Id] = detail;
            var codes = VerificationCodeExtractor.Extract(detail);
            code = codes.FirstOrDefault() ?? code;
            if (!_state.CachedCodes.TryGetValue(mailbox.Id, out var cachedCodes))
            {
                cachedCodes = [];
                _state.CachedCodes[mailbox.Id] = cachedCodes;
            }
            cachedCodes[summary.Id] = codes.ToList();
            // By the time this runs, a later sync may have replaced the list, so the view model is
            // looked up again by id; if it is gone, nothing changes.
            _dispatcher.TryEnqueue(() =>
            {
                var viewModel = _messagesByMailbox.GetValueOrDefault(mailbox.Id)?.FirstOrDefault(message => message.Id == summary.Id);
                if (viewModel is not null)
                {
                    viewModel.DetectedCode = code;
                    if (SelectedMailbox?.Id == mailbox.Id)
                    {
                        ApplyMessageFilter(preserveSelection: true);
                    }
                }
            });
        }
        catch
        {
            // The notification can still link to the message; details will load when selected.
        }

        // Toasts and the standalone sound never both happen. With toasts on, the sound setting is
        // passed to ShowNewMail inverted; the sound is played directly only when toasts are off
        // and sound is on. With both off, nothing is shown or played.
        if (_state.Settings.NotificationsEnabled)
        {
            _notifications.ShowNewMail(mailbox.Id, summary.Id, summary.From.DisplayName, summary.Subject, code, !_state.Settings.NotificationSoundEnabled);
        }
        if (_state.Settings.NotificationSoundEnabled && !_state.Settings.NotificationsEnabled)
        {
            SoundService.PlayNewMail();
        }
    }

    /// <summary>
    /// Called both by the service event and by InitializeAsync for actions queued before startup.
    /// An action that cannot be posted to the dispatcher is logged and dropped.
    /// </summary>
    private void OnNotificationAction(object? sender, NotificationAction action)
    {
        if (!_dispatcher.TryEnqueue(() => _ = HandleNotificationActionAsync(action)))
        {
            StartupDiagnostics.Write("Notification action was dropped because the UI dispatcher is unavailable.");
        }
    }

    /// <summary>
    /// A copy-code action that carries a code only copies it and confirms with a toast, without
    /// showing the window. Any other action shows the window and, when ids are given, selects the
    /// mailbox and then the message.
    /// </summary>
    private async Task HandleNotificationActionAsync(NotificationAction action)
    {
        try
        {
            // The action name is compared without regard to case, and a copy-code action with a
            // blank code falls through to the show-window path.
            if (action.Action.Equals("copy-code", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(action.Code))
            {
                await _clipboard.CopyAsync(action.Code);
                _notifications.ShowCopied("Код " + action.Code);
                return;
            }

            _nativeWindow.Show();
            if (!string.IsNullOrWhiteSpace(action.MailboxId))
            {
                // An unknown mailbox id keeps the current selection rather than clearing it.
                SelectedMailbox = Mailboxes.FirstOrDefault(item => item.Id == action.MailboxId) ?? SelectedMailbox;
            }
            if (!string.IsNullOrWhiteSpace(action.MessageId))
            {
                // The message is looked up in the mailbox selected now. With no mailbox selected,
                // the empty key finds no list, so nothing is selected.
                var message = _messagesByMailbox.GetValueOrDefault(SelectedMailbox?.Id ?? "")?.FirstOrDefault(item => item.Id == action.MessageId);
                if (message is not null)
                {
                    // SelectedMessage is set from the full list, so a message hidden by the
                    // current search or filter still opens.
                    ApplyMessageFilter();
                    SelectedMessage = message;
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Write("Notification action failed", exception);
            ShowError(ToUserMessage(exception));
        }
    }

    /// <summary>
    /// Rebuilds VisibleMessages for the selected mailbox. MessageSearch works on summaries, so the
    /// set of ids with a detected code is passed in for the with-code filter, and the filtered
    /// summaries are mapped back to the same view model instances by id.
    /// </summary>
    private void ApplyMessageFilter(bool preserveSelection = false)
    {
        var selectedId = preserveSelection ? SelectedMessage?.Id : null;
        List<MessageItemViewModel> local = SelectedMailbox is null ? [] : _messagesByMailbox.GetValueOrDefault(SelectedMailbox.Id) ?? [];
        var filter = FilterIndex switch
        {
            1 => MessageFilter.Unread,
            2 => MessageFilter.WithCode,
            3 => MessageFilter.WithAttachments,
            _ => MessageFilter.All
        };
        // The code set comes from the view models' HasCode, because codes are found after download
        // and are not part of the summaries.
        var codes = local.Where(item => item.HasCode).Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var filtered = MessageSearch.Apply(local.Select(item => item.Summary), SearchText, filter, codes);
        // ToDictionary throws if the list holds the same message id twice.
        var map = local.ToDictionary(item => item.Id, StringComparer.Ordinal);

        VisibleMessages.Clear();
        foreach (var summary in filtered)
        {
            VisibleMessages.Add(map[summary.Id]);
        }
        IsEmpty = VisibleMessages.Count == 0;

        // With preserveSelection the backing field is written directly, bypassing the setter, so
        // no detail reload, save or property notification happens. If the message is no longer
        // visible, the field becomes null.
        if (selectedId is not null)
        {
            _selectedMessage = VisibleMessages.FirstOrDefault(item => item.Id == selectedId);
        }
        else if (SelectedMessage is not null && !VisibleMessages.Any(item => item.Id == SelectedMessage.Id))
        {
            // Without preservation, a selection that is no longer visible is cleared through the
            // setter, which also clears the detail panel and schedules a save.
            SelectedMessage = null;
        }
    }

    /// <summary>
    /// Counts every message and the ones not yet seen; for example, 5 messages with 2 read give 5
    /// and 3.
    /// </summary>
    private void UpdateMailboxCounts(MailboxItemViewModel mailbox, IReadOnlyCollection<MessageItemViewModel> messages)
    {
        mailbox.MessageCount = messages.Count;
        mailbox.UnreadCount = messages.Count(message => !message.Seen);
    }

    /// <summary>
    /// The tooltip gets the selected address, or null when there is none, and the unread total
    /// across all mailboxes.
    /// </summary>
    private void UpdateTray()
    {
        var unread = Mailboxes.Sum(mailbox => mailbox.UnreadCount);
        _nativeWindow.UpdateTrayTooltip(SelectedMailbox?.Address, unread);
    }

    /// <summary>
    /// Removes the mailbox from _state, the message map, the bound list and the monitor. When
    /// history is kept, an entry is added first, using the message count taken before the list is
    /// dropped. The selection then moves to the first remaining mailbox, or to null.
    /// </summary>
    private void RemoveMailboxLocally(MailboxItemViewModel mailbox)
    {
        var messageCount = _messagesByMailbox.GetValueOrDefault(mailbox.Id)?.Count ?? 0;
        if (_state.Settings.KeepMailboxHistory)
        {
            var historyItem = new MailboxHistoryEntry
            {
                Address = mailbox.Address,
                Label = mailbox.Label,
                CreatedAt = mailbox.CreatedAt,
                RemovedAt = DateTimeOffset.Now,
                MessagesReceived = messageCount
            };
            _state.History.Insert(0, historyItem);
            History.Insert(0, historyItem);
        }
        _state.Mailboxes.RemoveAll(item => item.Id == mailbox.Id);
        _state.CachedMessages.Remove(mailbox.Id);
        _state.CachedCodes.Remove(mailbox.Id);
        _messagesByMailbox.Remove(mailbox.Id);
        _monitor.ForgetMailbox(mailbox.Id);
        Mailboxes.Remove(mailbox);
        // Setting the selection here also clears the message, re-filters, updates the commands and
        // schedules a save through the setter.
        SelectedMailbox = Mailboxes.FirstOrDefault();
        UpdateTray();
    }

    /// <summary>
    /// Runs at startup before any view model exists, so it edits only _state; the bound History is
    /// filled from _state afterwards. ToArray takes a copy, so the loop can remove from the list it
    /// filters.
    /// </summary>
    private void MoveExpiredMailboxesToHistory()
    {
        foreach (var mailbox in _state.Mailboxes.Where(mailbox => mailbox.IsExpired).ToArray())
        {
            if (_state.Settings.KeepMailboxHistory)
            {
                var messageCount = _state.CachedMessages.GetValueOrDefault(mailbox.Id)?.Count ?? 0;
                var historyItem = new MailboxHistoryEntry
                {
                    Address = mailbox.Address,
                    Label = mailbox.Label,
                    CreatedAt = mailbox.CreatedAt,
                    RemovedAt = DateTimeOffset.Now,
                    MessagesReceived = messageCount
                };
                _state.History.Insert(0, historyItem);
            }
            _state.CachedMessages.Remove(mailbox.Id);
            _state.CachedCodes.Remove(mailbox.Id);
            _state.Mailboxes.Remove(mailbox);
        }
    }

    /// <summary>
    /// DispatcherTimer ticks on the UI thread; the async work is started here without being
    /// awaited.
    /// </summary>
    private void OnClockTick(object? sender, object e)
    {
        _ = RunClockTickAsync();
    }

    private async Task RunClockTickAsync()
    {
        // A provider delete can outlast the 30 s interval; an overlapping tick would remove the
        // same expired mailbox again, so it is skipped.
        if (_clockTickRunning)
        {
            return;
        }
        _clockTickRunning = true;
        try
        {
            // The lifetime text is refreshed for every mailbox before expiry is checked, so the
            // countdowns update even when nothing expires.
            foreach (var mailbox in Mailboxes)
            {
                mailbox.RefreshTime();
            }
            OnPropertyChanged(nameof(CurrentMailboxLifetime));
            // Expiry is read from each session. The array copy lets RemoveMailboxLocally remove
            // items from Mailboxes during the loop.
            var expired = Mailboxes.Where(mailbox => mailbox.Session.IsExpired).ToArray();
            foreach (var mailbox in expired)
            {
                try
                {
                    // Each expired mailbox is deleted upstream in turn; any failure is ignored and
                    // the local removal still follows.
                    await _client.DeleteMailboxAsync(mailbox.Session, _lifetime.Token);
                }
                catch
                {
                    // Local expiry remains authoritative when the provider already removed it.
                }
                RemoveMailboxLocally(mailbox);
            }
            // The save, and a replacement mailbox when none is left, happen only when something
            // expired on this tick.
            if (expired.Length > 0)
            {
                await SaveNowAsync();
                if (Mailboxes.Count == 0)
                {
                    await CreateMailboxAsync();
                }
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Write("Mailbox lifetime timer failed", exception);
            ShowError(ToUserMessage(exception));
        }
        finally
        {
            _clockTickRunning = false;
        }
    }

    /// <summary>
    /// Waits four seconds, then checks silently. Cancellation at shutdown ends it without any
    /// message.
    /// </summary>
    private async Task CheckForUpdatesDelayedAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(4), _lifetime.Token);
            await CheckForUpdatesAsync(silent: true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Write("Deferred state save failed", exception);
            _dispatcher.TryEnqueue(() => ShowError("Не удалось сохранить локальные данные. Подробности записаны в startup.log."));
        }
    }

    /// <summary>
    /// A silent check announces only an available update; a manual check always announces the
    /// result message. PendingUpdate is cleared whenever no update is available, and exceptions
    /// reach the caller.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool silent)
    {
        UpdateStatus = "Проверяем обновления…";
        var result = await _updates.CheckAsync(_state.Settings.UpdateFeedUrl, _lifetime.Token);
        PendingUpdate = result.IsAvailable ? result.Manifest : null;
        UpdateStatus = result.Message;
        if (!silent || result.IsAvailable)
        {
            TransientMessage?.Invoke(this, result.Message);
        }
    }

    /// <summary>
    /// Progress starts at 0.01, so the bar shows activity before the first report.
    /// Progress&lt;T&gt; captures the synchronization context it is created on, so reports update
    /// UpdateProgress on the UI thread. State is saved at once before the installer launches,
    /// because the window exits right after.
    /// </summary>
    private async Task InstallPendingUpdateAsync()
    {
        if (PendingUpdate is null)
        {
            return;
        }

        try
        {
            UpdateProgress = 0.01;
            UpdateStatus = "Скачивается версия " + PendingUpdate.Version + "…";
            // The public key is read from the Assets folder next to the app binaries and handed to
            // DownloadAndVerifyAsync along with the manifest.
            var publicKeyPath = Path.Combine(AppContext.BaseDirectory, "Assets", "update-public.pem");
            var publicKey = await File.ReadAllTextAsync(publicKeyPath, _lifetime.Token);
            var progress = new Progress<double>(value => UpdateProgress = value);
            var installer = await _updates.DownloadAndVerifyAsync(PendingUpdate, publicKey, progress, _lifetime.Token);
            UpdateStatus = "Подпись проверена. Запускаем установщик…";
            await SaveNowAsync();
            UpdateService.LaunchInstaller(installer);
            _nativeWindow.Exit();
        }
        catch (Exception exception)
        {
            // Any failure, including a missing key file, resets progress to zero and leaves
            // PendingUpdate set, so the install can be tried again.
            UpdateProgress = 0;
            ShowError("Обновление не установлено: " + ToUserMessage(exception));
        }
    }

    /// <summary>
    /// Repairs settings after loading: the interval and the lifetime are clamped to the same ranges
    /// the setters use, and a blank hotkey or feed URL gets a default.
    /// </summary>
    private void NormalizeSettings()
    {
        _state.Settings.PollIntervalSeconds = Math.Clamp(_state.Settings.PollIntervalSeconds, 3, 120);
        _state.Settings.MailboxLifetimeMinutes = Math.Clamp(_state.Settings.MailboxLifetimeMinutes, 10, 1440);
        if (string.IsNullOrWhiteSpace(_state.Settings.GlobalHotkey))
        {
            _state.Settings.GlobalHotkey = "Ctrl+Shift+C";
        }
        if (string.IsNullOrWhiteSpace(_state.Settings.UpdateFeedUrl))
        {
            _state.Settings.UpdateFeedUrl = "https://product-site.example/desktop/windows/latest.json";
        }
    }

    /// <summary>
    /// Raises only the commands whose can-execute reads SelectedMailbox.
    /// </summary>
    private void RaiseCommandStates()
    {
        CopyAddressCommand.RaiseCanExecuteChanged();
        TogglePinCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The text is set first, so when HasError turns true the banner already holds the new message.
    /// </summary>
    private void ShowError(string message)
    {
        ErrorText = message;
        HasError = true;
    }

    /// <summary>
    /// Unwraps an AggregateException with exactly one inner exception, then maps by type and
    /// status. The patterns are tested from top to bottom, so a 429 with RetryAfter must stay above
    /// the plain 429, and the specific codes above the under-500 case. A null status matches none
    /// of the status patterns. For example, a wait of 2.3 s shows 3 seconds, and 0 s shows 1
    /// because of Math.Max.
    /// </summary>
    private static string ToUserMessage(Exception exception)
    {
        if (exception is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
        {
            exception = aggregate.InnerException!;
        }

        return exception switch
        {
            MailTmException { StatusCode: 401 } => "Этот адрес больше недоступен. Создай новый временный ящик.",
            MailTmException { StatusCode: 404 } => "Адрес или письмо уже удалены почтовым сервисом.",
            MailTmException { StatusCode: 408 } => "Почтовый сервис не ответил после трёх попыток. Нажми «Повторить» или проверь VPN.",
            MailTmException { StatusCode: 429, RetryAfter: { } wait } => $"Слишком много запросов. Повтор через {Math.Max(1, Math.Ceiling(wait.TotalSeconds)):0} сек.",
            MailTmException { StatusCode: 429 } => "Слишком много запросов. Подожди несколько секунд.",
            MailTmException { StatusCode: < 500 } clientError => clientError.Message,
            MailTmException { ProviderId: "all" } => "Все почтовые узлы сейчас недоступны. DalneTra повторит подключение автоматически.",
            MailTmException => "Почтовый узел временно недоступен. DalneTra уже повторил запрос и продолжит попытки.",
            HttpRequestException => "Нет соединения с почтовым сервисом. Проверь интернет — DalneTra продолжит попытки.",
            TaskCanceledException => "Ответ почтового сервиса не пришёл вовремя.",
            InvalidDataException invalid => invalid.Message,
            _ => exception.Message
        };
    }

    /// <summary>
    /// Builds the short text for ConnectionDetail, using the same single-inner unwrap. A provider
    /// exception shows its provider id, its stage (with a default label when none is set) and its
    /// status code.
    /// </summary>
    private static string ConnectionFailureDetail(Exception exception)
    {
        if (exception is AggregateException aggregate && aggregate.InnerExceptions.Count == 1)
        {
            exception = aggregate.InnerException!;
        }

        return exception switch
        {
            MailTmException diagnostic => $"{diagnostic.ProviderId} · этап {diagnostic.Operation ?? "подключение"} · " +
                $"код {diagnostic.StatusCode}",
            HttpRequestException => "Ошибка защищённого сетевого соединения",
            TaskCanceledException => "Сервис не ответил вовремя",
            _ => "Подробности записаны в startup.log"
        };
    }

    /// <summary>
    /// These four properties are computed from the detail collections, so they need explicit
    /// notification whenever those collections change.
    /// </summary>
    private void RefreshMessageDetailState()
    {
        OnPropertyChanged(nameof(HasVerificationCodes));
        OnPropertyChanged(nameof(HasLinks));
        OnPropertyChanged(nameof(HasAttachments));
        OnPropertyChanged(nameof(PrimaryVerificationCode));
    }

    /// <summary>
    /// Debounce: each call cancels the pending save and starts a new 400 ms wait, so a burst of
    /// changes is written once, 400 ms after the last. Nothing is saved before initialization, so
    /// the property changes made while loading do not write state back.
    /// </summary>
    private void ScheduleSave()
    {
        if (!_initialized)
        {
            return;
        }
        _saveDebounce?.Cancel();
        _saveDebounce?.Dispose();
        _saveDebounce = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _ = SaveDebouncedAsync(_saveDebounce.Token);
    }

    private async Task SaveDebouncedAsync(CancellationToken token)
    {
        try
        {
            await Task.Delay(400, token);
            // The same token reaches SaveAsync, so a newer change can also cancel a save that is
            // already running; the newer save then writes the latest state.
            await _stateStore.SaveAsync(_state, token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Write("Deferred state save failed", exception);
            // The error is shown on the UI thread through the dispatcher, because this
            // continuation may run elsewhere.
            _dispatcher.TryEnqueue(() => ShowError("Не удалось сохранить локальные данные. Подробности записаны в startup.log."));
        }
    }

    /// <summary>
    /// An immediate save, used for deletion, creation, rename and the update path. It does not
    /// cancel a pending debounced save.
    /// </summary>
    private Task SaveNowAsync()
    {
        return _stateStore.SaveAsync(_state, _lifetime.Token);
    }

    /// <summary>
    /// Stops the timer and cancels the lifetime token first, so polling, delayed saves and pending
    /// requests stop. It then disposes the monitor and writes the state one last time with no
    /// token, so that final save is not cancelled. Failures there are only logged, and the
    /// remaining disposals run either way.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _clockTimer.Stop();
        _lifetime.Cancel();
        _saveDebounce?.Cancel();
        try
        {
            await _monitor.DisposeAsync();
            await _stateStore.SaveAsync(_state, default);
        }
        catch (Exception exception)
        {
            StartupDiagnostics.Write("Shutdown cleanup failed", exception);
        }
        _updates.Dispose();
        _client.Dispose();
        _lifetime.Dispose();
        _saveDebounce?.Dispose();
    }

    /// <summary>
    /// The failure callback shared by every command: it logs the full exception, then shows the
    /// mapped message.
    /// </summary>
    private void HandleCommandFailure(Exception exception)
    {
        StartupDiagnostics.Write("UI command failed", exception);
        ShowError(ToUserMessage(exception));
    }
}
