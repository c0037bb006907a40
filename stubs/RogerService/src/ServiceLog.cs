// Stand-in for the local background service of the product (not part of this code): plain-line
// logging to stdout and <DataApplicationFolder>/Logs/service.log.
using Microsoft.Extensions.Logging;

namespace RogerService;

/// <summary>Writes "yyyy-MM-dd HH:mm:ss.fff LVL message" lines to stdout and the log file.</summary>
internal static class Log
{
    private static readonly object Sync = new();
    private static StreamWriter _file;

    /// <summary>Appends to <paramref name="path"/> from now on (the folder is created).</summary>
    public static void OpenFile(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        lock (Sync) _file = writer;
    }

    public static void Info(string message) => Write("INF", message);
    public static void Warn(string message) => Write("WRN", message);
    public static void Error(string message, Exception ex = null) => Write("ERR", ex == null ? message : $"{message}: {ex.GetType().Name}: {ex.Message}");

    /// <summary>Prints a bare line (command replies) to stdout only.</summary>
    public static void Print(string line)
    {
        lock (Sync) Console.WriteLine(line);
    }

    private static void Write(string level, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}";
        lock (Sync)
        {
            Console.WriteLine(line);
            try { _file?.WriteLine(line); }
            catch (IOException) { /* the console line is enough */ }
        }
    }
}

/// <summary>Routes Microsoft.Extensions.Logging output (e.g. from IpcPortProvider) to <see cref="Log"/>.</summary>
internal sealed class ServiceLoggerProvider : ILoggerProvider
{
    public ILogger CreateLogger(string categoryName) => new ServiceLogger(categoryName[(categoryName.LastIndexOf('.') + 1)..]);

    public void Dispose() { }

    private sealed class ServiceLogger(string category) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;
            var message = $"{category}: {formatter(state, exception)}";
            if (logLevel >= LogLevel.Error) RogerService.Log.Error(message, exception);
            else if (logLevel == LogLevel.Warning) RogerService.Log.Warn(message);
            else RogerService.Log.Info(message);
        }
    }
}
