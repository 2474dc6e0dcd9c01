/*
 * Writes each event as one line: timestamp to milliseconds, padded LogLevel, thread id, an
 * optional class.method tag taken after SourceContext's last dot, message, then any exception.
 */
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Templates;

namespace ixvoTra.Sync.Application.Logger;

public class LogTemplate : ITextFormatter
{
    private readonly ExpressionTemplate _template;

    public LogTemplate()
    {
        _template = new ExpressionTemplate("[{@t:yyyy-MM-dd HH:mm:ss.fff} {LogLevel,-5}] [{ThreadId}]{#if Method is not null} [{Substring(SourceContext, LastIndexOf(SourceContext, '.') + 1)}.{Method}]{#end} {@m:lj}\n{@x}");
    }

    public void Format(LogEvent logEvent, TextWriter output) => _template.Format(logEvent, output);
}
