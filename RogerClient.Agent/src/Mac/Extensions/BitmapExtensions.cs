/*
 * Every call to its one static NSImage method throws a plain Exception, whatever the argument.
 */
using System;
using CoreGraphics;
using AppKit;

namespace RogerClient.Agent.Mac.Extensions
{
    internal static class BitmapExtensions
    {
        public static NSImage ToBitmapSource(NSImage bitmap)
        {
            throw new Exception("Not implemented");
        }
    }
}
