/*
 * Forwards every Serilog event written to this sink to a ProgressProvider, which raises it as
 * MessagesUpdated so subscribers receive each log event as it is emitted.
 */
using Serilog.Core;
using Serilog.Events;
using System;

namespace CALVATOR.Services
{
    public class LoggerSink :ILogEventSink
    {
        public ProgressProvider _progressProvider;
        public LoggerSink(ProgressProvider progressProvider)
        {
            _progressProvider = progressProvider;
        }
        public void Emit(LogEvent logEvent)
        {
            // Raise an event for each log
            _progressProvider.RaiseMessagesUpdated(logEvent);
        }
    }
    public class ProgressProvider
    {
        public event EventHandler<LogEvent> MessagesUpdated;
        public void RaiseMessagesUpdated(LogEvent logEvent)
        {
            // Handlers run synchronously on the thread that wrote the log event.
            MessagesUpdated?.Invoke(this, logEvent);
        }
        public bool HasSubscribers()
        {
            // True while at least one handler is attached.
            return MessagesUpdated != null;
        }
    }
}
