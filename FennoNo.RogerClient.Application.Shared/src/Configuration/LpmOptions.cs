namespace FennoNo.RogerClient.Application.Shared.Configuration
{
    /// <summary>
    /// Configuration for LPM.
    /// </summary>
    public class LpmOptions
    {
        /// <summary>
        /// Flag that indicates whether LPM should start.
        /// </summary>
        public bool LpmEnabled { get; set; }

        /// <summary>
        /// A semicolon-separated list of monitored serial/LPT ports and their properties.
        /// e.g., `serial://comX,setting1=value1,setting2=value2;serial://comY,setting1value3`
        /// </summary>
        public string MonitoredPorts { get; set; }

    }
}
