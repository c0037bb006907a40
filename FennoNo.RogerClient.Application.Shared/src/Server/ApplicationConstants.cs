/*
 * Holds application-wide names: product and brand strings, two fixed GUIDs, two service
 * configuration file names with one used while debugging, profile data file names, and project
 * names. The GUIDs are kept as strings, not Guid values.
 */
namespace FennoNo.RogerClient.Application.Shared.Server;
public static class ApplicationConstants
{
	public const string ApplicationName = "FennoNo Roger Client";
	public const string ApplicationBrand = "FennoNo";

	public const string ApplicationAgentGuid = "459cdb81-0aa4-4e9b-8d8f-2738729a71ac";
	public const string ApplicationServiceGuid = "d621d365-42fc-4e83-8499-72ccec6f7079";

	public const string ServiceConfigurationFileName = "services.ini";
	public const string ServiceConfigurationFileNameWhileDebugging = "service.debug.ini";

	public const string UserProfileFileName = "userProfile.dat";
	public const string TenantProfileFileName = "tenantProfile.dat";

	public const string FennoNoServiceProjectName = "FennoNo.RogerClient";
	public const string FennoNoAgentProjectName = "FennoNo.RogerClient.Agent";
}
