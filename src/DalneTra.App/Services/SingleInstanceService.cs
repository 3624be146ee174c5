namespace DalneTra.App.Services;

/// <summary>
/// A named mutex marks the first instance; a later launch sets a named event that the first
/// instance waits on and answers by showing its window.
/// </summary>
public sealed class SingleInstanceService : IDisposable
{
    private readonly Mutex _instance;
    private readonly EventWaitHandle _showRequest = new(false, EventResetMode.AutoReset, @"Local\DalneTra.ShowRequest");
    private RegisteredWaitHandle? _listening;

    public SingleInstanceService()
    {
        _instance = new Mutex(true, @"Local\DalneTra.Instance", out var createdNew);
        IsFirstInstance = createdNew;
    }

    public event EventHandler? ShowRequested;

    public bool IsFirstInstance { get; }

    public void SignalExistingInstance() => _showRequest.Set();

    public void StartListening()
    {
        _listening ??= ThreadPool.RegisterWaitForSingleObject(_showRequest, (_, _) => ShowRequested?.Invoke(this, EventArgs.Empty), null, Timeout.Infinite, executeOnlyOnce: false);
    }

    public void Dispose()
    {
        _listening?.Unregister(null);
        _showRequest.Dispose();
        _instance.Dispose();
    }
}
