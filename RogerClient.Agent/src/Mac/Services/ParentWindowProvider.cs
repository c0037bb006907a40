/*
 * Holds one settable NSObject window reference behind IParentWindowProvider; it stays null until
 * assigned.
 */
using AppKit;
using Foundation;
using FennoNo.RogerClient.Agent.Shared.Services.FallbackPrinting;
using RogerClient.Agent.Mac.Helpers;

namespace RogerClient.Agent.Mac.Services
{
    public class ParentWindowProvider : IParentWindowProvider
    {
        public NSObject Window { get; set; }
    }
}
