/*
 * Exported data for the notification window. The constructor fixes the title, takes the body from
 * the message and sets UserInteractive to false, so the window closes by itself.
 */
using AppKit;
using Foundation;

namespace RogerClient.Agent.Mac.Services.Notifications
{
    [Register("NotificationModel")]
    public class Model : NSObject
    {
        [Export("Title")]
        public string Title { get; set; }
        [Export("Body")]
        public string Body { get; set; }
        [Export("UserInteractive")]
        public bool UserInteractive { get; set; }

        public Model(string message)
        {
            Title = "FennoNo Roger Client";
            Body = message;
            UserInteractive = false;
        }
    }
}
