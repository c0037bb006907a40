/*
 * Holds six HTTP client name strings as constants, so every place that refers to one client spells
 * its name identically.
 */
namespace FennoNo.RogerClient.Application.Shared.RestApi;

public static class  WellKnownHttpClients
{
	
	public const string Install = "install";
	public const string RogerUnauthenticated = "roger-unauth";
	public const string Roger = "roger";
	public const string RogerClient = "roger-client";
	public const string RogerPollingToken = "rogerPollingToken";
	public const string IppClient = "ippClient";
}
