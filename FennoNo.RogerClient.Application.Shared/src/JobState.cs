/*
 * Job lifecycle states, explicitly numbered zero through seven, starting at Created.
 */
namespace FennoNo.RogerClient.Application.Shared
{
	public enum JobState
	{
		Created = 0,
		Processing = 1,
		Authentication = 2,
		Ready = 3,
		Printing = 4,
		FinishingOnServer = 5,
		FailOverPrinted = 6,
		LpmPrinted = 7
	}
}
