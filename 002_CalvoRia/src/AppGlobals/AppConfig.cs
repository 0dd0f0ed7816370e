using System;
using System.Configuration;

namespace AppGlobals
{
    /// <summary>
    /// Reads the appSettings section of the running program's config file.
    /// </summary>
    public static class AppConfig
    {
        public static string GetStringValueFromConfigFile(string key, string defaultValue)
        {
            string value = ConfigurationManager.AppSettings[key];
            return value ?? defaultValue;
        }
    }
}
