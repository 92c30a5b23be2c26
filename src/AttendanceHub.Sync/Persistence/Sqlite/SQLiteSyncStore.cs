using System.Globalization;
using AttendanceHub.Sync.Domain;
using AttendanceHub.Sync.Upload;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Persistence.Sqlite;

/// <summary>
/// The ledger in one SQLite file. One connection, used by one caller at a time, so concurrent
/// callers queue instead of corrupting or losing rows. createIfMissing creates the file's folder.
/// </summary>
public sealed class SQLiteSyncStore(string path, ILogger? logger = null, bool createIfMissing = true, bool logSql = false, bool enableWal = true)
    : ISyncStore
{
    /// <summary>
    /// Fixed width, seven fractional digits, always UTC, so the text comparisons in SQL order rows
    /// as the times order.
    /// </summary>
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fffffff";

    /// <summary>
    /// The UNIQUE key is the punch identity that ON CONFLICT relies on; new rows enter the outbox
    /// as Pending by default.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS attendance_punches (
            local_id INTEGER PRIMARY KEY AUTOINCREMENT,
            device_id TEXT NOT NULL,
            personnel_code TEXT NOT NULL,
            punch_time TEXT NOT NULL,
            source TEXT NOT NULL,
            machine_number INTEGER NOT NULL,
            workcode INTEGER NOT NULL,
            verify_code INTEGER NOT NULL,
            verify_mode_is_code INTEGER NOT NULL,
            format INTEGER NOT NULL,
            read_method TEXT NOT NULL,
            read_at_utc TEXT NOT NULL,
            first_seen_at_utc TEXT NOT NULL,
            last_seen_at_utc TEXT NOT NULL,
            occurrence_count INTEGER NOT NULL,
            time_status INTEGER NOT NULL,
            upload_state TEXT NOT NULL DEFAULT 'Pending',
            lease_until TEXT NULL,
            attempt_count INTEGER NOT NULL DEFAULT 0,
            next_attempt_at TEXT NULL,
            last_error TEXT NULL,
            receipt_id TEXT NULL,
            acked_at TEXT NULL,
            UNIQUE (device_id, personnel_code, punch_time));
        CREATE INDEX IF NOT EXISTS ix_attendance_punches_outbox ON attendance_punches (device_id, upload_state, local_id);
        CREATE TABLE IF NOT EXISTS client_dlq (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            local_id INTEGER NOT NULL,
            category TEXT NOT NULL,
            reason TEXT NULL,
            moved_at TEXT NOT NULL);
        CREATE TABLE IF NOT EXISTS reconciliation_watermarks (
            device_id TEXT PRIMARY KEY,
            last_persisted_punch_time TEXT NULL,
            sync_interval_ms INTEGER NOT NULL,
            reconciliation_window_ms INTEGER NOT NULL,
            updated_at TEXT NOT NULL,
            last_session_generation INTEGER NOT NULL);
        """;

    /// <summary>
    /// The column order must match what Rows reads by position.
    /// </summary>
    private const string RowColumns = "local_id, device_id, personnel_code, punch_time, source, occurrence_count, upload_state";

    /// <summary>
    /// Serializes all use of the single connection.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SqliteConnection? _db;
    private long _batchesCommitted;

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (createIfMissing && folder is not null) Directory.CreateDirectory(folder);
        // Pooling off, so disposing the connection really closes the file.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        await db.OpenAsync(ct);
        _db = db;
        await WithDbAsync(d =>
        {
            using (var mode = Cmd(d, null, enableWal ? "PRAGMA journal_mode=WAL;" : "PRAGMA journal_mode=DELETE;")) mode.ExecuteScalar();
            // busy_timeout is per connection: it waits up to 5000 ms for another process's lock
            // instead of failing at once.
            using (var schema = Cmd(d, null, "PRAGMA busy_timeout=5000;" + Schema)) schema.ExecuteNonQuery();
            return 0;
        }, ct);
        logger?.LogInformation("Ledger open at {Path}", Path.GetFullPath(path));
    }

    /// <summary>
    /// One punch always yields exactly one item.
    /// </summary>
    public async Task<PunchUpsertResult> UpsertPunchAsync(NormalizedPunch punch, CancellationToken ct = default)
        => (await WriteAsync([punch], ct)).Items[0];

    public async Task<BatchUpsertResult> UpsertBatchAsync(IReadOnlyList<NormalizedPunch> punches, CancellationToken ct = default)
        => (await WriteAsync(punches, ct)).Batch;

    /// <summary>
    /// Writes the punches in one transaction. Expired (TooOld) punches are refused and counted apart;
    /// timeless ones are rejected; a punch already stored raises its occurrence count, its first source kept.
    /// </summary>
    private Task<(BatchUpsertResult Batch, List<PunchUpsertResult> Items)> WriteAsync(IReadOnlyList<NormalizedPunch> punches, CancellationToken ct)
        => WithDbAsync(db =>
        {
            // One timestamp for the whole batch, so every duplicate in it gets the same
            // last_seen_at_utc.
            var now = Ts(DateTimeOffset.UtcNow);
            var items = new List<PunchUpsertResult>(punches.Count);
            using var tx = db.BeginTransaction();
            foreach (var p in punches)
            {
                // Expired and timeless punches never reach the database.
                if (p.TimeStatus == PunchTimeStatus.TooOld) { items.Add(new(PunchUpsertKind.Expired)); continue; }
                if (p.TimeStatus == PunchTimeStatus.MissingTime) { items.Add(new(PunchUpsertKind.Rejected)); continue; }
                // The same identity key is bound by both the insert and the duplicate update.
                var key = new (string, object?)[] { ("$d", p.Identity.DeviceId), ("$c", p.PersonnelCode), ("$t", Ts(p.PunchTime)), ("$now", now) };
                using var insert = Cmd(db, tx, """
                    INSERT INTO attendance_punches (device_id, personnel_code, punch_time, source, machine_number, workcode,
                        verify_code, verify_mode_is_code, format, read_method, read_at_utc, first_seen_at_utc, last_seen_at_utc,
                        occurrence_count, time_status)
                    VALUES ($d, $c, $t, $source, $machine, $workcode, $verify, $isCode, $format, $method, $readAt, $firstSeen, $now,
                        $seen, $status)
                    ON CONFLICT (device_id, personnel_code, punch_time) DO NOTHING
                    """, [.. key, ("$source", p.Source.ToString()), ("$machine", p.MachineNumber), ("$workcode", p.Workcode),
                    ("$verify", p.VerifyCode), ("$isCode", p.VerifyModeIsCode), ("$format", p.Format), ("$method", p.ReadMethod),
                    ("$readAt", Ts(p.ReadAtUtc)), ("$firstSeen", Ts(p.FirstSeenAtUtc)), ("$seen", Math.Max(1, p.SeenCount)),
                    ("$status", (int)p.TimeStatus)]);
                // One changed row means a new punch. Zero means the identity existed, and the
                // conflict left its source and upload state untouched.
                if (insert.ExecuteNonQuery() == 1) { items.Add(new(PunchUpsertKind.Inserted)); continue; }
                // A repeat adds exactly one, whatever SeenCount the incoming punch carries.
                using var repeat = Cmd(db, tx, """
                    UPDATE attendance_punches SET occurrence_count = occurrence_count + 1, last_seen_at_utc = $now
                    WHERE device_id = $d AND personnel_code = $c AND punch_time = $t
                    """, key);
                repeat.ExecuteNonQuery();
                items.Add(new(PunchUpsertKind.Duplicate));
            }
            // Nothing is written unless the whole loop succeeds; an exception leaves the
            // transaction uncommitted and the counter unchanged.
            tx.Commit();
            Interlocked.Increment(ref _batchesCommitted);
            int Count(PunchUpsertKind k) => items.Count(i => i.Kind == k);
            var rejected = Count(PunchUpsertKind.Rejected);
            // AllCommitted is false as soon as any row was rejected; expired rows do not affect
            // it.
            return (new BatchUpsertResult(Count(PunchUpsertKind.Inserted), Count(PunchUpsertKind.Duplicate),
                Count(PunchUpsertKind.Expired), rejected, rejected == 0), items);
        }, ct);

    public Task<StoredPunch?> FindPunchAsync(PunchIdentity identity, CancellationToken ct = default)
        => WithDbAsync(db => Rows(Cmd(db, null,
            $"SELECT {RowColumns} FROM attendance_punches WHERE device_id = $d AND personnel_code = $c AND punch_time = $t",
            ("$d", identity.DeviceId), ("$c", identity.PersonnelCode), ("$t", Ts(identity.PunchTime)))).FirstOrDefault(), ct);

    /// <summary>
    /// In SQLite, LIMIT -1 means no limit.
    /// </summary>
    public Task<IReadOnlyList<StoredPunch>> ListPunchesAsync(string deviceId, int limit = default, CancellationToken ct = default)
        => WithDbAsync<IReadOnlyList<StoredPunch>>(db => Rows(Cmd(db, null,
            $"SELECT {RowColumns} FROM attendance_punches WHERE device_id = $d ORDER BY local_id LIMIT $limit",
            ("$d", deviceId), ("$limit", limit > 0 ? limit : -1))), ct);

    public Task<UploadStats> GetUploadStatsAsync(string deviceId, CancellationToken ct = default)
        => WithDbAsync(db =>
        {
            var counts = new Dictionary<string, long>();
            using var cmd = Cmd(db, null, "SELECT upload_state, COUNT(*) FROM attendance_punches WHERE device_id = $d GROUP BY upload_state", ("$d", deviceId));
            using (var r = cmd.ExecuteReader())
                while (r.Read()) counts[r.GetString(0)] = r.GetInt64(1);
            // A state with no rows counts as zero.
            long Of(OutboxUploadState s) => counts.GetValueOrDefault(s.ToString());
            return new UploadStats(Of(OutboxUploadState.Pending), Of(OutboxUploadState.Sending), Of(OutboxUploadState.Sent),
                Of(OutboxUploadState.Retry), Of(OutboxUploadState.Dlq));
        }, ct);

    /// <summary>
    /// Clearing next_attempt_at makes a row set to Retry here due at once.
    /// </summary>
    public Task SetUploadStateAsync(long localId, OutboxUploadState state, CancellationToken ct = default)
        => Exec("UPDATE attendance_punches SET upload_state = $s, lease_until = NULL, next_attempt_at = NULL WHERE local_id = $id",
            ct, ("$s", state.ToString()), ("$id", localId));

    /// <summary>Moves due Pending and Retry rows of one device to Sending under a lease, in one statement.</summary>
    public Task<IReadOnlyList<UploadRecord>> ClaimPendingBatchAsync(string deviceId, int limit, TimeSpan lease, DateTimeOffset now, CancellationToken ct = default)
        => WithDbAsync<IReadOnlyList<UploadRecord>>(db =>
        {
            // One statement claims and returns the rows. Sending rows are never picked, so a row
            // is not claimed twice while its lease holds; a Retry with no next_attempt_at is due.
            using var cmd = Cmd(db, null, """
                UPDATE attendance_punches SET upload_state = 'Sending', lease_until = $lease
                WHERE local_id IN (
                    SELECT local_id FROM attendance_punches
                    WHERE device_id = $d AND (upload_state = 'Pending'
                        OR (upload_state = 'Retry' AND (next_attempt_at IS NULL OR next_attempt_at <= $now)))
                    ORDER BY local_id LIMIT $limit)
                RETURNING local_id, device_id, personnel_code, punch_time
                """, ("$lease", Ts(now + lease)), ("$d", deviceId), ("$now", Ts(now)), ("$limit", limit));
            var claimed = new List<UploadRecord>();
            using (var r = cmd.ExecuteReader())
                while (r.Read()) claimed.Add(new UploadRecord(r.GetInt64(0), new PunchIdentity(r.GetString(1), r.GetString(2), ParseTs(r.GetString(3)))));
            // RETURNING gives no guaranteed order, so rows are re-sorted by local_id.
            return claimed.OrderBy(c => c.LocalId).ToList();
        }, ct);

    public Task<OutboxUploadState> ApplyAckAsync(long localId, RecordOutcome outcome, string? message, string? receiptId,
        DateTimeOffset at, RetryPolicy policy, CancellationToken ct = default)
        => WithDbAsync(db =>
        {
            var state = OutboxTransitions.After(outcome);
            if (state == OutboxUploadState.Dlq)
            {
                // A Dlq outcome writes the DLQ entry and the row state together in MoveToDlq.
                MoveToDlq(db, localId, "Backend", message ?? outcome.ToString(), at);
                return state;
            }
            if (state == OutboxUploadState.Sent)
            {
                // last_error keeps the backend's message even on success.
                using var sent = Cmd(db, null, """
                    UPDATE attendance_punches SET upload_state = 'Sent', receipt_id = $r, acked_at = $at, lease_until = NULL,
                        next_attempt_at = NULL, last_error = $m
                    WHERE local_id = $id
                    """, ("$r", receiptId), ("$at", Ts(at)), ("$m", message), ("$id", localId));
                sent.ExecuteNonQuery();
                return state;
            }
            // A missing row reads as zero attempts. For example, attempt_count 2 gives attempt 3
            // and ComputeDelay(3).
            using var count = Cmd(db, null, "SELECT attempt_count FROM attendance_punches WHERE local_id = $id", ("$id", localId));
            var attempt = Convert.ToInt32(count.ExecuteScalar() ?? 0) + 1;
            // Past MaxAttempts a row is not dead-lettered; it keeps retrying at TerminalBackoff.
            var delay = attempt > policy.MaxAttempts ? policy.TerminalBackoff : policy.ComputeDelay(attempt);
            // The count is read and written under the same gate, so no other caller of this store
            // changes it in between.
            using var retry = Cmd(db, null, """
                UPDATE attendance_punches SET upload_state = 'Retry', attempt_count = $a, next_attempt_at = $next,
                    lease_until = NULL, last_error = $m
                WHERE local_id = $id
                """, ("$a", attempt), ("$next", Ts(at + delay)), ("$m", message), ("$id", localId));
            retry.ExecuteNonQuery();
            return state;
        }, ct);

    public Task MoveToClientDlqAsync(long localId, string category, string? reason, DateTimeOffset at, CancellationToken ct = default)
        => WithDbAsync(db => { MoveToDlq(db, localId, category, reason, at); return 0; }, ct);

    /// <summary>
    /// The caller already holds the gate. Both writes share one transaction, so an entry never
    /// exists without the Dlq state.
    /// </summary>
    private void MoveToDlq(SqliteConnection db, long localId, string category, string? reason, DateTimeOffset at)
    {
        using var tx = db.BeginTransaction();
        using (var entry = Cmd(db, tx, "INSERT INTO client_dlq (local_id, category, reason, moved_at) VALUES ($id, $c, $r, $at)",
            ("$id", localId), ("$c", category), ("$r", reason), ("$at", Ts(at))))
            entry.ExecuteNonQuery();
        using (var row = Cmd(db, tx, "UPDATE attendance_punches SET upload_state = 'Dlq', lease_until = NULL, last_error = $r WHERE local_id = $id",
            ("$r", reason), ("$id", localId)))
            row.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>Sending rows whose lease lapsed (their uploader died) go back to Retry, due at once.</summary>
    public Task<int> RecoverStaleSendingAsync(DateTimeOffset now, CancellationToken ct = default)
        => Exec("""
            UPDATE attendance_punches SET upload_state = 'Retry', lease_until = NULL, next_attempt_at = $now
            WHERE upload_state = 'Sending' AND lease_until < $now
            """, ct, ("$now", Ts(now)));

    /// <summary>
    /// Deletes delivered punches older than punchRetention, DLQ entries whose punch was delivered, and
    /// DLQ entries older than dlqRetention whose punch is gone; then VACUUMs once the free pages reach
    /// the threshold, and checkpoints the WAL so that the file really shrinks.
    /// </summary>
    public Task<PruneResult> PruneLedgerAsync(TimeSpan punchRetention, TimeSpan dlqRetention, long minFreelistBytesForVacuum, CancellationToken ct = default)
        => WithDbAsync(db =>
        {
            // One clock reading for both cutoffs.
            var now = DateTimeOffset.UtcNow;
            int dlqDeleted, punchesDeleted;
            using (var tx = db.BeginTransaction())
            {
                // DLQ entries go first, while their punches still exist; otherwise entries for
                // punches deleted in this pass would wait out dlqRetention.
                using (var dlq = Cmd(db, tx, """
                    DELETE FROM client_dlq
                    WHERE local_id IN (SELECT local_id FROM attendance_punches WHERE upload_state = 'Sent')
                       OR (moved_at < $cut AND local_id NOT IN (SELECT local_id FROM attendance_punches))
                    """, ("$cut", Ts(now - dlqRetention))))
                    dlqDeleted = dlq.ExecuteNonQuery();
                // Only delivered rows are deleted; undelivered punches are kept however old they
                // are.
                using (var punches = Cmd(db, tx, "DELETE FROM attendance_punches WHERE upload_state = 'Sent' AND punch_time < $cut",
                    ("$cut", Ts(now - punchRetention))))
                    punchesDeleted = punches.ExecuteNonQuery();
                tx.Commit();
            }
            // Free bytes are free pages times page size; for example, 250 pages × 4096 bytes gives
            // 1,024,000 bytes.
            using var free = Cmd(db, null, "SELECT (SELECT freelist_count FROM pragma_freelist_count) * (SELECT page_size FROM pragma_page_size)");
            var freeBytes = Convert.ToInt64(free.ExecuteScalar());
            // freeBytes must be positive, so a threshold of zero does not vacuum a file with
            // nothing to reclaim.
            var vacuum = freeBytes > 0 && freeBytes >= minFreelistBytesForVacuum;
            if (vacuum)
            {
                // VACUUM cannot run inside a transaction, so it runs after the commit.
                using var cmd = Cmd(db, null, "VACUUM;");
                cmd.ExecuteNonQuery();
                // TRUNCATE resets the WAL file to zero bytes once checkpointed.
                using var checkpoint = Cmd(db, null, "PRAGMA wal_checkpoint(TRUNCATE);");
                checkpoint.ExecuteNonQuery();
            }
            if (punchesDeleted + dlqDeleted > 0)
                logger?.LogInformation("Ledger prune: {Punches} punches, {Dlq} DLQ entries deleted; vacuum={Vacuumed} (free {Bytes} bytes)",
                    punchesDeleted, dlqDeleted, vacuum, freeBytes);
            return new PruneResult(punchesDeleted, dlqDeleted, freeBytes, vacuum);
        }, ct);

    public Task<StoreStats> GetStatsAsync(CancellationToken ct = default)
        => WithDbAsync(db =>
        {
            using var cmd = Cmd(db, null, "SELECT COUNT(*), COUNT(*) FILTER (WHERE time_status = $future) FROM attendance_punches",
                ("$future", (int)PunchTimeStatus.FutureTime));
            using var r = cmd.ExecuteReader();
            // An aggregate without GROUP BY always returns one row, even from an empty table.
            r.Read();
            return new StoreStats(r.GetInt64(0), r.GetInt64(1), Interlocked.Read(ref _batchesCommitted));
        }, ct);

    /// <summary>
    /// The upsert replaces every column but device_id; a null LastPersistedPunchTime is stored as
    /// NULL.
    /// </summary>
    public Task SaveWatermarkAsync(ReconciliationWatermark watermark, CancellationToken ct = default)
        => Exec("""
            INSERT INTO reconciliation_watermarks (device_id, last_persisted_punch_time, sync_interval_ms, reconciliation_window_ms,
                updated_at, last_session_generation)
            VALUES ($d, $t, $sync, $window, $at, $gen)
            ON CONFLICT (device_id) DO UPDATE SET last_persisted_punch_time = excluded.last_persisted_punch_time,
                sync_interval_ms = excluded.sync_interval_ms, reconciliation_window_ms = excluded.reconciliation_window_ms,
                updated_at = excluded.updated_at, last_session_generation = excluded.last_session_generation
            """, ct, ("$d", watermark.DeviceId),
            ("$t", watermark.LastPersistedPunchTime is { } t ? Ts(t) : null),
            ("$sync", (long)watermark.SyncInterval.TotalMilliseconds), ("$window", (long)watermark.ReconciliationWindow.TotalMilliseconds),
            ("$at", Ts(watermark.UpdatedAt)), ("$gen", watermark.LastSessionGeneration));

    public Task<ReconciliationWatermark?> GetWatermarkAsync(string deviceId, CancellationToken ct = default)
        => WithDbAsync(db =>
        {
            using var cmd = Cmd(db, null, """
                SELECT last_persisted_punch_time, sync_interval_ms, reconciliation_window_ms, updated_at, last_session_generation
                FROM reconciliation_watermarks WHERE device_id = $d
                """, ("$d", deviceId));
            using var r = cmd.ExecuteReader();
            // Null for a device that has no watermark yet.
            if (!r.Read()) return null;
            return new ReconciliationWatermark(deviceId, r.IsDBNull(0) ? null : ParseTs(r.GetString(0)),
                TimeSpan.FromMilliseconds(r.GetInt64(1)), TimeSpan.FromMilliseconds(r.GetInt64(2)), ParseTs(r.GetString(3)), r.GetInt32(4));
        }, ct);

    public async ValueTask DisposeAsync()
    {
        // Waits for in-flight work. Any call after this throws, because _db is null.
        await _gate.WaitAsync();
        try
        {
            if (_db is not null) await _db.DisposeAsync();
            _db = null;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The offset is dropped, and ParseTs returns the time with a zero offset.
    /// </summary>
    private static string Ts(DateTimeOffset t) => t.UtcDateTime.ToString(TimeFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// The DateTime comes back as Utc, which the zero-offset DateTimeOffset constructor accepts on
    /// any machine time zone.
    /// </summary>
    private static DateTimeOffset ParseTs(string s)
        => new(DateTime.ParseExact(s, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal), TimeSpan.Zero);

    private async Task<T> WithDbAsync<T>(Func<SqliteConnection, T> work, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        // Work runs synchronously while the gate is held.
        try { return work(_db ?? throw new InvalidOperationException("The store is not open: call InitializeAsync first.")); }
        finally { _gate.Release(); }
    }

    private Task<int> Exec(string sql, CancellationToken ct, params (string, object?)[] args)
        => WithDbAsync(db => { using var cmd = Cmd(db, null, sql, args); return cmd.ExecuteNonQuery(); }, ct);

    private SqliteCommand Cmd(SqliteConnection db, SqliteTransaction? tx, string sql, params (string Name, object? Value)[] args)
    {
        var cmd = db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        // Null arguments are bound as SQL NULL.
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        // Logs the SQL text only, never the parameter values.
        if (logSql) logger?.LogDebug("SQL {Sql}", sql);
        return cmd;
    }

    /// <summary>
    /// Disposes the command it is given.
    /// </summary>
    private static List<StoredPunch> Rows(SqliteCommand cmd)
    {
        using (cmd)
        using (var r = cmd.ExecuteReader())
        {
            var rows = new List<StoredPunch>();
            while (r.Read())
                rows.Add(new StoredPunch(r.GetInt64(0), new PunchIdentity(r.GetString(1), r.GetString(2), ParseTs(r.GetString(3))),
                    Enum.Parse<PunchSource>(r.GetString(4)), r.GetInt32(5), r.GetString(6)));
            return rows;
        }
    }
}
