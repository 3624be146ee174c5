using Microsoft.UI.Dispatching;
using Windows.ApplicationModel.DataTransfer;

namespace DalneTra.App.Services;

/// <summary>
/// The clipboard can be set only from the UI thread, so each copy is queued on its dispatcher.
/// </summary>
public sealed class ClipboardService(DispatcherQueue dispatcher)
{
    public Task CopyAsync(string text)
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var queued = dispatcher.TryEnqueue(() =>
        {
            try
            {
                var package = new DataPackage();
                package.SetText(text);
                Clipboard.SetContent(package);
                // Keeps the text on the clipboard after DalneTra exits.
                Clipboard.Flush();
                done.SetResult();
            }
            catch (Exception exception)
            {
                done.SetException(exception);
            }
        });
        if (!queued)
        {
            done.SetException(new InvalidOperationException("Буфер обмена недоступен: окно уже закрывается."));
        }
        return done.Task;
    }
}
