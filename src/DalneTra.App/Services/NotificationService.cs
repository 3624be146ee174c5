using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;

namespace DalneTra.App.Services;

/// <summary>
/// Toasts through Windows App SDK app notifications. A click or button press becomes a
/// NotificationAction; while nobody listens (a launch by a toast click, before the view model
/// exists) actions wait for TakePendingActions.
/// </summary>
public sealed class NotificationService : IDisposable
{
    private readonly object _gate = new();
    private readonly List<NotificationAction> _pending = [];
    private bool _registered;

    public event EventHandler<NotificationAction>? ActionRequested;

    public void Register()
    {
        AppNotificationManager.Default.NotificationInvoked += OnNotificationInvoked;
        AppNotificationManager.Default.Register();
        _registered = true;
        if (AppInstance.GetCurrent().GetActivatedEventArgs() is { Kind: ExtendedActivationKind.AppNotification, Data: AppNotificationActivatedEventArgs launch })
        {
            Dispatch(ToAction(launch.Arguments));
        }
    }

    public IReadOnlyList<NotificationAction> TakePendingActions()
    {
        lock (_gate)
        {
            var actions = _pending.ToArray();
            _pending.Clear();
            return actions;
        }
    }

    public void ShowNewMail(string mailboxId, string messageId, string from, string subject, string? code, bool silent)
    {
        var builder = new AppNotificationBuilder()
            .AddArgument("action", "open")
            .AddArgument("mailboxId", mailboxId)
            .AddArgument("messageId", messageId)
            .AddText(string.IsNullOrWhiteSpace(from) ? "Новое письмо" : from)
            .AddText(string.IsNullOrWhiteSpace(subject) ? "Без темы" : subject);
        if (!string.IsNullOrWhiteSpace(code))
        {
            builder.AddText("Код: " + code);
            builder.AddButton(new AppNotificationButton("Копировать код")
                .AddArgument("action", "copy-code")
                .AddArgument("mailboxId", mailboxId)
                .AddArgument("messageId", messageId)
                .AddArgument("code", code));
        }
        if (silent)
        {
            builder.MuteAudio();
        }
        Show(builder);
    }

    public void ShowCopied(string text)
    {
        Show(new AppNotificationBuilder().AddText(text + " скопирован").MuteAudio());
    }

    public void Dispose()
    {
        if (_registered)
        {
            _registered = false;
            AppNotificationManager.Default.NotificationInvoked -= OnNotificationInvoked;
            AppNotificationManager.Default.Unregister();
        }
    }

    private void Show(AppNotificationBuilder builder)
    {
        // Smoke runs never register, and an unregistered process must not show toasts.
        if (_registered)
        {
            AppNotificationManager.Default.Show(builder.BuildNotification());
        }
    }

    private void OnNotificationInvoked(AppNotificationManager sender, AppNotificationActivatedEventArgs args)
    {
        Dispatch(ToAction(args.Arguments));
    }

    private void Dispatch(NotificationAction action)
    {
        var handler = ActionRequested;
        if (handler is null)
        {
            lock (_gate)
            {
                _pending.Add(action);
            }
            return;
        }
        handler(this, action);
    }

    private static NotificationAction ToAction(IDictionary<string, string> arguments)
    {
        string Read(string name) => arguments.TryGetValue(name, out var value) ? value : "";
        return new NotificationAction(Read("action"), Read("mailboxId"), Read("messageId"), Read("code"));
    }
}
