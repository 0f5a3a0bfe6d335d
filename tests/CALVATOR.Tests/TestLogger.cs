using Microsoft.Extensions.Logging;

namespace CALVATOR.Tests;

/// <summary>Keeps what is logged, so a test can see that an error was reported.</summary>
public class TestLogger<T> : ILogger<T>
{
    /// <summary>
    /// Tests read this list without the lock, after the logging has finished.
    /// </summary>
    public List<(LogLevel Level, string Text)> Entries { get; } = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Every level is recorded, so a test can pick out errors by level.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        // The lock keeps entries whole when logging comes from several threads.
        lock (Entries)
            Entries.Add((logLevel, formatter(state, exception)));
    }
}
