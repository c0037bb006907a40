/*
 * Service contract adding Start and Stop to IService for the agent's startup behaviour.
 */
namespace FennoNo.RogerClient.Agent.Shared.Services;

public interface IAgentStartupService : IService
{
    void Start();

    void Stop();
}
