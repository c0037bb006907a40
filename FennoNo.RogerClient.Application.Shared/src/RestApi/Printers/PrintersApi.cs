namespace FennoNo.RogerClient.Application.Shared.RestApi.Printers;

/// <summary>
/// Registered for the printer endpoints; the agent calls none of them.
/// </summary>
public class PrintersApi
{
}
