namespace FennoNo.RogerClient.Application.Shared.Helpers
{
    public static class DeviceIdHelper
    {
        /// <summary>
        /// The first item holds the part before the colon and the second the part after it. Fewer
        /// than two parts throws IndexOutOfRangeException; non-numeric parts become 0.
        /// </summary>
        public static (int terminalId, int jobId) GetValuesFromClaim(string deviceIdentifier)
        {
            string[] splitted = deviceIdentifier.Split(":");
            return (int.TryParse(splitted[0], out int terminalId) ? terminalId : 0,
                    int.TryParse(splitted[1], out int jobId) ? jobId : 0);
        }

        /// <summary>
        /// Same as above but split on '@'.
        /// </summary>
        public static (int terminalId, int jobId) GetValues(string deviceIdentifier)
        {
            string[] splitted = deviceIdentifier.Split("@");
            return (int.TryParse(splitted[0], out int terminalId) ? terminalId : 0,
                    int.TryParse(splitted[1], out int jobId) ? jobId : 0);
        }
    }
}
