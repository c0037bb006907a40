/*
 * Exposes a tray icon object and a TrayIconChanged event. Initialize runs the resource lookup, and
 * RaiseTrayIconChanged sends the icon wrapped in TrayIconChangedEventArgs with this provider as
 * sender.
 */
using System;

namespace RogerClient.Agent.Mac.Services
{
    class TrayIconInstanceProvider : ITrayIconInstanceProvider
    {
        public object TaskbarIcon { get; private set; }

        public event EventHandler<TrayIconChangedEventArgs> TrayIconChanged;

        public void Initialize()
        {
            HookResourcesToProvideTrayTaskBarIcon();
        }

        private void HookResourcesToProvideTrayTaskBarIcon()
        {
            TryFindResourceAndSet();
        }

        private bool TryFindResourceAndSet()
        {
            return true;
        }

        private bool SetTrayIconResource(object trayIconResource)
        {
            return false;
        }

        private void Application_LoadCompleted(object sender, object e)
        {
            // The lookup is retried only while no icon is held, so an icon already in place is
            // kept.
            if (TaskbarIcon == null)
            {
                TryFindResourceAndSet();
            }
        }

        private void RaiseTrayIconChanged(object taskbarIcon)
        {
            TrayIconChanged?.Invoke(this, new TrayIconChangedEventArgs(taskbarIcon));
        }
    }
}
