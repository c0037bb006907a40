/*
 * Exposes one readable and writable NSObject slot named Window.
 */
using AppKit;
using Foundation;

namespace RogerClient.Agent.Mac.Services;

public interface IParentWindowProvider
{
    NSObject Window { get; set; }
}
