/*
 * Outcome of a token request: Success (zero, the default), Cancelled or Error.
 */
namespace FennoNo.RogerClient.Agent.Models
{
	public enum TokenResponseState
	{
		Success,
		Cancelled,
		Error
	}
}
