/*
 * Two flags telling whether this process is the service and whether it is the agent.
 */
namespace FennoNo.RogerClient.Application.Shared.Services;

public interface IAppDistribution
{
	public bool IsService { get; }
	public bool IsAgent { get; }
}
