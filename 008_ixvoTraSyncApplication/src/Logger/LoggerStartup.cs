/*
 * Builds the global Serilog logger. It always has an asynchronous rolling file sink using
 * LogTemplate and archive hooks, and it has an asynchronous console sink only when asked. Init
 * replaces Log.Logger, so events logged before it runs go to whatever logger was set earlier.
 */
using System.IO.Compression;
using Serilog;
using Serilog.Sinks.File.Archive;

namespace ixvoTra.Sync.Application.Logger
{
    public static class LoggerStartup
    {
        /// <summary>
        /// Initializes log.
        /// </summary>
        /// <param name="writeToConsole">Whether or not to write the log to the console.</param>
        /// <param name="logFilePath">The path to the log file for the file logger.</param>
        /// <param name="rollingInterval">Rolling interval of the log.</param>
        public static void Init(bool writeToConsole, string logFilePath, RollingInterval rollingInterval)
        {
            // Sources under Microsoft pass from Warning up, and all others, ixvoTra.Sync included,
            // pass from Information up. The file sink's Verbose restriction therefore filters
            // nothing further.
            var loggerConfiguration = new LoggerConfiguration()
                .MinimumLevel.Information()
                .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .MinimumLevel.Override("ixvoTra.Sync", Serilog.Events.LogEventLevel.Information)
                .Enrich.FromLogContext()
                .Enrich.WithThreadId()
                .Enrich.With<LogLevelEnricher>()
                .WriteTo.Async(c => c.File(
                        formatter: new LogTemplate(),
                        path: logFilePath,
                        shared: false,
                        rollingInterval: rollingInterval,
                        fileSizeLimitBytes: 100 * 1024 * 1024, // 100 MB
                        rollOnFileSizeLimit: true,
                        retainedFileCountLimit: 5,
                        encoding: null,
                        hooks: new ArchiveHooks(CompressionLevel.Optimal),
                        restrictedToMinimumLevel: Serilog.Events.LogEventLevel.Verbose));

            // The console sink uses Serilog's default console output, not LogTemplate.
            if (writeToConsole)
                loggerConfiguration = loggerConfiguration.WriteTo.Async(c => c.Console());

            Log.Logger = loggerConfiguration.CreateLogger();
        }
    }
}
