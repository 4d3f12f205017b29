/*
 * Adds Information and Error log overloads that put a bracketed category before the message.
 */
using Microsoft.Extensions.Logging;

namespace HydraShared
{
    /// <summary>
    /// Log calls that name the job they belong to.
    /// </summary>
    public static class LoggerCategoryExtensions
    {
        public static void LogInformation(this ILogger logger, string message, string _category)
        {
            // The message is passed as an argument, not as the template, so braces inside it are
            // not read as placeholders.
            logger.Log(LogLevel.Information, "[{Category}] {Message}", _category, message);
        }

        public static void LogError(this ILogger logger, Exception exception, string message, string _category)
        {
            logger.Log(LogLevel.Error, exception, "[{Category}] {Message}", _category, message);
        }
    }
}
