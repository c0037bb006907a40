/*
 * Pairs a desktop client, reporting the outcome only as a bool, and fetches current tenant info
 * wrapped in RogerResponseBase. Unlike the Pair call on IRogerClient, it takes no Reference.
 */
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger;

public interface IInstallRogerClient
{
	public Task<bool> DesktopClient_Pair(RogerDesktopClientPairInput input);
	public Task<RogerResponseBase<TenantProfile>> Profile_GetCurrentTenantInfoForDesktopClientAsync();
}
