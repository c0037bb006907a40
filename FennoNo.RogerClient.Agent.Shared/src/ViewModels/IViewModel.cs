using System;
using System.ComponentModel;

namespace FennoNo.RogerClient.Agent.Shared.ViewModels;

/// <summary>
/// Represents <see cref="INotifyPropertyChanged"/> view model class.
/// </summary>
public interface IViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Dispose the returned handle to resume property change notifications.
    /// </summary>
    IDisposable SuspendNotifications();
}
