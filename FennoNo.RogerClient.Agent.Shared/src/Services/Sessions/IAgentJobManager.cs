/*
 * Contract with one asynchronous method that refreshes the locally held job list.
 */
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Agent.Shared.Services.Sessions;

public interface IAgentJobManager
{
    Task RefreshLocalJobsList();
}
