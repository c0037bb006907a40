/*
 * Declares a single parameterless Initialize call with no return value.
 */
using AppKit;
using Foundation;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace RogerClient.Agent.Mac.Services;

public interface ITrayIconInstanceProvider
{
    void Initialize();
}
