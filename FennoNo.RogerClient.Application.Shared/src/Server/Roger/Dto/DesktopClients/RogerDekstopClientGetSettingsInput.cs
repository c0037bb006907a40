/*
 * Settings request body holding only a nullable printer profile id.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

public class RogerDekstopClientGetSettingsInput
{
    public int? PrinterProfileId { get; set; }
}
