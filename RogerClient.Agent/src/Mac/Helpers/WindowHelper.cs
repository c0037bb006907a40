/*
 * Shows a window controller's window on the main thread, optionally centered, and switches an
 * accessory app to a regular one so it can come to the front.
 */
using System;
using AppKit;
using Foundation;

namespace RogerClient.Agent.Mac.Helpers
{
    public static class WindowHelper
    {
        public static void BringWindowToFront(NSWindowController controller, bool center = true,
            bool runAsModal = false)
        {
            NSRunningApplication.CurrentApplication.InvokeOnMainThread(() =>
            {
                controller.ShowWindow(null);

                if (center)
                {
                    controller.Window.Center();
                }

                if (NSApplication.SharedApplication.ActivationPolicy == NSApplicationActivationPolicy.Accessory)
                {
                    NSApplication.SharedApplication.ActivationPolicy = NSApplicationActivationPolicy.Regular;
                }

                if (runAsModal)
                {
                    // In modal mode the call blocks in RunModalForWindow until the window's
                    // WillClose handler stops the session. The handler is removed afterwards so
                    // repeated calls do not stack stop handlers.
                    EventHandler handler = (_, _) => { NSApplication.SharedApplication.StopModal(); };
                    controller.Window.WillClose += handler;

                    NSApplication.SharedApplication.RunModalForWindow(controller.Window);
                    controller.Window.WillClose -= handler;
                }
                else
                {
                    // Otherwise the window becomes key and the app is activated ahead of other
                    // apps.
                    controller.Window.MakeKeyAndOrderFront(NSRunningApplication.CurrentApplication);
                    NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
                }
            });
        }
    }
}
