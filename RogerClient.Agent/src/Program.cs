/*
 * Initializes AppKit, then hands control to the Cocoa main event loop until the app exits.
 */
using AppKit;

class Program
{
    static void Main(string[] args)
    {
        NSApplication.Init();
        NSApplication.Main(args);
    }
}
