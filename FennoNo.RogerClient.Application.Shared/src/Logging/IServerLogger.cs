/*
 * Logs error, info and warning messages asynchronously, each taking one string.
 */
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Logging;

public interface IServerLogger
{
	Task LogError(string message);
	Task LogInfo(string message);
	Task LogWarning(string message);
}
