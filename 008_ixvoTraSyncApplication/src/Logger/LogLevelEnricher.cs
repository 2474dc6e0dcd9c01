using Serilog.Core;
using Serilog.Events;

namespace ixvoTra.Sync.Application.Logger;

/// <summary>
/// Serilog enricher for custom "LogLevel" property.
/// </summary>
public class LogLevelEnricher : ILogEventEnricher
{
    /// <summary>
    /// Overwrites any existing "LogLevel" so LogTemplate prints short names such as WARN.
    /// </summary>
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        // Fatal falls to the default arm and prints as FATAL.
        var logLevel = MapLogLevel(logEvent.Level);
        var levelProperty = propertyFactory.CreateProperty("LogLevel", logLevel);
        logEvent.AddOrUpdateProperty(levelProperty);
    }

    /// <summary>
    /// Maps Serilog log levels to custom string values.
    /// </summary>
    private static string MapLogLevel(LogEventLevel level) => level switch
    {
        LogEventLevel.Information => "INFO",
        LogEventLevel.Warning => "WARN",
        LogEventLevel.Error => "ERROR",
        LogEventLevel.Debug => "DEBUG",
        LogEventLevel.Verbose => "TRACE",
        _ => level.ToString().ToUpper()
    };
}
