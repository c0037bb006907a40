/*
 * Window controller for one notification. The message constructor loads the window from the
 * Notification nib and builds its model. A 7-second timer closes the window unless the model is
 * user-interactive. Dismiss and Cancel close the window and report false through WindowClosed, Yes
 * reports true, and the timeout reports false.
 */
using AppKit;
using Foundation;
using System;
using System.Timers;

namespace RogerClient.Agent.Mac.Services.Notifications
{
    [Register("NotificationWindowController")]
    public class NotificationWindowController : NSWindowController
    {
        public event EventHandler<bool?> WindowClosed;

        Model _model;
        readonly System.Timers.Timer _timer;
        const int VisibleIntervalMilliseconds = 7000;

        [Export("Model")]
        public Model Model
        {
            get { return _model; }
            set
            {
                // The will/did change calls let Cocoa bindings on Model see the new value.
                WillChangeValue("Model");
                _model = value;
                DidChangeValue("Model");
            }
        }

        public NotificationWindowController(IntPtr handle) : base(handle)
        {

        }

        [Export("initWithCoder:")]
        public NotificationWindowController(NSCoder coder) : base(coder)
        {

        }

        public NotificationWindowController(string message) : base("Notification")
        {
            Model = new Model(message);
            _timer = new System.Timers.Timer();
            _timer.Elapsed += (source, e) =>
            {
                // The timer is stopped first so the tick fires once. Elapsed runs on a thread-pool
                // thread, so closing the window and raising WindowClosed are sent to the main
                // thread.
                _timer.Stop();

                NSRunLoop.Main.BeginInvokeOnMainThread(() =>
                {
                    Window?.Close();
                    WindowClosed?.Invoke(this, false);
                });
            };
            _timer.Interval = VisibleIntervalMilliseconds;
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            if (!Model.UserInteractive)
            {
                _timer.Start();
            }
        }

        new public Notification Window => (Notification)base.Window;

        [Action("OnCancelButtonClicked:")]
        void OnCancelButtonClicked(NSButton sender)
        {
            OnDismissButtonClicked(sender);
        }

        [Action("OnDismissButtonClicked:")]
        void OnDismissButtonClicked(NSButton sender)
        {
            // Stopping the timer keeps a pending timeout from closing the window and reporting a
            // second time.
            _timer.Stop();
            Window.Close();
            WindowClosed(this, false);
        }

        [Action("OnYesButtonClicked:")]
        void OnYesButtonClicked(NSButton sender)
        {
            _timer.Stop();
            Window.Close();
            WindowClosed(this, true);
        }

        void ReleaseDesignerOutlets()
        {
        }
    }
}
