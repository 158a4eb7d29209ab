/*
 * Describes one settings file and its optional .env file for InitCache, which reads each of these
 * properties when it builds the configuration. The file type is fixed from the file name at
 * construction but can still be set afterwards, so a caller can force JSON or YAML reading for a
 * name the suffix test classifies differently.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace syntax.Cache.AppSettings;

public interface ICacheConfigurationSource
{
    /// <summary>
    /// Gets the file path of the configuration.
    /// </summary>
    string ConfigurationFilePath { get; }

    string ConfigurationFileName { get; }

    string EnvFilePath { get; }

    string EnvFileName { get; }

    /// <summary>
    /// Passed as the optional flag for the main file only; the environment-specific override file
    /// is always optional.
    /// </summary>
    bool IsOptional { get; }

    bool DoReloadOnChange { get; }

    bool ApplyEnvironmentVariables { get; }

    ConfigurationSourceFileType ConfigurationFileType { get; set; }

}

public enum ConfigurationSourceFileType
{
    Json = 0,
    Yml = 1
}

public class CacheConfigurationSource : ICacheConfigurationSource
{
    public string ConfigurationFilePath { get; }

    public string ConfigurationFileName { get; }

    public string EnvFilePath { get; }

    public string EnvFileName { get; }

    public bool IsOptional { get; }

    public bool DoReloadOnChange { get; }

    public bool ApplyEnvironmentVariables { get; }

    // Property to indicate whether the configuration file is a Yaml file
    public ConfigurationSourceFileType ConfigurationFileType { get; set; }

    /// <summary>
    /// Represents a cache configuration source.
    /// </summary>
    public CacheConfigurationSource(string configurationFilePath, string configurationFileName, string envFilePath, string envFileName, bool isOptional, bool doReloadOnChange, bool applyEnvironmentVariables)
    {
        this.ConfigurationFilePath = configurationFilePath;
        this.ConfigurationFileName = configurationFileName;
        this.EnvFilePath = envFilePath;
        this.EnvFileName = envFileName;
        this.IsOptional = isOptional;
        this.DoReloadOnChange = doReloadOnChange;
        this.ApplyEnvironmentVariables = applyEnvironmentVariables;
        // A plain suffix check: "settings.YML" gives Yml, while "settings.yaml",
        // "appsettings.json" or an empty name give Json.
        this.ConfigurationFileType = string.IsNullOrEmpty(this.ConfigurationFileName) || !this.ConfigurationFileName.EndsWith("yml", StringComparison.OrdinalIgnoreCase) ? ConfigurationSourceFileType.Json : ConfigurationSourceFileType.Yml;
    }
}
