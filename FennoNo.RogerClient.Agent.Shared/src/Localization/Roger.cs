namespace FennoNo.RogerClient.Agent.Shared.Localization;

/// <summary>
/// Marker for the agent's localized texts (Roger.resx beside it).
/// </summary>
public class Roger
{
}
