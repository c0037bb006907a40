/*
 * Registers the IPC client types with Autofac. ConnectionManager, EventManager and TcpClient are
 * each shared as a single instance, while IpcClientService, ServerCaller and JobCaller are created
 * anew for each resolve.
 */
using Autofac;
using FennoNo.RogerClient.IPCClient.Events;
using FennoNo.RogerClient.IPCClient.RequestResponse;

namespace FennoNo.RogerClient.IPCClient;

public class IpcClientModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ConnectionManager>().SingleInstance();
        builder.RegisterType<EventManager>().AsImplementedInterfaces().SingleInstance();
        builder.RegisterType<IpcClientService>().As<IIpcClientService>();
        builder.RegisterType<ServerCaller>().AsImplementedInterfaces();
        builder.RegisterType<JobCaller>().AsImplementedInterfaces();
        builder.RegisterType<TcpClient>().SingleInstance();
    }
}
