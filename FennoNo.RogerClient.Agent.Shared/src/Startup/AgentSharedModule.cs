using Autofac;
using FennoNo.RogerClient.Agent.Shared.Authorization;
using FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient;
using FennoNo.RogerClient.Agent.Shared.Authorization.FennoNo;
using FennoNo.RogerClient.Agent.Shared.Authorization.Google;
using FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft;
using FennoNo.RogerClient.Agent.Shared.Services;
using FennoNo.RogerClient.Agent.Shared.Services.Authentication;
using FennoNo.RogerClient.Agent.Shared.Services.CloudStorage;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;
using FennoNo.RogerClient.Agent.Shared.Services.Sessions;
using FennoNo.RogerClient.Application.Shared.Authorization;
using FennoNo.RogerClient.Application.Shared.SecureStorage;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Services;

namespace FennoNo.RogerClient.Agent.Shared.Startup;

/// <summary>
/// The agent's own services. All are singletons: each holds the session, tenant or job state
/// that the others subscribe to.
/// </summary>
public class AgentSharedModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        base.Load(builder);

        builder.RegisterType<AgentDistribution>().As<IAppDistribution>().SingleInstance();
        builder.RegisterType<AgentStorageFileProvider>().As<IStorageFileProvider>().SingleInstance();
        builder.RegisterType<ProcessLimiter>().SingleInstance();

        // Authentication
        builder.RegisterType<DesktopClientAuthenticationProvider>().As<IDesktopClientAuthenticationProvider>().SingleInstance();
        builder.RegisterType<FennoNoAuthenticationProvider>().As<IFennoNoAuthenticationProvider>().SingleInstance();
        builder.RegisterType<GoogleAuthenticationProvider>().As<IGoogleAuthenticationProvider>().SingleInstance();
        builder.RegisterType<MicrosoftAuthenticationProvider>().As<IMicrosoftAuthenticationProvider>().SingleInstance();
        builder.RegisterType<ExternalAuthenticationProvider>().As<IAuthenticationProvider>().SingleInstance();
        builder.RegisterType<AuthenticationManager>().As<IAuthenticationManager>().SingleInstance();

        // Tenant
        builder.RegisterType<RogerTenantProvider>().As<IRogerTenantProvider>().SingleInstance();
        builder.RegisterType<CustomTenantProvider>().As<ICurrentTenantProvider>()
            .OnActivated(e => e.Instance.Initialize()).SingleInstance();
        builder.RegisterType<AgentTenantManager>().As<IAgentTenantManager>().SingleInstance();

        // Session and jobs; the session loads the stored profile and fallback printers before use.
        builder.RegisterType<FallbackPrintingProfileManager>().As<IFallbackPrintingProfileManager>().SingleInstance();
        builder.RegisterType<UserSessionManager>().As<IUserSessionManager>()
            .OnActivating(e => e.Instance.Initialize()).SingleInstance();
        builder.RegisterType<AgentCloudStorageCredentialsManager>().SingleInstance();
        builder.RegisterType<AgentJobManager>().As<IAgentJobManager>().SingleInstance();
    }
}
