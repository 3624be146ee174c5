using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using DalneTra.App.Models;
using DalneTra.App.Services;
using DalneTra.App.ViewModels;
using DalneTra.Core.Models;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;

namespace DalneTra.App;

public sealed partial class MainWindow : Window
{
    private readonly DispatcherQueueTimer _noticeTimer;
    private NativeWindowService? _nativeWindow;
    private AttachmentItemViewModel? _previewedAttachment;

    public MainWindow()
    {
        InitializeComponent();
        _noticeTimer = DispatcherQueue.CreateTimer();
        _noticeTimer.Interval = TimeSpan.FromSeconds(4);
        _noticeTimer.Tick += (_, _) =>
        {
            _noticeTimer.Stop();
            NoticeBar.IsOpen = false;
        };
    }

    public MainViewModel ViewModel { get; private set; } = null!;

    /// <summary>
    /// With initialize false (smoke runs) the view model is shown as it is and nothing touches the
    /// network.
    /// </summary>
    public void AttachViewModel(MainViewModel viewModel, NativeWindowService nativeWindow, bool initialize)
    {
        ViewModel = viewModel;
        _nativeWindow = nativeWindow;
        Root.DataContext = viewModel;
        viewModel.ThemeChanged += (_, _) => ApplyTheme();
        viewModel.CompactModeChanged += (_, _) => ApplyCompactLayout();
        viewModel.AttachmentPreviewReady += OnAttachmentPreviewReady;
        viewModel.TransientMessage += (_, message) => ShowNotice(message);
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        viewModel.Links.CollectionChanged += (_, _) => RebuildLinks();
        viewModel.VisibleMessages.CollectionChanged += OnVisibleMessagesChanged;
        Bindings.Update();
        ApplyTheme();
        ApplyCompactLayout();
        if (initialize)
        {
            RunSafely("Запуск", viewModel.InitializeAsync);
        }
    }

    /// <summary>
    /// Once the window has laid out, checks what a smoke run promises: resources, data context,
    /// bindings showing the preview data, the native window and tray icon.
    /// </summary>
    public void BeginStartupSmokeTest(Action<Exception?> completed)
    {
        void OnLoaded(object sender, RoutedEventArgs args)
        {
            Root.Loaded -= OnLoaded;
            // Low priority runs after the pending binding and layout work.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => completed(VerifySmokePreview()));
        }

        Root.Loaded += OnLoaded;
    }

