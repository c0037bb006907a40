/*
 * Autofac module that wires the shared client layer: settings, the REST APIs, the server clients,
 * logging, secure storage and region and desktop-client settings. Nearly every registration is
 * SingleInstance, so one object serves the whole container. Storage and DesktopClientSettings run
 * Initialize in OnActivating, and TokenManager runs it in OnActivated, so callers get objects that
 * are already initialized. Types registered without As, such as AppSettings, the API classes and
 * LogsExporter, can be resolved only by their concrete type.
 */
using Autofac;
using FennoNo.RogerClient.Application.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Configuration;
using FennoNo.RogerClient.Application.Shared.IpcApi;
using FennoNo.RogerClient.Application.Shared.Logging;
using FennoNo.RogerClient.Application.Shared.RestApi;
using FennoNo.RogerClient.Application.Shared.RestApi.Authentication;
using FennoNo.RogerClient.Application.Shared.RestApi.Cloud;
using FennoNo.RogerClient.Application.Shared.RestApi.PrintableJobs;
using FennoNo.RogerClient.Application.Shared.RestApi.Printers;
using FennoNo.RogerClient.Application.Shared.RestApi.Profile;
using FennoNo.RogerClient.Application.Shared.RestApi.TenantCustomization;
using FennoNo.RogerClient.Application.Shared.SecureStorage;
using FennoNo.RogerClient.Application.Shared.Server.Roger;
using FennoNo.RogerClient.Application.Shared.Services;
using FennoNo.RogerClient.Shared;

namespace FennoNo.RogerClient.Application.Shared
{
    public class ApplicationSharedModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // Settings
            builder.RegisterType<AppSettings>().SingleInstance();

            // Api
            builder.RegisterType<IpcPortProvider>().As<IpcPortProvider>().As<IDesktopClientAppIdProvider>();
            // Initialize runs once the instance has been activated. Because the component is a
            // singleton, that happens once per container.
            builder.RegisterType<TokenManager>().As<ITokenManager>()
                .OnActivated(e => e.Instance.Initialize()).SingleInstance();

            builder.RegisterType<AuthenticationApi>().SingleInstance();
            builder.RegisterType<ProfileApi>().As<IProfileApi>().SingleInstance();
            builder.RegisterType<TenantCustomizationApi>().As<ITenantCustomizationApi>().SingleInstance();

            builder.RegisterType<PrintableJobsApi>().SingleInstance();
            builder.RegisterType<CloudApi>().SingleInstance();

            builder.RegisterType<PrintersApi>().SingleInstance();
            
            // The Server.Roger prefix picks the RogerClient class under this namespace, not the
            // FennoNo.RogerClient namespace.
            builder.RegisterType<Server.Roger.RogerClient>().As<IRogerClient>().SingleInstance();
            builder.RegisterType<NoAuthRogerClient>().As<INoAuthRogerClient>().SingleInstance();
            builder.RegisterType<InstallRogerClient>().As<IInstallRogerClient>().SingleInstance();

            // Services
            builder.RegisterType<ApplicationInfo>().As<IApplicationInfo>().SingleInstance();
            
            // Logging
            builder.RegisterType<ServerLogger>().As<IServerLogger>().SingleInstance();
            builder.RegisterType<BlobStorageManager>().As<IBlobStorageManager>().SingleInstance();
            builder.RegisterType<LogsExporter>().SingleInstance();
            
            // SecureStorage
            builder.RegisterType<Storage>().As<IStorage>().OnActivating(e => e.Instance.Initialize()).SingleInstance();
            
            // Settings
            builder.RegisterType<RegionProvider>().As<IRegionProvider>().SingleInstance();
            builder.RegisterType<DesktopClientSettings>().As<IDesktopClientSettings>().OnActivating(e => e.Instance.Initialize()).SingleInstance();
        }
    }
}
