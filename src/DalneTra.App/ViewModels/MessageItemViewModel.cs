/*
 * Wraps a mail summary for list display, supplying fallbacks for an empty subject, intro or sender
 * name and raising change notifications for the properties derived from it. At construction it
 * scans the subject and intro for a verification code and keeps the first match. ApplySummary
 * copies newer fields into the same summary object instead of replacing it, then notifies every
 * affected property.
 */
using System;
using System.Linq;
using DalneTra.App.Helpers;
using DalneTra.Core.Models;
using DalneTra.Core.Services;

namespace DalneTra.App.ViewModels;

public sealed class MessageItemViewModel : ObservableObject
{
    private string? _detectedCode;

    public MessageItemViewModel(MailMessageSummary summary)
    {
        Summary = summary;
        // Only the first match is kept, or null if none is found; ApplySummary does not run
        // extraction again.
        _detectedCode = VerificationCodeExtractor.ExtractFromText(summary.Subject + "\n" + summary.Intro)
            .FirstOrDefault();
    }

    public MailMessageSummary Summary { get; }
    public string Id => Summary.Id;
    public string Subject => string.IsNullOrWhiteSpace(Summary.Subject) ? "Без темы" : Summary.Subject;
    public string SenderName => Summary.From.DisplayName;
    public string SenderAddress => Summary.From.Address;

    public string SenderInitial
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(SenderName))
            {
                // Takes the first character and uppercases it with invariant culture, e.g. "anna"
                // gives "A".
                return SenderName[..1].ToUpperInvariant();
            }

            return "?";
        }
    }

    public string Intro => string.IsNullOrWhiteSpace(Summary.Intro) ? "Открой письмо, чтобы прочитать содержимое" : Summary.Intro;

    public DateTimeOffset CreatedAt => Summary.CreatedAt;

    public bool HasAttachments => Summary.HasAttachments;

    public bool Seen
    {
        get => Summary.Seen;
        set
        {
            // Skips notification when the value is unchanged; IsUnread is raised as well because
            // it is derived from Seen.
            if (Summary.Seen == value)
            {
                return;
            }

            Summary.Seen = value;
            OnPropertyChanged(nameof(Seen));
            OnPropertyChanged(nameof(IsUnread));
        }
    }

    public bool IsUnread => !Seen;

    public string? DetectedCode
    {
        get => _detectedCode;
        set
        {
            // HasCode is notified only when SetProperty reports an actual change.
            if (SetProperty(ref _detectedCode, value))
            {
                OnPropertyChanged(nameof(HasCode));
            }
        }
    }

    public bool HasCode => !string.IsNullOrWhiteSpace(DetectedCode);

    public void ApplySummary(MailMessageSummary summary)
    {
        Summary.Subject = summary.Subject;
        Summary.Intro = summary.Intro;
        // OR keeps a message read once either side marks it seen, e.g. local true with incoming
        // false stays true.
        Summary.Seen = summary.Seen || Summary.Seen;
        Summary.HasAttachments = summary.HasAttachments;
        Summary.Size = summary.Size;
        Summary.CreatedAt = summary.CreatedAt;

        // Size is copied but raises no notification, and the sender fields are never updated here.
        OnPropertyChanged(nameof(Subject));
        OnPropertyChanged(nameof(Intro));
        OnPropertyChanged(nameof(Seen));
        OnPropertyChanged(nameof(IsUnread));
        OnPropertyChanged(nameof(HasAttachments));
        OnPropertyChanged(nameof(CreatedAt));
    }
}
