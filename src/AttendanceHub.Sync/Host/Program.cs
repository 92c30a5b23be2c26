using AttendanceHub.Sync.Persistence.Sqlite;

namespace AttendanceHub.Sync.Host;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Only the ledger exists so far: open (or create) it and report its state.
        await using var store = new SQLiteSyncStore(Path.Combine("data", "attendancehub-sync.db"));
        await store.InitializeAsync();
        var stats = await store.GetStatsAsync();
        Console.WriteLine($"Ledger holds {stats.PunchCount} punches.");
        return 0;
    }
}
