using System.Configuration;

namespace AppGlobals
{
    /// <summary>
    /// Reads the appSettings section of the running program's config file.
    /// </summary>
    public static class AppConfig
    {
        /// <summary>
        /// The file is read again on each call, so a value that a settings editor has changed meanwhile
        /// is seen: Mono's ConfigurationManager.RefreshSection does not reload appSettings.
        /// </summary>
        public static string GetStringValueFromConfigFile(string key, string defaultValue)
        {
            KeyValueConfigurationElement setting = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key];
            return setting != null ? setting.Value : defaultValue;
        }
    }
}
