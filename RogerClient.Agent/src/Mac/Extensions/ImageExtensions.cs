/*
 * Its one NSImage extension method throws a plain Exception on every call, null receiver included.
 */
using System;
using CoreGraphics;
using AppKit;

namespace RogerClient.Agent.Mac.Extensions
{
    internal static class ImageExtensions
    {
        public static NSImage ToBitmapSource(this NSImage image)
        {
            throw new Exception("Not implemented");
        }
    }
}
