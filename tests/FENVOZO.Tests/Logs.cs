/*
 * Collects the formatted text of every log entry at Error level or above, acting as both the
 * logger provider and the one logger it hands out.
 */
using Microsoft.Extensions.Logging;

namespace FENVOZO.Tests;

/// <summary>Keeps the errors that the library logs.</summary>
public class Logs : ILoggerProvider, ILogger
{
    public List<string> Errors { get; } = [];

    public ILogger CreateLogger(string categoryName) => this;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // IsEnabled lets every level through, so filtering happens here; the lock guards the list
        // against loggers writing from several threads.
        if (logLevel >= LogLevel.Error)
            lock (Errors) Errors.Add(formatter(state, exception));
    }

    public bool IsEnabled(LogLevel logLevel) => true;

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public void Dispose() { }
}
