namespace AttendanceHub.Sync.Upload;

/// <summary>
/// Exponential backoff from base, capped at max, plus up to 30% jitter. Past maxAttempts a row is
/// not given up: it is retried every terminalBackoff.
/// </summary>
public sealed class RetryPolicy(int maxAttempts, TimeSpan @base, TimeSpan max, TimeSpan terminalBackoff)
{
    public static RetryPolicy Default { get; } = new(10, TimeSpan.FromSeconds(5), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(30));

    public int MaxAttempts => maxAttempts;
    public TimeSpan TerminalBackoff => terminalBackoff;

    public TimeSpan ComputeDelay(int attempt, Random? random = null)
    {
        var exponential = @base.TotalMilliseconds * Math.Pow(2, Math.Clamp(attempt - 1, 0, 30));
        var capped = Math.Min(exponential, max.TotalMilliseconds);
        return TimeSpan.FromMilliseconds(capped * (1 + 0.3 * (random ?? Random.Shared).NextDouble()));
    }
}
