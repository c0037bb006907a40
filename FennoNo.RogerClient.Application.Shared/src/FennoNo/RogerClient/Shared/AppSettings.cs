/*
 * Reads brand, application name, server address and IPC port from configuration once, in the
 * constructor; later configuration changes are not picked up.
 */
using Microsoft.Extensions.Configuration;

namespace FennoNo.RogerClient.Shared
{
    public class AppSettings
    {
        private IConfiguration _configuration;

        public string Brand { get; private set; }

        public string ShortBrand { get; private set; }

        public string ApplicationName { get; private set; }

        public string ServerAddress { get; private set; }

        public string IpcServerPort { get; private set; }
        
        public AppSettings(IConfiguration configuration)
        {
            _configuration = configuration;
            Load();
        }

        private void Load()
        {
            // GetRequiredSection throws if there is no General section, so construction fails. A
            // missing key inside the section leaves its property null.
            var generalSettings = _configuration.GetRequiredSection("General");
            Brand = generalSettings["Brand"];
            ShortBrand = generalSettings["ShortBrand"];
            ApplicationName = generalSettings["ApplicationName"];
            // The same key as GeneralOptions.Server.
            ServerAddress = generalSettings["Server"];

            // GetSection never fails; if Services is missing, the indexer returns null and
            // IpcServerPort stays null.
            var servicesSettings = _configuration.GetSection("Services");
            IpcServerPort = servicesSettings["ipc.port"];
        }
    }
}