    public async Task CaptureUiAsync(string path)
    {
        var bitmap = new RenderTargetBitmap();
        await bitmap.RenderAsync(Root);
        var pixels = await bitmap.GetPixelsAsync();
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        await using var file = File.Create(path);
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, file.AsRandomAccessStream());
        var dpi = 96 * Root.XamlRoot.RasterizationScale;
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, dpi, dpi, pixels.ToArray());
        await encoder.FlushAsync();
    }

    public static Visibility VisibleWhenFalse(bool value) => value ? Visibility.Collapsed : Visibility.Visible;

    public static Brush ConnectionBrush(bool connected) => new SolidColorBrush(connected ? Colors.SeaGreen : Colors.IndianRed);

    public static string TimeText(DateTimeOffset value)
    {
        var local = value.ToLocalTime();
        return local.Date == DateTime.Today ? local.ToString("HH:mm") : local.ToString("dd.MM HH:mm");
    }

    public static string AttachmentText(string contentType, long size) =>
        $"{contentType} · {(size < 1024 ? $"{size} Б" : size < 1024 * 1024 ? $"{size / 1024.0:0.#} КБ" : $"{size / 1024.0 / 1024.0:0.#} МБ")}";

    public static string HistoryText(DateTimeOffset createdAt, DateTimeOffset removedAt, int messagesReceived) =>
        $"{createdAt.ToLocalTime():dd.MM HH:mm} – {removedAt.ToLocalTime():dd.MM HH:mm} · писем: {messagesReceived}";

    private Exception? VerifySmokePreview()
    {
        try
        {
            Check(Application.Current.Resources.MergedDictionaries.OfType<XamlControlsResources>().Any(), "WinUI control resources are not loaded.");
            Check(ReferenceEquals(Root.DataContext, ViewModel), "The view model is not the window's data context.");
            Check(AddressText.Text == ViewModel.CurrentAddress && AddressText.Text.Contains('@'), "The address binding shows '" + AddressText.Text + "'.");
            Check(MessageList.Items.Count == 2, $"The message list shows {MessageList.Items.Count} messages instead of 2.");
            Check(PrimaryCodeText.Text == "482913", "The code binding shows '" + PrimaryCodeText.Text + "'.");
            Check(_nativeWindow is { WindowHandle: not 0, IsTrayIconCreated: true }, "The native window or its tray icon was not created.");
            return null;
        }
        catch (Exception exception)
        {
            return exception;
        }
    }

    private static void Check(bool condition, string failure)
    {
        if (!condition)
        {
            throw new InvalidOperationException(failure);
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs args)
    {
        // InitializeAsync reports the loaded state as one change of every property; theme and
        // layout have no binding of their own.
        if (string.IsNullOrEmpty(args.PropertyName))
        {
            ApplyTheme();
            ApplyCompactLayout();
        }
        else if (args.PropertyName == nameof(MainViewModel.SelectedMessage) && ViewModel.CompactMode)
        {
            ApplyCompactLayout();
        }
    }

    private void ApplyTheme()
    {
        Root.RequestedTheme = ViewModel.Theme switch
        {
            AppTheme.Light => ElementTheme.Light,
            AppTheme.Dark => ElementTheme.Dark,
            _ => ElementTheme.Default
        };
    }

    /// <summary>
    /// Compact: no sidebar, and the list and the open message share one column, the message
    /// taking the place of the list while one is selected.
    /// </summary>
    private void ApplyCompactLayout()
    {
        var compact = ViewModel.CompactMode;
        var reading = compact && ViewModel.HasSelectedMessage;
        Sidebar.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        SidebarColumn.Width = new GridLength(compact ? 0 : 300);
        DetailColumn.Width = compact ? new GridLength(0) : new GridLength(1.4, GridUnitType.Star);
        MessagesPane.Visibility = reading ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetColumn(DetailPane, compact ? 1 : 2);
        DetailPane.Visibility = compact && !reading ? Visibility.Collapsed : Visibility.Visible;
    }

    private void MailboxList_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        // A null selection comes from the list being rebuilt; the view model picks the next one.
        if (MailboxList.SelectedItem is MailboxItemViewModel mailbox)
        {
            ViewModel.SelectedMailbox = mailbox;
        }
    }

    private void MessageList_SelectionChanged(object sender, SelectionChangedEventArgs args)
    {
        if (MessageList.SelectedItem is MessageItemViewModel message)
        {
            ViewModel.SelectedMessage = message;
        }
    }

    /// <summary>
    /// A sync rebuilds VisibleMessages and keeps the view model's selection without announcing it,
    /// so the list's highlight is put back here.
    /// </summary>
    private void OnVisibleMessagesChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        if (ViewModel.SelectedMessage is { } selected && ViewModel.VisibleMessages.Contains(selected) && !ReferenceEquals(MessageList.SelectedItem, selected))
        {
            MessageList.SelectedItem = selected;
        }
    }

    private void BackToList_Click(object sender, RoutedEventArgs args)
    {
        ViewModel.SelectedMessage = null;
        MessageList.SelectedItem = null;
    }

    private void ErrorBar_CloseButtonClick(InfoBar sender, object args) => ViewModel.DismissError();

    private void RenameMailbox_Click(object sender, RoutedEventArgs args) => RunSafely("Переименование адреса", async () =>
    {
        var name = new TextBox { Text = ViewModel.SelectedMailbox?.Label ?? "", PlaceholderText = "Например, «Регистрации»" };
        var dialog = NewDialog("Название адреса", name, "Сохранить");
        if (await dialog.ShowAsync() == ContentDialogResult.Primary)
        {
            await ViewModel.RenameSelectedMailboxAsync(name.Text);
        }
    });

    private void DeleteMailbox_Click(object sender, RoutedEventArgs args) => RunSafely("Удаление адреса", async () =>
    {
        var text = new TextBlock { Text = $"Адрес {ViewModel.SelectedMailbox?.Address} и его письма будут удалены.", TextWrapping = TextWrapping.Wrap };
        if (await NewDialog("Удалить адрес?", text, "Удалить").ShowAsync() == ContentDialogResult.Primary)
        {
            await ViewModel.DeleteSelectedMailboxAsync();
        }
    });

    private void ClearHistory_Click(object sender, RoutedEventArgs args) => RunSafely("Очистка истории", ViewModel.ClearHistoryAsync);

    private void ApplyHotkey_Click(object sender, RoutedEventArgs args) => ViewModel.ApplyGlobalHotkey(HotkeyBox.Text);

    private void CopyCode_Click(object sender, RoutedEventArgs args) =>
        RunSafely("Копирование кода", () => ViewModel.CopyCodeAsync((string)((FrameworkElement)sender).DataContext));

    private void PreviewAttachment_Click(object sender, RoutedEventArgs args)
    {
        var attachment = (AttachmentItemViewModel)((FrameworkElement)sender).DataContext;
        _previewedAttachment = attachment;
        RunSafely("Открытие вложения", () => ViewModel.PreviewAttachmentAsync(attachment));
    }

    private void SaveAttachment_Click(object sender, RoutedEventArgs args) =>
        RunSafely("Сохранение вложения", () => ViewModel.SaveAttachmentAsync((AttachmentItemViewModel)((FrameworkElement)sender).DataContext));

    private void RebuildLinks()
    {
        LinksPanel.Children.Clear();
        foreach (var link in ViewModel.Links)
        {
            var open = new HyperlinkButton { Content = link.Host + link.PathAndQuery, Padding = new Thickness(0) };
            ToolTipService.SetToolTip(open, link.AbsoluteUri);
            open.Click += (_, _) => RunSafely("Открытие ссылки", () => ViewModel.OpenLinkAsync(link));
            var copy = new Button { Content = new FontIcon { Glyph = "\uE8C8", FontSize = 12 } };
            ToolTipService.SetToolTip(copy, "Копировать ссылку");
            copy.Click += (_, _) => RunSafely("Копирование ссылки", () => ViewModel.CopyTextAsync(link.AbsoluteUri, "Ссылка скопирована."));
            LinksPanel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { copy, open } });
        }
    }

    private void OnAttachmentPreviewReady(object? sender, AttachmentPreview preview) => RunSafely("Предпросмотр вложения", async () =>
    {
        UIElement content = preview.IsImage
            ? new Image { Source = new BitmapImage(new Uri(preview.FilePath)), MaxHeight = 520, Stretch = Stretch.Uniform }
            : new TextBlock
            {
                Text = preview.Text ?? $"Предпросмотр для {preview.ContentType} недоступен. Сохрани файл, чтобы открыть его.",
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true
            };
        var dialog = NewDialog(preview.Filename, new ScrollViewer { Content = content, MaxHeight = 540 }, "Сохранить в Загрузки");
        if (await dialog.ShowAsync() == ContentDialogResult.Primary && _previewedAttachment is not null)
        {
            await ViewModel.SaveAttachmentAsync(_previewedAttachment);
        }
    });

    private ContentDialog NewDialog(string title, object content, string primary) => new()
    {
        XamlRoot = Root.XamlRoot,
        RequestedTheme = Root.ActualTheme,
        Title = title,
        Content = content,
        PrimaryButtonText = primary,
        CloseButtonText = "Отмена",
        DefaultButton = ContentDialogButton.Primary
    };

    private void ShowNotice(string message)
    {
        NoticeBar.Message = message;
        NoticeBar.IsOpen = true;
        _noticeTimer.Stop();
        _noticeTimer.Start();
    }

    private async void RunSafely(string operation, Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception exception)
        {
            ViewModel.ReportUnexpectedError(operation, exception);
        }
    }
}
