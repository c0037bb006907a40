/*
 * Builds the desktop client info input asynchronously, the same type the SetInfo call on
 * IRogerClient takes.
 */
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Services;
public interface IApplicationInfo
{
	Task<RogerDesktopClientSetInfoInput> GetAsync();
}
