/*
 * Job kinds numbered zero to three; Unknown is zero, the default.
 */
namespace FennoNo.RogerClient.Application.Shared
{
	public enum JobType
	{
		Unknown = 0,
		ClientSpooling = 1,
		CloudSpooling = 2,
		LocalPrintingMonitoring = 3
	}
}
