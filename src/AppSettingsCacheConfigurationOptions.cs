/*
 * Carries the inputs the options-based AppSettingsCache constructors read: a ready Configuration
 * and ConfigurationHandler, used as they are when both are set, or else the ConfigurationSources
 * list, which starts empty and is used to build the configuration.
 */
using ConfigurationBridge.Configuration.Intermediaries;
using Microsoft.Extensions.Configuration;

namespace syntax.Cache.AppSettings
{
    public class AppSettingsCacheConfigurationOptions
    {
        /// <summary>
        /// Gets or sets the configuration for the AppSettingsCache.
        /// </summary>
        public IConfiguration Configuration { get; set; }

        /// <summary>
        /// Gets or sets the configuration handler for the AppSettingsCache.
        /// </summary>
        public IConfigurationHandler ConfigurationHandler { get; set; }

        /// <summary>
        /// Represents the configuration sources for the AppSettingsCache.
        /// </summary>
        public List<ICacheConfigurationSource> ConfigurationSources { get; set; } = [];
    }
}
