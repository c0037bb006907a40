/*
 * Feeds the system preferences plist into Microsoft configuration. The source's Build returns a
 * new provider each time. The provider reads the file under /Library/Preferences and flattens one
 * level of nested dictionaries into colon-separated keys. A FileSystemWatcher reloads the file on
 * change and calls OnReload so that configuration consumers see the new values.
 */
using Claunia.PropertyList;
using Microsoft.Extensions.Configuration;

namespace RogerClient.Agent.Mac.Startup
{
    public class SettingsConfigurationSourceMac : IConfigurationSource
    {
        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new SettingsConfigurationProviderMac();
        }
    }

    public class SettingsConfigurationProviderMac : Microsoft.Extensions.Configuration.ConfigurationProvider
    {
        static readonly string PreferenceFileName = "cz.fennono.mrc.plist";
        static readonly string PreferencesPath = "/Library/Preferences/";
        static readonly string PreferenceFile = Path.Combine(PreferencesPath, PreferenceFileName);

        readonly FileSystemWatcher _fileWatcher = new FileSystemWatcher(PreferencesPath, PreferenceFileName);

        /// <summary>
        /// This starts at construction, so a change within half a second of creating the provider
        /// is ignored.
        /// </summary>
        DateTime _lastWrite = DateTime.Now;

        public SettingsConfigurationProviderMac()
        {
            _fileWatcher.Changed += OnConfigChanged;
            _fileWatcher.EnableRaisingEvents = true;
        }

        public override void Load()
        {
            // Like the optional JSON file, a missing preferences file gives no keys.
            if (!File.Exists(PreferenceFile))
            {
                Data = new Dictionary<string, string>();
                return;
            }

            // The root must be a dictionary; any other root fails this cast with
            // InvalidCastException.
            var parsedData = (NSDictionary)PropertyListParser.Parse(PreferenceFile);

            var data = new Dictionary<string, string>();
            foreach (var item in parsedData)
            {
                var nestedDictionary = item.Value as NSDictionary;

                if (nestedDictionary is object)
                {
                    foreach (var nestedItem in nestedDictionary)
                    {
                        // A top-level Section holding Key becomes "Section:Key". Deeper
                        // dictionaries are not flattened further and are stored in their string
                        // form.
                        data.Add(item.Key + ":" + nestedItem.Key, nestedItem.Value.ToString());
                    }
                }
                else
                {
                    data.Add(item.Key, item.Value.ToString());
                }
            }

            Data = data;
        }

        private void OnConfigChanged(object sender, FileSystemEventArgs e)
        {
            // One save can raise several Changed events, and those within 500 ms of the last
            // handled one are dropped. The 200 ms sleep gives the writer time to finish before the
            // file is read.
            if (DateTime.Now.Subtract(_lastWrite).TotalMilliseconds < 500)
            {
                return;
            }

            _lastWrite = DateTime.Now;

            Thread.Sleep(200);
            try
            {
                Load();
            }
            catch (Exception)
            {
                // A file still being written, or one that can't be flattened, keeps the values
                // read last; the next change reads it again.
                return;
            }
            OnReload();
        }
    }
}
