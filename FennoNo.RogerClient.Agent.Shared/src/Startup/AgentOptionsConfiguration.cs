using System.IO;
using FennoNo.RogerClient.Application.Shared.Server;
using FennoNo.RogerClient.Startups.Utils.Mac.SystemApi;

namespace FennoNo.RogerClient.Agent.Shared.Startup;

/// <summary>
/// Fixed facts of the agent installation: its name and its folder in the user's data folder.
/// </summary>
public static class AgentOptionsConfiguration
{
    public static string ApplicationName => ApplicationConstants.ApplicationName;

    public static string UserAppDirectory => Path.Combine(Utils.GetUserDataFolder(), ApplicationConstants.ApplicationBrand, ApplicationConstants.ApplicationName);
}
