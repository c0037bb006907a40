/*
 * Sends desktop-client pairing, login, token, logging, blob-upload and settings requests to the
 * Roger server through one lazily created "roger-client" named client. Most methods hand a path
 * and input to SendPostRequest inside WithExceptionHandler; it builds a JSON POST, tags the
 * request message with a "reference" property when one is given, and returns the DTO from
 * TryGetRogerDto. The settings call builds its own GET with a query string and always tags it with
 * Reference.Tenant. The reference sits only in the request's Properties; this class never writes
 * it into headers or the body.
 */
using System;
using System.Collections.Specialized;
using System.Net.Http;
using System.Text;
using System.Web;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Server.Roger;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.BlobStorage;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClient;
using FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Server.Roger;

internal class RogerClient : RogerClientBase, IRogerClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    /// <summary>
    /// Created on first use by GetRogerClient and reused by every request of this instance.
    /// </summary>
    private HttpClient _httpClientRoger;

    public RogerClient(ILogger<RogerClient> logger, IHttpClientFactory httpClientFactory) : base(logger)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// Shared POST path for most endpoints; requestPath serves both as the relative request URI and
    /// as the label given to TryGetRogerDto.
    /// </summary>
    private async Task<RogerResponseBase<TResponse>> SendPostRequest<TResponse>(string requestPath, object input, Reference? reference = null)
    {
        using var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestPath)
        {
            Content = new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json"),
        };

        // With no reference the property is left out entirely instead of being stored as null.
        if (reference.HasValue)
        {
            requestMessage.Properties.Add("reference", reference.Value);
        }

        // The request and response are disposed when this method returns, after the DTO has been
        // read.
        using var response = await GetRogerClient().SendAsync(requestMessage).ConfigureAwait(false);

        var (_, dto) = await TryGetRogerDto<TResponse>(response, requestPath).ConfigureAwait(false);

        return dto;
    }

    public Task<RogerResponseBase<RogerDesktopClientAuthenticationResponse>> DesktopClient_Authenticate(RogerDesktopClientAuthenticateInput input, Reference? reference = null)
    {
        // The reference is optional here and for DesktopClient_Token, but required for Pair and
        // Login.
        return WithExceptionHandler("/api/DesktopClient/Authenticate", () => SendPostRequest<RogerDesktopClientAuthenticationResponse>("/api/DesktopClient/Authenticate", input, reference));
    }

    public Task<RogerResponseBase<RogerDesktopClientAuthenticationResponse>> DesktopClient_Pair(RogerDesktopClientPairInput input, Reference reference)
    {
        return WithExceptionHandler("/api/DesktopClient/Pair", () => SendPostRequest<RogerDesktopClientAuthenticationResponse>("/api/DesktopClient/Pair", input, reference));
    }

    public Task<RogerResponseBase<RogerDesktopClientAuthenticationResponse>> DesktopClient_Login(RogerDesktopClientLoginInput input, Reference reference)
    {
        return WithExceptionHandler("/api/DesktopClient/Login", () => SendPostRequest<RogerDesktopClientAuthenticationResponse>("/api/DesktopClient/Login", input, reference));
    }

    public Task<RogerResponseBase<RogerDesktopClientTokenResponse>> DesktopClient_Token(RogerDesktopClientTokenInput input, Reference? reference = null)
    {
        return WithExceptionHandler("/api/DesktopClient/Token", () => SendPostRequest<RogerDesktopClientTokenResponse>("/api/DesktopClient/Token", input, reference));
    }

    public Task<RogerResponseBase<object>> DesktopClient_ServiceLogByDesktopClient(RogerDesktopClientServiceLog input)
    {
        // This and the other services endpoints in this class always pass Reference.Tenant, so
        // callers cannot choose another reference.
        return WithExceptionHandler("/api/services/app/Log/LogByDesktopClient", () => SendPostRequest<object>("/api/services/app/Log/LogByDesktopClient", input, Reference.Tenant));
    }

    public Task<RogerResponseBase<CreateBlobInfoResponse>> BlobStorage_CreateLogBlobInfoByDesktopClient(CreateBlobInfoInput input)
    {
        return WithExceptionHandler("/api/services/app/BlobStorage/CreateLogBlobInfoByDesktopClient", () => SendPostRequest<CreateBlobInfoResponse>("/api/services/app/BlobStorage/CreateLogBlobInfoByDesktopClient", input, Reference.Tenant));
    }

    public Task<RogerResponseBase<object>> BlobStorage_CancelBlobUpLoadByDesktopClient(CancelLogBlobInfoInput input)
    {
        return WithExceptionHandler("/api/services/app/BlobStorage/CancelBlobUploadByDesktopClient", () => SendPostRequest<object>("/api/services/app/BlobStorage/CancelBlobUploadByDesktopClient", input, Reference.Tenant));
    }

    public Task<RogerResponseBase<object>> BlobStorage_SuccessBlobUpLoadByDesktopClient(SuccessLogBlobInfoInput input)
    {
        return WithExceptionHandler("/api/services/app/BlobStorage/SuccessBlobUploadByDesktopClient", () => SendPostRequest<object>("/api/services/app/BlobStorage/SuccessBlobUploadByDesktopClient", input, Reference.Tenant));
    }

    public Task<RogerResponseBase<object>> DesktopClients_SetInfoByDesktopClient(RogerDesktopClientSetInfoInput input)
    {
        return WithExceptionHandler("/api/services/app/DesktopClients/SetInfoByDesktopClient", () => SendPostRequest<object>("/api/services/app/DesktopClients/SetInfoByDesktopClient", input, Reference.Tenant));
    }

    /// <summary>
    /// Builds a relative URI from a path and parameters; for example, a path of /a with
    /// PrinterProfileId=7 gives /a?PrinterProfileId=7.
    /// </summary>
    private static string AddQueryStringToPartialUri(string partialUri, NameValueCollection parameters)
    {
        // ParseQueryString on an empty string yields a collection whose ToString URL-encodes names
        // and values, which a plain NameValueCollection does not do.
        var array = HttpUtility.ParseQueryString(string.Empty);
        array.Add(parameters);
        // UriBuilder supplies a default scheme and host; PathAndQuery drops them, leaving only the
        // relative path and query string.
        return new UriBuilder
        {
            Path = partialUri,
            Query = array.ToString(),
        }.Uri.PathAndQuery;
    }

    public Task<RogerResponseBase<DesktopClientOptions>> DesktopClients_GetSettingsByDesktopClient(RogerDekstopClientGetSettingsInput input)
    {
        return WithExceptionHandler("/api/services/app/DesktopClients/GetSettingsByDesktopClient", async () =>
        {
            var nameValueCollection = new NameValueCollection();

            // PrinterProfileId is added only when it is set; with no parameters the URI is just
            // the path, while 7 gives .../GetSettingsByDesktopClient?PrinterProfileId=7.
            if (input.PrinterProfileId is not null)
            {
                nameValueCollection.Add("PrinterProfileId", input.PrinterProfileId?.ToString());
            }

            var uri = AddQueryStringToPartialUri("/api/services/app/DesktopClients/GetSettingsByDesktopClient", nameValueCollection);

            using var requestMessage = new HttpRequestMessage(HttpMethod.Get, uri)
            {
                Content = new StringContent(JsonConvert.SerializeObject(string.Empty), Encoding.UTF8, "application/json"),
            };

            requestMessage.Properties.Add("reference", Reference.Tenant);

            using var response = await GetRogerClient().SendAsync(requestMessage).ConfigureAwait(false);

            var (_, dto) = await TryGetRogerDto<DesktopClientOptions>(response, "/api/services/app/DesktopClients/GetSettingsByDesktopClient").ConfigureAwait(false);

            return dto;
        });
    }

    /// <summary>
    /// Public so other code can send through the same cached client; ??= creates it only on the
    /// first call.
    /// </summary>
    public HttpClient GetRogerClient()
    {
        return _httpClientRoger ??= _httpClientFactory.CreateClient("roger-client");
    }
}
