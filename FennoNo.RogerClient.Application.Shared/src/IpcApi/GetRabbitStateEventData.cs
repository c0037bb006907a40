/*
 * An empty event payload type: it carries no data, only its type.
 */
namespace FennoNo.RogerClient.Application.Shared.IpcApi;

public class GetRabbitStateEventData
{
}
