namespace FennoNo.RogerClient.Application.Shared.Configuration
{
	public enum PrinterSpoolerOptions
	{
		LocalSpooling = 1,// select this when calculation will be done on local PC
		CloudSpooling = 2, // select this when should be calculated in the Azure cloud
		/// <summary>
		/// Both equals 3, the bitwise OR of 1 and 2, so HasFlag on Both is true for either option.
		/// </summary>
		Both = LocalSpooling | CloudSpooling // select this when both variants are allowed/possible
	}
}
