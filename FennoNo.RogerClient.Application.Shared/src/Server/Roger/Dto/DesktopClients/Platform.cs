namespace FennoNo.RogerClient.Application.Shared.Server.Roger.Dto.DesktopClients;

/// <summary>
/// Platform to identify os running client.
/// </summary>
public enum Platform
{
	/// <summary>
	/// Sequential values, not bit flags, so platforms cannot be combined.
	/// </summary>
	Unknown = 0x0000,
	Windows = 0x0001,
	Linux = 0x0002,
	macOS = 0x0003,
}
