/*
 * Checks that the retry backoff delay grows with the attempt number and stays bounded once the
 * attempt number passes maxAttempts.
 */
using AttendanceHub.Sync.Upload;
using Xunit;

namespace AttendanceHub.Sync.Tests;

public class RetryPolicyTests
{
    [Fact]
    public void Backoff_Grows_And_Caps()
    {
        var pol = new RetryPolicy(maxAttempts: 12, @base: TimeSpan.FromMilliseconds(100), max: TimeSpan.FromMilliseconds(500), terminalBackoff: TimeSpan.FromMinutes(1));
        // Each call gets a Random seeded with 1, so any random part of the three delays is
        // repeatable across runs.
        var d1 = pol.ComputeDelay(1, new Random(1));
        var d5 = pol.ComputeDelay(5, new Random(1));
        var d20 = pol.ComputeDelay(20, new Random(1));
        // 指数退避至上限；附加 jitter 后不得超过 650ms（另留 1ms 容差）
        Assert.True(d1 < d5);
        Assert.True(d20 <= TimeSpan.FromMilliseconds(650) + TimeSpan.FromMilliseconds(1));
    }
}
