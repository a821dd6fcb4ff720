using System.Collections.Concurrent;
using System.Collections.Generic;

namespace MelnoVel.Core.Infrastructure;

public sealed record LogEntry(DateTimeOffset Time, LogLevel Level, string Source, string Message);

/// <summary>
/// Lightweight application logger. Every layer (capture, vision, poker,
/// solver, coach, voice) reports its activity here; the UI surfaces the
/// tail of this log so the whole system is observable in real time.
/// </summary>
public sealed class AppLogger
{
    private readonly ConcurrentQueue<LogEntry> _recent = new();
    private readonly string _directory;
    private readonly object _fileLock = new();
    private const int MaxRecent = 500;

    public AppLogger(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(directory);
    }

    public event Action<LogEntry>? EntryAdded;

    public void Debug(string source, string msg) => Write(LogLevel.Debug, source, msg);
    public void Info(string source, string msg) => Write(LogLevel.Info, source, msg);
    public void Warn(string source, string msg) => Write(LogLevel.Warning, source, msg);
    public void Error(string source, string msg, Exception? ex = null) =>
        Write(LogLevel.Error, source, ex is null ? msg : $"{msg} : {ex.Message}");

    private void Write(LogLevel level, string source, string message)
    {
        var entry = new LogEntry(DateTimeOffset.Now, level, source, message);
        _recent.Enqueue(entry);
        // Count and TryDequeue are not atomic together, so concurrent writers can leave the queue
        // briefly above MaxRecent. The TryDequeue check ends the loop if another thread has
        // already emptied it.
        while (_recent.Count > MaxRecent && _recent.TryDequeue(out _)) { }
        try
        {
            lock (_fileLock)
            {
                // The file name comes from the entry's own local time, so writing rolls over to a
                // new daily file at midnight. The lock keeps appends from different threads in
                // this instance from interleaving.
                var path = Path.Combine(_directory, $"melnovel-{entry.Time:yyyy-MM-dd}.log");
                File.AppendAllText(path, $"{entry.Time:HH:mm:ss.fff} [{level}] {source}: {message}{Environment.NewLine}");
            }
        }
        catch (IOException) { /* logging must never crash the app */ }
        // Raised on the writing thread after the file append. Only IOException is caught, so a
        // handler that throws surfaces in the caller of Debug/Info/Warn/Error.
        EntryAdded?.Invoke(entry);
    }

    /// <summary>
    /// Returns the newest entries first, at most max of them.
    /// </summary>
    public IReadOnlyList<LogEntry> Recent(LogLevel minLevel = LogLevel.Debug, int max = 200) =>
        _recent.Where(e => e.Level >= minLevel).Reverse().Take(max).ToList();
}
