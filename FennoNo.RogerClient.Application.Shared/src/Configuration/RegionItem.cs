namespace FennoNo.RogerClient.Application.Shared.Configuration
{
    /// <summary>
    /// One entry of the region service list, also written to the regions cache file. The lowercase
    /// property names matter: FetchRegions deserializes with case-sensitive matching, so they must
    /// equal the JSON keys exactly.
    /// </summary>
    public class RegionItem
    {
        /// <summary>
        /// The id for the region.
        /// </summary>
        public string id { get; set; }

        /// <summary>
        /// The name for the region.
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// The region.
        /// </summary>
        public string region { get; set; }

        /// <summary>
        /// Whether it is a development environment or not.
        /// </summary>
        public bool development { get; set; }

        /// <summary>
        /// Whether it is a personal tenant or not.
        /// </summary>
        public bool personalTenant { get; set; }

        /// <summary>
        /// The endpoint for the API.
        /// </summary>
        public string endpoint { get; set; }

        /// <summary>
        /// The endpoint for the website.
        /// </summary>
        public string web { get; set; }

        /// <summary>
        /// The amqp endpoint for the RabbitMQ host.
        /// </summary>
        public string amqp { get; set; }
    }
}
