/*
 * Supplies the desktop client's application identifier as a read-only Guid.
 */
using System;

namespace FennoNo.RogerClient.Application.Shared.Services;

public interface IDesktopClientAppIdProvider
{
	Guid AppId { get; }
}
