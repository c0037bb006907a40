/*
 * Request body holding only the tenancy name to look up.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;

public class IsTenantAvailableInput
{
    public string TenancyName { get; set; }
}
