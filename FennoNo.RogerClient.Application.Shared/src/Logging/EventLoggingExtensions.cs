/*
 * Writes a Trace entry under LogEvents.Events saying which source type received which event type,
 * by simple type name, optionally with a guid.
 */
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Application.Shared.Logging
{
    public static class EventLoggingExtensions
	{
        public static void LogEvent<TSource, TEvent>(this ILogger logger, LogLevel logLevel = LogLevel.Trace)
		{
			logger.LogTrace(LogEvents.Events, "{Source} received event | Event={Event}", typeof(TSource).Name, typeof(TEvent).Name);
		}

		public static void LogEvent<TSource, TEvent>(this ILogger logger, string guid, LogLevel logLevel = LogLevel.Trace)
		{
			logger.LogTrace(LogEvents.Events,"{Source} received event | Event={Event},Guid={Guid}", typeof(TSource).Name, typeof(TEvent).Name, guid);
		}
	}
}
