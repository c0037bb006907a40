/*
 * One log entry: a Microsoft.Extensions.Logging level paired with its message text.
 */
using Microsoft.Extensions.Logging;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;

public class RogerDesktopClientServiceLog
{
    public LogLevel Level { get; set; }

    public string Message { get; set; }
}
