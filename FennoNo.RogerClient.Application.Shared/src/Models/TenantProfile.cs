/*
 * Tenant id, name, tenancy name and edition, held as plain settable properties.
 */
namespace FennoNo.RogerClient.Application.Shared.Models;

public class TenantProfile
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string TenancyName { get; set; }
    public string Edition { get; set; }
}
