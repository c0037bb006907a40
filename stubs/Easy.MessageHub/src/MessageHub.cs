// Stand-in for the Easy.MessageHub package (not served by any registry here): an in-process
// publish/subscribe hub with the members the project calls.
namespace Easy.MessageHub;

public interface IMessageHub
{
    Guid Subscribe<T>(Action<T> action);

    void Unsubscribe(Guid token);

    void Publish<T>(T message);
}

public class MessageHub : IMessageHub
{
    private readonly object _lock = new();
    private readonly List<(Guid Token, Type Type, Action<object> Handler)> _subscriptions = new();

    public Guid Subscribe<T>(Action<T> action)
    {
        var token = Guid.NewGuid();
        lock (_lock)
        {
            _subscriptions.Add((token, typeof(T), message => action((T)message)));
        }

        return token;
    }

    public void Unsubscribe(Guid token)
    {
        lock (_lock)
        {
            _subscriptions.RemoveAll(s => s.Token == token);
        }
    }

    /// <summary>
    /// Delivers the message on the calling thread to every handler whose type it is an instance
    /// of; a failing handler does not keep the message from the others.
    /// </summary>
    public void Publish<T>(T message)
    {
        (Guid Token, Type Type, Action<object> Handler)[] subscriptions;
        lock (_lock)
        {
            subscriptions = _subscriptions.ToArray();
        }

        foreach (var subscription in subscriptions.Where(s => s.Type.IsInstanceOfType(message)))
        {
            try
            {
                subscription.Handler(message);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"MessageHub handler for {subscription.Type.Name} failed: {ex}");
            }
        }
    }
}
