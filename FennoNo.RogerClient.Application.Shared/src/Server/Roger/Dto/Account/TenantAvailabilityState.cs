/*
 * Available is explicitly one, so InActive is two and NotFound three; zero has no name.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.Account;
public enum TenantAvailabilityState
{
	Available = 1,
	InActive,
	NotFound
}
