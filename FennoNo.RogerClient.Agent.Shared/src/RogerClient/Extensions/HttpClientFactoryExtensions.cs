using System;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.RestApi.Handlers;
using FennoNo.RogerClient.Application.Shared.RestApi;
using Polly;
using Polly.Extensions.Http;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Logging;

namespace FennoNo.RogerClient.Agent.Shared.RogerClient.Extensions;

/// <summary>
/// Registers the named HTTP clients used to talk to the Roger server. All of them get their base
/// address from the configured region.
/// </summary>
public static class HttpClientFactoryExtensions
{
    /// <summary>
    ///  For namedClient and typedClient services, the system handles setting HttpMessageHandlerBuilder.Build as a transient services. A new instance is created each time it is requested.
    ///  More: https://docs.microsoft.com/en-us/dotnet/core/extensions/httpclient-factory#basic-usage
    ///  Note: calling the Add{SERVICE_NAME} extension method on IServiceCollection is not required when using the IHttpClientFactory is being used. The Add{SERVICE_NAME} extension methods configure the primary HttpMessageHandler.
    /// </summary>
    /// <param name="services"></param>
    public static void AddRogerHttpClients(this IServiceCollection services)
    {
        // used for refreshTokenCall
        services.AddHttpClient("roger-client", (sc, config) =>
        {
            RegionItem region = ConfigurationHelper.GetRegionItemForClient(sc);
            config.BaseAddress = new Uri(region.endpoint);
        }) //main roger server for get token and authorize desktop
            .AddHttpMessageHandler(config => new OAuth2Handler(config.GetRequiredService<ITokenManager>())) //Inner User handler before RogerTenantIdHttpHandler because of RogerClient Identifier returns from UserAuth server if setup in handle header
            .AddHttpMessageHandler(config => 
                new RogerTenantIdHttpHandler(
                    config.GetRequiredService<ICurrentTenantProvider>(),
                    config.GetRequiredService<ILogger<RogerTenantIdHttpHandler>>()
                )
            ) // must be right below "typedClient"
            .AddPolicyHandler(GetRetryPolicy()); //Setup when commumincation error. Policy wait 2 sec and retry.

        // Same endpoint with the /api/ suffix, for authenticated API calls. This client has no
        // tenant id handler.
        services.AddHttpClient("roger", (sc, config) =>
        {
            RegionItem region = ConfigurationHelper.GetRegionItemForClient(sc);
            config.BaseAddress = new Uri($"{region.endpoint}/api/");
        })
            .AddHttpMessageHandler(config => new OAuth2Handler(config.GetRequiredService<ITokenManager>()))
            .AddPolicyHandler(GetRetryPolicy()); //use with refresh token

        // No retry policy here, so a transient failure on this client comes back straight away.
        services.AddHttpClient("rogerPollingToken", (sc, config) =>
        {
            RegionItem region = ConfigurationHelper.GetRegionItemForClient(sc);
            config.BaseAddress = new Uri($"{region.endpoint}/api/");
        })
            .AddHttpMessageHandler(config => new OAuth2Handler(config.GetRequiredService<ITokenManager>())); // must be right below "typedClient"

        // No OAuth2Handler, so no bearer token is attached; only the tenant id handler and the
        // retry run.
        services.AddHttpClient("roger-unauth", (sc, config) =>
        {
            RegionItem region = ConfigurationHelper.GetRegionItemForClient(sc);
            config.BaseAddress = new Uri(region.endpoint);
        })
            .AddHttpMessageHandler(config => new RogerTenantIdHttpHandler(config.GetRequiredService<ICurrentTenantProvider>(), config.GetRequiredService<ILogger<RogerTenantIdHttpHandler>>())) // must be right below "typedClient"
            .AddPolicyHandler(GetRetryPolicy());
    }

    /// <summary>
    /// Basic polly Retry Policy. If the return is HttpError(transient err), retry request once after 2 seconds.
    /// </summary>
    /// <returns></returns>
    private static IAsyncPolicy<HttpResponseMessage> GetRetryPolicy()
    {
        // One retry only. With a 2 second wait, a failing request takes at least about 2 seconds
        // plus two attempts before the error comes back.
        return HttpPolicyExtensions
            .HandleTransientHttpError()
            .WaitAndRetryAsync(1, retryAttempt => TimeSpan.FromSeconds(2));
    }
}
