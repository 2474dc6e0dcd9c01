/*
 * Wraps ILogger calls at four levels so that each entry is written inside a Serilog log-context
 * scope with a Method property. The compiler fills Method with the calling member's name through
 * CallerMemberName. The property is pushed just before logging and popped when the using block
 * ends, so it applies to that one entry only.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Serilog.Context;


namespace ixvoTra.Sync.Shared.Extensions;

public static class LoggerExtensions
{
    /// <summary>
    /// The message is passed as the logging template, so any braces inside it are read as
    /// placeholders; passing memberName explicitly replaces the caller's name.
    /// </summary>
    public static void Info(this ILogger logger, string message = "", [CallerMemberName] string memberName = "")
    {
        using (LogContext.PushProperty("Method", memberName))
        {
            logger.LogInformation(message);
        }
    }

    public static void Warning(this ILogger logger, string message = "", [CallerMemberName] string memberName = "")
    {
        using (LogContext.PushProperty("Method", memberName))
        {
            logger.LogWarning(message);
        }
    }

    public static void Error(this ILogger logger, Exception exception, string message = "", [CallerMemberName] string memberName = "")
    {
        using (LogContext.PushProperty("Method", memberName))
        {
            logger.LogError(exception, message);
        }
    }

    public static void Debug(this ILogger logger, string message = "", [CallerMemberName] string memberName = "")
    {
        using (LogContext.PushProperty("Method", memberName))
        {
            logger.LogDebug(message);
        }
    }
}
