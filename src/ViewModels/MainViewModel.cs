/*
 * Exposes three config settings as properties. The config is loaded once in the constructor, and
 * every setter writes the whole config back through its own ConfigService, with no change
 * notification.
 */
namespace PrivaRa.ViewModels
{
    public class MainViewModel
    {
        private readonly ConfigService _configService;
        private Config _config;

        public MainViewModel()
        {
            _configService = new ConfigService();
            _config = _configService.LoadConfig();
        }

        public string LaunchOptions
        {
            get => _config.LaunchOptions;
            set
            {
                // Saves even when the new value equals the old one, because there is no equality
                // check.
                _config.LaunchOptions = value;
                _configService.SaveConfig(_config);
            }
        }

        public bool AutoUpdate
        {
            get => _config.AutoUpdate;
            set
            {
                _config.AutoUpdate = value;
                _configService.SaveConfig(_config);
            }
        }

        public bool CloseOnLaunch
        {
            get => _config.CloseOnLaunch;
            set
            {
                _config.CloseOnLaunch = value;
                _configService.SaveConfig(_config);
            }
        }
    }
}
