using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FennoNo.RogerClient.Application.Shared.Network.Extensions;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace FennoNo.RogerClient.Application.Shared.RestApi;

/// <summary>
/// Base of the REST API clients: sends a call through a named client with the token of the given
/// reference and unwraps the server envelope. Any failure throws HttpRequestDetailedException with
/// the server's message.
/// </summary>
public abstract class RogerApiClient : RogerClientBase
{
    private readonly IHttpClientFactory _httpClientFactory;

    protected RogerApiClient(ILogger logger, IHttpClientFactory httpClientFactory) : base(logger)
    {
        _httpClientFactory = httpClientFactory;
    }

    /// <summary>
    /// The reference goes into the request options under "reference", where OAuth2Handler picks
    /// the bearer token; without one no token is sent.
    /// </summary>
    protected Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, object body, Reference? reference,
        string httpClientName = WellKnownHttpClients.Roger, int? tenantId = null, CancellationToken cancellationToken = default)
    {
        var request = new HttpRequestMessage(method, path);
        if (body != null)
        {
            request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        if (reference.HasValue)
        {
            request.Options.Set(OAuth2ReferenceKey, reference.Value);
        }

        if (tenantId.HasValue)
        {
            request.Headers.Add("Abp-TenantId", tenantId.Value.ToString());
        }

        return _httpClientFactory.CreateClient(httpClientName).SendAsync(request, cancellationToken);
    }

    protected async Task<TResult> SendAsync<TResult>(HttpMethod method, string path, object body, Reference? reference,
        int? tenantId = null, CancellationToken cancellationToken = default)
    {
        using var response = await SendRawAsync(method, path, body, reference, WellKnownHttpClients.Roger, tenantId, cancellationToken).ConfigureAwait(false);
        var (success, envelope) = await TryGetRogerDto<TResult>(response, path).ConfigureAwait(false);

        if (!success || envelope == null || !envelope.Success)
        {
            throw new HttpRequestDetailedException($"Roger server call failed | RequestPath={path}, StatusCode={response.StatusCode}",
                envelope?.Error?.Message, response.StatusCode);
        }

        return envelope.Result;
    }

    public static readonly HttpRequestOptionsKey<Reference> OAuth2ReferenceKey = new("reference");
}
