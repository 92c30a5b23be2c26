using System.Text;
using Microsoft.Extensions.Logging;

namespace AttendanceHub.Sync.Host;

/// <summary>
/// Appends lines to a file; past maxBytes the file moves to .1 (older ones to .2 …, at most
/// maxRotatedFiles kept) and a new file starts. An existing file is appended to and its size counted.
/// </summary>
public sealed class RotatingFileWriter : IDisposable
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _maxRotatedFiles;
    private readonly object _gate = new();
    private StreamWriter _writer;
    private long _size;

    public RotatingFileWriter(string path, long maxBytes, int maxRotatedFiles)
    {
        (_path, _maxBytes, _maxRotatedFiles) = (path, maxBytes, maxRotatedFiles);
        _writer = Open();
    }

    public void WriteLine(string line)
    {
        // The +1 covers the '\n' written after each line. The count is in UTF-8 without a BOM,
        // matching the stream's encoding.
        var bytes = Encoding.UTF8.GetByteCount(line) + 1;
        lock (_gate)
        {
            // A non-empty file is required, so a line longer than maxBytes still goes into a fresh
            // file instead of rotating on every write. With maxBytes 100 and size 90, a 15-byte
            // line rotates.
            if (_size > 0 && _size + bytes > _maxBytes) Rotate();
            _writer.Write(line);
            _writer.Write('\n');
            _size += bytes;
        }
    }

    private void Rotate()
    {
        _writer.Dispose();
        // The oldest file is deleted first so the moves below never land on an existing file.
        // File.Delete does nothing when the file is absent.
        File.Delete($"{_path}.{_maxRotatedFiles}");
        // Shifting from the highest number down keeps each move from overwriting the next older
        // file.
        for (var i = _maxRotatedFiles - 1; i >= 1; i--)
            if (File.Exists($"{_path}.{i}")) File.Move($"{_path}.{i}", $"{_path}.{i + 1}");
        // With maxRotatedFiles 0, no history is kept and the full file is deleted.
        if (_maxRotatedFiles > 0) File.Move(_path, $"{_path}.1");
        else File.Delete(_path);
        _writer = Open();
    }

    private StreamWriter Open()
    {
        var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read);
        // Appending to an existing file starts from its current size, so rotation counts what
        // earlier runs wrote.
        _size = stream.Length;
        return new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
    }

    public void Dispose()
    {
        // Taking the lock keeps Dispose from racing a WriteLine in progress.
        lock (_gate) _writer.Dispose();
    }
}

/// <summary>Logs every category to one RotatingFileWriter, a line an entry.</summary>
public sealed class RotatingFileLoggerProvider(RotatingFileWriter writer) : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new FileLogger(writer, categoryName);

    /// <summary>
    /// The provider does not own the writer. Program disposes it through its own using.
    /// </summary>
    public void Dispose() { }

    private sealed class FileLogger(RotatingFileWriter writer, string category) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            // An exception's text follows on extra lines inside the same write. Its bytes count
            // toward the size like the rest.
            writer.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} {logLevel,-11} {category}: {formatter(state, exception)}"
                + (exception is null ? "" : Environment.NewLine + exception));
        }
    }
}
