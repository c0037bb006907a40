namespace FennoNo.RogerClient.Agent.Shared.Services;

/// <summary>
/// Marks the agent services that the container registers as singletons under all their
/// interfaces.
/// </summary>
public interface IService
{
}
