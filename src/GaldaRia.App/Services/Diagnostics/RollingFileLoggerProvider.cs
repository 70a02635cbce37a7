/*
 * Writes log messages as plain text lines to one file per local calendar day in the launcher logs
 * directory, and deletes older files of the same name pattern when it is constructed. CreateLogger
 * hands out one cached logger per category. Each logger filters by the provider's minimum level,
 * formats the message, and passes it to Write. Write takes a single lock, opens a new file when
 * the local date has changed, and appends one line.
 */
using Microsoft.Extensions.Logging;

namespace GaldaRia.App.Services.Diagnostics;

/// <summary>
/// A small rolling file <see cref="ILoggerProvider"/> writing plain text to
/// <c>launcher-YYYY-MM-DD.log</c> in the launcher logs dir. Files older than
/// the retention window are removed on startup.
/// </summary>
public sealed class RollingFileLoggerProvider : ILoggerProvider
{
    /// <summary>
    /// CleanupOld compares each file's last write time against local now minus this many days; the
    /// date in the file name is not used.
    /// </summary>
    private const int RetainDays = 7;
    private const string FilePrefix = "launcher-";
    private const string FileSuffix = ".log";

    private readonly LogLevel _minLevel;
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by category name, so repeated CreateLogger calls for the same category return the same
    /// logger instance.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, RollingFileLogger> _loggers = new();

    /// <summary>
    /// Local date of the file the open writer targets; EnsureWriter compares it with today to roll
    /// over at midnight.
    /// </summary>
    private DateOnly _currentDay;
    private StreamWriter? _writer;

    public RollingFileLoggerProvider(LogLevel minLevel)
    {
        _minLevel = minLevel;
        // Cleanup runs only here, so a process that stays up for days keeps expired files until
        // the next start.
        try { CleanupOld(); } catch { /* a locked file must never break startup */ }
    }

    public ILogger CreateLogger(string categoryName)
        => _loggers.GetOrAdd(categoryName, static (name, self) => new RollingFileLogger(name, self), this);

    public void Dispose()
    {
        // Same lock as Write, so the writer cannot be disposed in the middle of writing a line.
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }

    /// <summary>Level gate shared by the per-category loggers.</summary>
    internal bool IsEnabled(LogLevel level) => level >= _minLevel && level != LogLevel.None;

    internal void Write(string category, LogLevel level, EventId eventId, string message, Exception? ex)
    {
        // Any failure, such as a missing logs directory or a locked file, silently drops this
        // message.
        try
        {
            lock (_gate)
            {
                EnsureWriter();
                if (_writer is null) return;
                _writer.WriteLine(Format(category, level, eventId, message, ex));
            }
        }
        catch { /* logging must never throw */ }
    }

    private void EnsureWriter()
    {
        // Example: the first message after local midnight disposes the previous day's writer and
        // opens the file named with the new date.
        var today = DateOnly.FromDateTime(DateTime.Now);
        if (_writer is not null && today == _currentDay) return;
        _writer?.Dispose();
        _writer = null;
        _currentDay = today;
        // FileMode.Append keeps lines already written that day, for instance by an earlier run;
        // FileShare.Read lets other readers open the file while it is held.
        var stream = new FileStream(
            Path.Combine(Platform.AppPaths.LogsDir, $"{FilePrefix}{today:yyyy-MM-dd}{FileSuffix}"),
            FileMode.Append, FileAccess.Write, FileShare.Read);
        // AutoFlush pushes every line to disk at once, so entries written just before a crash are
        // not lost in a buffer.
        _writer = new StreamWriter(stream, System.Text.Encoding.UTF8) { AutoFlush = true };
    }

    private static string Format(string category, LogLevel level, EventId eventId, string message, Exception? ex)
    {
        var sb = new System.Text.StringBuilder(192)
            .Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append(' ')
            .Append(LevelTag(level)).Append(' ')
            .Append(category);
        // An event id of 0 is left out; otherwise a line reads like "12:03:04.567 WRN
        // Some.Category [42]: text".
        if (eventId.Id != 0) sb.Append(" [").Append(eventId.Id).Append(']');
        sb.Append(": ").Append(message);
        if (ex is not null) sb.AppendLine().Append(ex);
        return sb.ToString();
    }

    private static string LevelTag(LogLevel level) => level switch
    {
        LogLevel.Trace => "TRC",
        LogLevel.Debug => "DBG",
        LogLevel.Information => "INF",
        LogLevel.Warning => "WRN",
        LogLevel.Error => "ERR",
        LogLevel.Critical => "CRT",
        _ => "???",
    };

    private static void CleanupOld()
    {
        var cutoff = DateTime.Now.AddDays(-RetainDays);
        foreach (var path in Directory.EnumerateFiles(Platform.AppPaths.LogsDir, $"{FilePrefix}*{FileSuffix}"))
        {
            try
            {
                if (File.GetLastWriteTime(path) < cutoff)
                    File.Delete(path);
            }
            catch { /* file in use, skip */ }
        }
    }

    private sealed class RollingFileLogger(string category, RollingFileLoggerProvider provider) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull
            => NullScope.Instance;

        public bool IsEnabled(LogLevel logLevel) => provider.IsEnabled(logLevel);

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = formatter(state, exception);
            // Entries with no text and no exception are skipped; an exception with empty text is
            // still written, with an empty message part.
            if (string.IsNullOrEmpty(message) && exception is null) return;
            provider.Write(category, logLevel, eventId, message ?? string.Empty, exception);
        }

        private sealed class NullScope : IDisposable
        {
            public static readonly NullScope Instance = new();
            public void Dispose() { }
        }
    }
}
