/*
 * Holds a named process exit code; the LPR service case uses negative two.
 */
namespace FennoNo.RogerClient.Application.Shared.Server;

public static class WellKnownExitCodes
{
	public const int LprServiceNotStarted = -2;
}
