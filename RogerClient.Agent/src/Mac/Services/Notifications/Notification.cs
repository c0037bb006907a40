/*
 * Non-opaque floating window for notifications. The handle constructor hides the title and every
 * standard title-bar button, extends content under the title bar and uses alert-panel animation.
 * AwakeFromNib lifts the window to the floating level, and SetToRightUpperCorner places it at the
 * top right of the main screen.
 */
using AppKit;
using CoreGraphics;
using Foundation;
using ObjCRuntime;
using System;

namespace RogerClient.Agent.Mac.Services.Notifications
{
    [Register("Notification")]
    public class Notification : NSWindow
    {
        /// <summary>
        /// Gap in points kept from the right and top edges of the screen.
        /// </summary>
        static int Padding = 15;

        public Notification(IntPtr handle) : base(handle)
        {
            IsOpaque = false;
            TitlebarAppearsTransparent = true;
            TitleVisibility = NSWindowTitleVisibility.Hidden;
            ShowsToolbarButton = false;
            // Titled keeps a title bar that is then hidden, and FullSizeContentView lets the
            // content fill that area.
            StyleMask = NSWindowStyle.Titled | NSWindowStyle.FullSizeContentView;

            var closeButton = StandardWindowButton(NSWindowButton.CloseButton);
            var fullScreenButton = StandardWindowButton(NSWindowButton.FullScreenButton);
            var miniaturizeButton = StandardWindowButton(NSWindowButton.MiniaturizeButton);
            var zoomButton = StandardWindowButton(NSWindowButton.ZoomButton);
            // StandardWindowButton returns null when the style has no such button, hence each
            // check.
            if (closeButton != null) { closeButton.Hidden = true; }
            if (fullScreenButton != null) { fullScreenButton.Hidden = true; }
            if (miniaturizeButton != null) { miniaturizeButton.Hidden = true; }
            if (zoomButton != null) { zoomButton.Hidden = true; }

            AnimationBehavior = NSWindowAnimationBehavior.AlertPanel;
        }

        [Export("initWithCoder:")]
        public Notification(NSCoder coder) : base(coder)
        {

        }

        protected internal Notification(NativeHandle handle) : base(handle)
        {
        }

        public override void AwakeFromNib()
        {
            base.AwakeFromNib();

            // make sure we stay on the top
            Level = NSWindowLevel.Floating;
        }

        /// <summary>
        /// The window goes to the top-right of the main screen: x = screenWidth -
        /// windowWidth - 15, y = screenHeight - windowHeight - 35, plus the screen origin. On a
        /// 1440x900 screen with a 300x100 window the origin is (1125, 765).
        /// </summary>
        public void SetToRightUpperCorner()
        {
            // Frame sizes are read at call time, so calling this once the window's size is final
            // places it flush with the corner.
            SetFrameOrigin(new CGPoint((NSScreen.MainScreen.Frame.Width - Frame.Width) - Padding + NSScreen.MainScreen.Frame.X,
                                       (NSScreen.MainScreen.Frame.Height - Frame.Height) - 20 - Padding + NSScreen.MainScreen.Frame.Y));
        }

        void ReleaseDesignerOutlets()
        {
        }
    }
}
