using System;

namespace FennoNo.RogerClient.Application.Shared.Models;

/// <summary>
/// Marks job settings whose meaning depends on the printing platform.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class PlatformSpecificAttribute : Attribute
{
}
