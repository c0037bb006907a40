/*
 * Server calls used while the client is being installed, sent through the HttpClient that the
 * factory registers under the name "install". That client is created on first use and reused
 * afterward. Both calls use relative addresses, so they depend on a base address set on that named
 * client. Responses are parsed by TryGetRogerDto from the base class, which reports success
 * together with the DTO. DesktopClient_Pair runs inside the base class's WithExceptionHandler,
 * while the profile call runs outside it.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Models;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger
{
    public class InstallRogerClient : RogerClientBase, IInstallRogerClient
    {
        private readonly IHttpClientFactory _httpClientFactory;
        private HttpClient _httpClientForInstallation;

        public InstallRogerClient(ILogger<InstallRogerClient> logger, IHttpClientFactory httpClientFactory)
            : base(logger)
        {
            _httpClientFactory = httpClientFactory;
        }
        
        /// <summary>
        /// Sends the input as UTF-8 JSON made by Newtonsoft.Json. The method returns only whether
        /// the server reported success, and the response body is discarded.
        /// </summary>
        public Task<bool> DesktopClient_Pair(RogerDesktopClientPairInput input)
        {
            const string address = "/api/DesktopClient/Pair";
            return WithExceptionHandler(address, async () =>
            {
                var response = await GetInstallationHttpClient().PostAsync(address,
                    new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json"))
                    .ConfigureAwait(false);
                // The response is disposed only after TryGetRogerDto has read it, because
                // disposing it earlier would release the content before parsing.
                using (response)
                {
                    var (success, _) = await TryGetRogerDto<object>(response, address)
                        .ConfigureAwait(false);
                    return success;
                }
            });
        }

        /// <summary>
        /// No exception wrapper here, so network errors reach the caller; returns null on an
        /// unsuccessful response.
        /// </summary>
        public async Task<RogerResponseBase<TenantProfile>> Profile_GetCurrentTenantInfoForDesktopClientAsync()
        {
            const string address = "/api/services/app/Profile/GetCurrentTenantInfoByDesktopClient";
            // The using declaration disposes the response when the method returns, after the DTO
            // has been read.
            using var response = await GetInstallationHttpClient().GetAsync(address).ConfigureAwait(false);
            var (success, responseBase) = await TryGetRogerDto<TenantProfile>(response, address)
                .ConfigureAwait(false);
            return success ? responseBase : null;
        }

        private HttpClient GetInstallationHttpClient()
        {
            // The first call creates the client and stores it, and later calls return the stored
            // instance.
            return _httpClientForInstallation ?? (_httpClientForInstallation = _httpClientFactory.CreateClient("install"));
        }
    }
}
