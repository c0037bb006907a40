using System.IO;


namespace FennoNo.RogerClient.Application.Shared.Configuration
{
    /// <summary>
    /// Storage options.
    /// </summary>
    public class StorageOptions
    {
        /// <summary>
        /// Name of our section.
        /// </summary>
        public const string Section = "General";

        /// <summary>
        /// Directory for saving data for application.
        /// ProgramData/FennoNo/Roger/Client
        /// </summary>
        public string DataApplicationFolder { get; set; }

        /// <summary>
        /// Directory where application is installed
        /// Program Files/FennoNo/Roger/Client
        /// </summary>
        public string ExecutionApplicationFolder { get; set; }

        /// <summary>
        /// Directory for saving data for user.
        /// </summary>
        public string UserApplicationFolder { get; set; }

        /// <summary>
        /// Path where sessions are stored.
        /// ProgramData/FennoNo/Roger/Client/Jobs
        /// </summary>
        public string JobsDir { get; set; }


        /// <summary>
        /// Both log folders are derived from their base folder on each read, so a base folder X
        /// gives X with a Logs subfolder. Path.Combine throws if the base is null.
        /// </summary>
        public string UserApplicationLogFolder => Path.Combine(UserApplicationFolder, "Logs");
        public string DataApplicationLogFolder => Path.Combine(DataApplicationFolder, "Logs");

        /// <summary>
        /// The configuration file path
        /// </summary>
        public string ConfigurationFilePath { get; set; }
    }
}
