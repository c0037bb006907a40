/*
 * A serializable exception type whose constructors pass an optional message and inner exception
 * straight to the base Exception constructors.
 */
using System;

namespace FennoNo.RogerClient.Agent.Shared.Authorization.DesktopClient;

[Serializable]
public class DesktopClientUserAuthPairException : Exception
{
    public DesktopClientUserAuthPairException()
    {
    }

    public DesktopClientUserAuthPairException(string message) : base(message)
    {
    }

    public DesktopClientUserAuthPairException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// Used when deserializing the exception; the base constructor restores the stored message and
    /// inner exception from info.
    /// </summary>
    protected DesktopClientUserAuthPairException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
    }
}
