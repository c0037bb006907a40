/*
 * Enumerates three authentication states, numbered explicitly from zero through two.
 */
namespace FennoNo.RogerClient.Application.Shared
{
	public enum AuthenticationState
	{
		NotConfigured = 0,
		TenantConfigured = 1,
		Expired = 2
	}
}
