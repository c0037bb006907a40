/*
 * P/Invoke declarations for Core Foundation on macOS, loaded from the framework's fixed system
 * path, covering C string conversion, arrays and run loops. String calls default to the UTF8
 * encoding constant. Objects returned by the Create and Copy functions belong to the caller and
 * must be passed to CFRelease.
 */
using System;
using System.Runtime.InteropServices;

namespace FennoNo.RogerClient.Startups.Utils.Mac.SystemApi
{
    internal static class CoreFoundationFramework
    {
        private const int UTF8 = 0x08000100;
        private const string CoreFoundationLib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        /// <summary>
        /// Copies the string into buffer as a null-terminated C string, and returns false when
        /// bufferSize is too small for the converted text.
        /// </summary>
        [DllImport(CoreFoundationLib)]
        public static extern bool CFStringGetCString(IntPtr CFStringRef, byte[] buffer, int bufferSize, uint encoding = UTF8);

        [DllImport(CoreFoundationLib)]
        public static extern IntPtr CFStringCreateWithCString(IntPtr cfAllocator, byte[] stringNullTerminated, uint encoding = UTF8);

        [DllImport(CoreFoundationLib)]
        public static extern IntPtr CFArrayCreate(IntPtr cfAllocator, IntPtr[] keys, int numValues, IntPtr callbacks);

        /// <summary>
        /// Sequential layout with two native-sized integers matches Core Foundation's CFRange,
        /// which CFArrayGetValues takes by value.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CFRange
        {
            public CFRange(nint location, nint length)
            {
                Location = location;
                Length = length;
            }

            public nint Location { get; }
            public nint Length { get; }
        }

        [DllImport(CoreFoundationLib)]
        public static extern IntPtr CFRunLoopGetCurrent();

        /// <summary>
        /// Blocks the calling thread, running its current run loop until CFRunLoopStop is called on
        /// that loop.
        /// </summary>
        [DllImport(CoreFoundationLib)]
        public static extern void CFRunLoopRun();

        [DllImport(CoreFoundationLib)]
        public static extern void CFRunLoopStop(IntPtr loop);

        [DllImport(CoreFoundationLib)]
        public static extern IntPtr CFRunLoopCopyCurrentMode(IntPtr runLoop);

        [DllImport(CoreFoundationLib)]
        public static extern void CFRelease(IntPtr obj);

        [DllImport(CoreFoundationLib)]
        public static extern void CFRunLoopSourceInvalidate(IntPtr obj);

        [DllImport(CoreFoundationLib)]
        public static extern IntPtr CFRunLoopAddSource(IntPtr runLoop, IntPtr loopSource, IntPtr loopMode);

        [DllImport(CoreFoundationLib)]
        public static extern nint CFArrayGetCount(IntPtr array);

        /// <summary>
        /// buffer must have room for at least cfrange.Length entries.
        /// </summary>
        [DllImport(CoreFoundationLib)]
        public static extern void CFArrayGetValues(IntPtr array, CFRange cfrange, IntPtr[] buffer);
    }
}
