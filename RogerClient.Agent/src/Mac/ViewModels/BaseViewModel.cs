using FennoNo.RogerClient.Agent.Shared.ViewModels;

namespace RogerClient.Agent.Mac.ViewModels
{
    /// <summary>
    /// Base class of the windows' view models: a bindable NSObject with property notifications.
    /// </summary>
    public abstract class BaseViewModel : NotifyPropertyModel, IViewModel
    {
    }
}
