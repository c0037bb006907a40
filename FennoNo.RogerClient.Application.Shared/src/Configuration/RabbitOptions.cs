namespace FennoNo.RogerClient.Application.Shared.Configuration
{
    /// <summary>
    /// RMQ Configuration
    /// </summary>
    public class RabbitOptions
    {
        /// <summary>
        /// RabbitMQ entry point for receiving events.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// RabbitMQ port.
        /// </summary>
        public int Port { get; set; }

        /// <summary>
        /// RabbitMQ virtual host.
        /// Represents the target exchange.
        /// </summary>
        public string VirtualHost { get; set; }
    }
}
