/*
 * Contract with a single method that sends a text notification message.
 */
namespace FennoNo.RogerClient.Agent.Shared.Services.Notifications;

public interface INotificationManager
{
    #region Methods

    void SendNotification(string message);

    #endregion
}
