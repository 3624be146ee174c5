using DalneTra.App.Helpers;
using DalneTra.Core.Models;

namespace DalneTra.App.ViewModels;

public sealed class MailboxItemViewModel : ObservableObject
{
    private int _unreadCount;
    private int _messageCount;
    private bool _isSyncing;
    private string _syncStatus = "Ожидание";

    public MailboxItemViewModel(MailboxSession session)
    {
        Session = session;
    }

    public MailboxSession Session { get; }
    public string Id => Session.Id;
    public string Address => Session.Address;
    public string DisplayName => Session.DisplayName;
    public DateTimeOffset CreatedAt => Session.CreatedAt;
    public string ProviderText => Session.ProviderId;
    public bool HasUnread => UnreadCount > 0;
    /// <summary>
    /// When anything is unread, the summary shows the unread count in place of the total message
    /// count.
    /// </summary>
    public string InboxSummary => UnreadCount > 0
        ? $"{UnreadCount} новых · {LifetimeText}"
        : $"{MessageCount} писем · {LifetimeText}";

    public string Label
    {
        get => Session.Label;
        set
        {
            if (Session.Label == value)
            {
                return;
            }

            // The equality check uses the untrimmed value, while the stored label is trimmed.
            Session.Label = value.Trim();
            OnPropertyChanged();
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    public bool IsPinned
    {
        get => Session.IsPinned;
        set
        {
            if (Session.IsPinned == value)
            {
                return;
            }

            Session.IsPinned = value;
            OnPropertyChanged();
            // Pinning replaces the lifetime text with "Закреплён", and InboxSummary embeds
            // LifetimeText, so both must be raised.
            OnPropertyChanged(nameof(LifetimeText));
            OnPropertyChanged(nameof(InboxSummary));
        }
    }

    public int UnreadCount
    {
        get => _unreadCount;
        set
        {
            if (SetProperty(ref _unreadCount, value))
            {
                OnPropertyChanged(nameof(HasUnread));
                OnPropertyChanged(nameof(InboxSummary));
            }
        }
    }

    public int MessageCount
    {
        get => _messageCount;
        set
        {
            if (SetProperty(ref _messageCount, value))
            {
                OnPropertyChanged(nameof(InboxSummary));
            }
        }
    }

    public bool IsSyncing
    {
        get => _isSyncing;
        set => SetProperty(ref _isSyncing, value);
    }

    public string SyncStatus
    {
        get => _syncStatus;
        set => SetProperty(ref _syncStatus, value);
    }

    public string LifetimeText
    {
        get
        {
            if (IsPinned)
            {
                return "Закреплён";
            }

            // This is computed from the clock on every read, so it changes without any
            // notification; RefreshTime must be called for bindings to update.
            var left = Session.ExpiresAt - DateTimeOffset.UtcNow;
            if (left <= TimeSpan.Zero)
            {
                return "Истёк";
            }

            if (left < TimeSpan.FromMinutes(1))
            {
                return "меньше минуты";
            }

            if (left < TimeSpan.FromHours(1))
            {
                // Rounding up means 90 seconds left shows "2 мин", and 59.5 minutes shows "60
                // мин".
                return $"{Math.Ceiling(left.TotalMinutes):0} мин";
            }

            // For example, 1 h 30 min shows "1.5 ч" and 2 h shows "2 ч". The decimal separator
            // follows the current culture.
            return $"{left.TotalHours:0.#} ч";
        }
    }

    public void RefreshTime()
    {
        OnPropertyChanged(nameof(LifetimeText));
        OnPropertyChanged(nameof(InboxSummary));
    }
}
