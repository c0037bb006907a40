/*
 * Bridges a local in-process message hub with the IPC connection. Incoming TCP messages are
 * decoded as UTF-8, deserialized and published to local subscribers. Published events go to local
 * subscribers first and are then serialized and sent through the ConnectionManager. The
 * constructor registers this instance on the ConnectionManager and hooks its MessageReceived
 * event. Subscriptions are handed back either as a Guid or as an IConnection that wraps the hub
 * and that Guid.
 */
using System.Text;
using Easy.MessageHub;
using Microsoft.Extensions.Logging;
using FennoNo.RogerClient.Application.Shared.Events;
using FennoNo.RogerClient.Application.Shared.Events.Extensions;
using FennoNo.RogerClient.Application.Shared.Logging;
using Nito.AsyncEx;

namespace FennoNo.RogerClient.IPCClient.Events;

public class EventManager : IEventManager
{
    private readonly ConnectionManager _connectionManager;

    private readonly IMessageHub _localMessageHub;

    private ILogger? _logger;

    public EventManager(ILogger<EventManager> logger, ConnectionManager connectionManager)
    {
        _localMessageHub = new MessageHub();
        connectionManager.EventManager = this;
        _connectionManager = connectionManager;
        _connectionManager.MessageReceived += OnMessageReceived;
        _logger = logger;
    }

    private void OnMessageReceived(object? sender, WatsonTcp.MessageReceivedEventArgs e)
    {
        EventsHelper.DeserializeAndPublish(Encoding.UTF8.GetString(e.Data), _localMessageHub, _logger);
    }

    public Guid Subscribe<T>(Action<T> action)
    {
        return _localMessageHub.Subscribe(action);
    }

    public void Unsubscribe(Guid guid)
    {
        _localMessageHub.Unsubscribe(guid);
    }

    IConnection IEventManager.Subscribe<T>(Action<T> action)
    {
        var guid = _localMessageHub.Subscribe(action);
        return new Connection(_localMessageHub, guid);
    }

    IConnection IEventManager.Subscribe<T>(Func<T, Task> action)
    {
        var guid = _localMessageHub.Subscribe<T>(eventDto =>
        {
            // AsyncContext.Run blocks the hub's publishing thread until the async handler
            // completes. A faulted handler is logged here rather than rethrown.
            _ = AsyncContext.Run(() => action(eventDto)
                .ContinueOnException(ex => { _logger.LogError(LogEvents.Events, ex, "Event handler does not finished successfuly | EventType={EventType}", typeof(T).Name); }).ConfigureAwait(false));
        });

        return new Connection(_localMessageHub, guid);
    }

    public async Task<bool> PublishAsync<T>(T message)
    {
        _logger.LogDebug(LogEvents.Events, "Publishing event | EventType={EventType}", typeof(T).Name);

        // Local subscribers get the event before the send, so they still receive it when delivery
        // to the server fails. A send that throws is logged and yields false.
        _localMessageHub.Publish(message);

        try
        {
            return await _connectionManager.SendAsync(EventsHelper.Serialize(message));
        }
        catch (Exception ex)
        {
            _logger.LogError(LogEvents.Events, ex, "Publish event to the ipc server failed | EventType={EventType}", typeof(T).Name);
        }

        return false;
    }
}
