/*
 * Seven implicitly numbered keys; Tenant is zero, so it is the default.
 */
namespace FennoNo.RogerClient.Application.Shared.RestApi
{
	public enum Reference
	{
		Tenant,
		User,
		RogerUser,
		RogerAzure,
		RogerGoogle,
		Dropbox,
		Device
	}
}
