/*
 * Builds the agent's Autofac container once and exposes it as an IServiceProvider. Start first
 * lets the shared startup fill a Microsoft ServiceCollection. It then registers the Mac-specific
 * providers, view models, windows and the mutex in an Autofac builder, adds the shared container
 * registrations and every NSWindowController subclass in this assembly, and copies the
 * ServiceCollection in with Populate. After the build, the provider from the root scope is stored
 * in a static property and handed to the shared process-limit setup. Later calls return that
 * stored provider without building again.
 */
using System;
using System.Linq;
using System.Threading;

using AppKit;

using Autofac;
using Autofac.Extensions.DependencyInjection;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using FennoNo.RogerClient.Agent.Shared.Authorization.Microsoft;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;
using FennoNo.RogerClient.Agent.Shared.Services.Notifications;

using RogerClient.Agent.Mac;
using RogerClient.Agent.Mac.Control;
using RogerClient.Agent.Mac.Providers;
using RogerClient.Agent.Mac.Services;
using RogerClient.Agent.Mac.Services.FallbackPrinting;
using RogerClient.Agent.Mac.Services.Notifications;
using RogerClient.Agent.Mac.ViewModels;
using RogerClient.Agent.Startup;

using Serilog;

public static class AgentBootStrapper
{
    /// <summary>
    /// Set only after a successful Build, so a non-null value means Start has already completed; it
    /// doubles as the guard against building twice.
    /// </summary>
    static ILifetimeScope _rootScope;
    public static IServiceProvider ServiceProvider { get; private set; }

    public static IServiceProvider Start(ILogger logger, IConfigurationRoot configuration, Mutex mutex)
    {
        // On a repeat call the logger, configuration and mutex arguments are ignored and the first
        // container stays in use.
        if (_rootScope != null)
            return ServiceProvider;

        var serviceCollection = new ServiceCollection();
        FennoNo.RogerClient.Agent.Shared.Startup.Startup.ConfigureServices(serviceCollection, configuration, logger);

        var builder = new ContainerBuilder();

        // SingleInstance gives one shared object per container, so every consumer of
        // IWindowHandleProvider gets the same provider.
        builder.RegisterType<MacWindowHandleProvider>()
            .As<IWindowHandleProvider>()
            .SingleInstance();

        builder.RegisterType<ParentWindowProvider>()
            .As<IParentWindowProvider>()
            .SingleInstance();

        builder.RegisterType<AgentNotificationManager>()
            .As<INotificationManager>()
            .SingleInstance();

        builder.RegisterType<QrAuthenticationViewModel>()
            .SingleInstance();

        builder.RegisterType<FallbackPrinterLastUsedViewModel>()
            .SingleInstance();

        builder.RegisterType<TwoFactorAuthenticationViewModel>()
            .As<ITwoFactorAuthenticationViewModel>()
            .SingleInstance();

        builder.RegisterType<CredentialsAuthenticationViewModel>()
            .SingleInstance();
        builder.RegisterType<LoginCredentialsWindow>()
            .SingleInstance();
        builder.RegisterType<LoginQrCodeWindow>()
            .SingleInstance();
        builder.RegisterType<LoginWindow>()
            .SingleInstance();
        builder.RegisterType<MenuBarIcon>()
            .SingleInstance();
        // No lifetime is set, so Autofac's default applies and each resolve of AgentService
        // creates a new instance.
        builder.RegisterType<AgentService>()
            .AsSelf();
        builder.RegisterType<FallbackPrintingManager>()
            .As<IFallbackPrinterManager>()
            .SingleInstance();
        builder.RegisterType<UserDetailViewModel>()
            .SingleInstance();
        builder.RegisterType<UserInfoViewController>()
            .SingleInstance();

        // Registering the mutex instance lets components take a Mutex constructor parameter and
        // receive this exact object.
        builder.RegisterInstance(mutex);

        FennoNo.RogerClient.Agent.Shared.Startup.Startup.ConfigureContainer(builder);

        var assemblies = new[]
        {
        System.Reflection.Assembly.GetExecutingAssembly()
    };

        // Any NSWindowController subclass in the executing assembly becomes resolvable by its own
        // type, with Autofac's default per-resolve lifetime.
        builder
            .RegisterAssemblyTypes(assemblies)
            .Where(t => typeof(NSWindowController).IsAssignableFrom(t))
            .AsSelf();

        // Without SingleInstance, each consumer gets its own DialogBoxProvider.
        builder.RegisterType<DialogBoxProvider>()
            .As<IDialogBoxProvider>();

        // Populate runs after the Autofac registrations; Autofac lets the last registration for a
        // service win, so ServiceCollection entries override earlier ones for the same service.
        builder.Populate(serviceCollection);

        _rootScope = builder.Build();
        // Populate also registers IServiceProvider, so resolving it from the root scope returns a
        // provider backed by this container.
        ServiceProvider = _rootScope.Resolve<IServiceProvider>();

        // Runs only after ServiceProvider is assigned because it needs the built provider.
        FennoNo.RogerClient.Agent.Shared.Startup.Startup.ConfigureAndProcessLimit(ServiceProvider);

        return ServiceProvider;
    }
}
