/*
 * Event data carrying a tray icon object, fixed by the constructor and read-only afterwards.
 */
namespace RogerClient.Agent.Mac.Services
{
    using System;

    public class TrayIconChangedEventArgs : EventArgs
    {
        public TrayIconChangedEventArgs(object taskbarIcon)
        {
            this.TaskbarIcon = taskbarIcon;
        }

        public object TaskbarIcon { get; }
    }
}
