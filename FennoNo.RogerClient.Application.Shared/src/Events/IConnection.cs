using System;

namespace FennoNo.RogerClient.Application.Shared.Events;

/// <summary>
/// One event subscription; disposing it ends the delivery.
/// </summary>
public interface IConnection : IDisposable
{
}
