using System;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Events;

/// <summary>
/// Each Subscribe returns an IConnection; synchronous and asynchronous handlers are both accepted.
/// </summary>
public interface IEventManager
{
	//Subscribe to messages
	IConnection Subscribe<T>(Action<T> action);

	//Subscribe to messages
	IConnection Subscribe<T>(Func<T, Task> action);

	//Publish a message
	Task<bool> PublishAsync<T>(T message);
}
