/*
 * Binds the macOS Foundation function NSSearchPathForDirectoriesInDomains through P/Invoke, with
 * enums for its directory and domain arguments.
 */
using System;
using System.Runtime.InteropServices;

namespace FennoNo.RogerClient.Startups.Utils.Mac.SystemApi;

internal static class FoundationFramework
{
    #region Constants

    /// <summary>
    /// An absolute path to the framework binary, so the loader opens it directly rather than
    /// searching for it.
    /// </summary>
    private const string FoundationLib = "/System/Library/Frameworks/Foundation.framework/Foundation";

    #endregion

    #region Methods

    /// <summary>
    /// The native result comes back as a raw IntPtr to an array of path strings, which the caller
    /// must convert.
    /// </summary>
    [DllImport(FoundationLib, EntryPoint = "NSSearchPathForDirectoriesInDomains")]
    public static extern IntPtr NSSearchPathForDirectoriesInDomains(
        NSSearchPathDirectory directory,
        NSSearchPathDomain domainMask,
        bool expandTilde = true);

    #endregion
}

/// <summary>
/// The folders NSSearchPathForDirectoriesInDomains can look up.
/// </summary>
public enum NSSearchPathDirectory : ulong
{
    /// <summary>
    /// Values must equal the native directory constants; only some directories are listed, hence
    /// the gaps.
    /// </summary>
    ApplicationDirectory = 1,
    LibraryDirectory = 5,
    UserDirectory = 7,
    DocumentDirectory = 9,
    CachesDirectory = 13,
    ApplicationSupportDirectory = 14,
}

/// <summary>
/// User, Local, Network and System are single bits and can be combined; All sets every bit.
/// </summary>
public enum NSSearchPathDomain : ulong
{
    None = 0,
    User = 1,
    Local = 2,
    Network = 4,
    System = 8,
    All = 0xffff,
}
