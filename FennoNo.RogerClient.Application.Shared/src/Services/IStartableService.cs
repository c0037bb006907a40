/*
 * Async start and stop pair for services with a running lifetime.
 */
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Services;

public interface IStartableService
{
	Task StartAsync();
	Task StopAsync();
}
