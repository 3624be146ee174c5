namespace DalneTra.Core.Services;

/// <summary>
/// A provider call that failed after its retries. ProviderId is "all" when every provider failed;
/// StatusCode 408 means no answer came after three attempts.
/// </summary>
public sealed class MailTmException(string message, int? statusCode, string providerId, string? operation, TimeSpan? retryAfter = null, Exception? innerException = null)
    : Exception(message, innerException)
{
    public int? StatusCode { get; } = statusCode;
    public TimeSpan? RetryAfter { get; } = retryAfter;
    public string ProviderId { get; } = providerId;
    public string? Operation { get; } = operation;
}

/// <summary>
/// One HTTP attempt, raised through MailTmClient.RequestCompleted; StatusCode is null when no
/// answer came.
/// </summary>
public sealed record MailRequestTrace(string ProviderId, string Operation, string Method, int Attempt, int? StatusCode, TimeSpan Elapsed, bool WillRetry, string Message);

public sealed record MailProviderProbe(string ProviderName, bool IsAvailable, int? StatusCode, TimeSpan Elapsed);
