/*
 * Gives the current tenant's nullable id plus its tenant and tenancy names.
 */
namespace FennoNo.RogerClient.Application.Shared.Server.Roger;

public interface ICurrentTenantProvider
{
	public int? GetTenantId();
	public string TenantName { get; }
	public string TenancyName { get; }
}
