/*
 * Identifies the running application to IAppDistribution readers as the agent, not the service.
 */
using FennoNo.RogerClient.Application.Shared.Services;

namespace FennoNo.RogerClient.Agent.Shared.Services;

public class AgentDistribution: IAppDistribution
{
    public bool IsService => false;

    public bool IsAgent => true;
}
