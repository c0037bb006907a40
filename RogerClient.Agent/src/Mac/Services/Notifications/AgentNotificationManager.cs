/*
 * Shows agent notifications one at a time. SendNotification queues the message and opens the next
 * one if none is on screen. When a notification window reports closing, the manager drops it and
 * opens the following message. Windows are created on the main thread, while the queue and flags
 * are guarded by one lock.
 */
using AppKit;
using Foundation;
using FennoNo.RogerClient.Agent.Shared.Services.Notifications;
using RogerClient.Agent.Mac.Helpers;
using System.Collections.Generic;
using System.Timers;

namespace RogerClient.Agent.Mac.Services.Notifications
{
    public class AgentNotificationManager : INotificationManager
    {
        private NotificationWindowController _windowController = null;
        private bool _isShowingNotification = false;
        private readonly object _lock = new object();
        private readonly Queue<string> _notificationQueue = new Queue<string>();

        public AgentNotificationManager()
        {
        }

        public void SendNotification(string message)
        {
            lock (_lock)
            {
                _notificationQueue.Enqueue(message);

                if (!_isShowingNotification)
                {
                    ShowNextNotification();
                }
            }
        }

        private void ShowNextNotification()
        {
            // The lock is reentrant, so taking it again when called from SendNotification or from
            // the close handler does not block.
            lock (_lock)
            {
                if (_notificationQueue.Count > 0)
                {
                    var message = _notificationQueue.Dequeue();
                    // This is set before the main-thread dispatch so that messages sent meanwhile
                    // are queued rather than opening a second window.
                    _isShowingNotification = true;

                    NSRunLoop.Main.BeginInvokeOnMainThread(() =>
                    {
                        _windowController = new NotificationWindowController(message);
                        _windowController.WindowClosed += WindowController_WindowClosed;
                        _windowController.ShowWindow(null);
                        _windowController.Window.SetToRightUpperCorner();
                    });
                }
            }
        }

        private void WindowController_WindowClosed(object sender, bool? e)
        {
            lock (_lock)
            {
                _windowController.WindowClosed -= WindowController_WindowClosed;
                _windowController = null;
                _isShowingNotification = false;

                ShowNextNotification();
            }
        }
    }
}
