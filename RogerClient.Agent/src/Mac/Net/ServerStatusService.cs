/*
 * Internal class with only an empty constructor; it holds no state.
 */
namespace RogerClient.Agent.Mac.Net
{
    class ServerStatusService
    {
        public ServerStatusService()
        {
        }
    }
}
