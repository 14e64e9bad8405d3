/*
 * Gathers the machine name, the application's base directory and a copy of every appSettings entry
 * into a ServerDefinition.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace DM.Library.Domain.Configuration
{
    /// <summary>The running server's settings as the REST route configuration shows them.</summary>
    public class ServerDefinition
    {
        public string MachineName { get; set; }
        public string BaseDirectory { get; set; }
        public Dictionary<string, string> AppSettings { get; set; }
    }

    public class AppConfigurationReader
    {
        public ServerDefinition GetFromExeConfig()
        {
            var settings = new Dictionary<string, string>();
            foreach (var key in ConfigurationManager.AppSettings.AllKeys)
            {
                // The copy into a plain dictionary detaches the result from ConfigurationManager,
                // so editing it changes nothing in the running configuration.
                settings[key] = ConfigurationManager.AppSettings[key];
            }
            return new ServerDefinition
            {
                MachineName = Environment.MachineName,
                BaseDirectory = AppDomain.CurrentDomain.BaseDirectory,
                AppSettings = settings
            };
        }
    }
}
