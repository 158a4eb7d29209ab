/*
 * Stand-in for ConfigurationBridge.Configuration.Intermediaries, which no registry here serves,
 * written from its callers in src/. A handler looks a key up first in the process environment
 * (also with ':' written as '__'), then in the configuration it was created with.
 * GetEnvironmentOrConfigurationVariableResultString takes the error code that it reports when
 * the look-up throws (src passes 1); a key that is not found is no error and reports 0.
 */
using Microsoft.Extensions.Configuration;
using System.Configuration;
using System.Globalization;

namespace ConfigurationBridge.Configuration.Intermediaries;

public interface IConfigurationHandler
{
    T GetEnvironmentOrConfigurationVariable<T>(string key);

    VariableResult GetEnvironmentOrConfigurationVariableResultString(string key, int errorCode);

    string GetEnvironmentOrConfigurationConnectionString(string envOrKeyOrConnectionStringName, string fallbackConnectionStringName);

    ConnectionStringSettings GetConnnectionStringSettingsByConnectionStringName(string connectionStringName);
}

/// <summary>
/// The outcome of one look-up: the value found, or the error that stopped it.
/// </summary>
public class VariableResult
{
    public bool IsSuccess { get; set; }

    public string ResultString { get; set; }

    public int ErrorCode { get; set; }

    public string ErrorMessage { get; set; }

    public string ErrorStackTrace { get; set; }
}

public class ConfigurationHandler : IConfigurationHandler
{
    private readonly IConfiguration configuration;

    public ConfigurationHandler(IConfiguration configuration)
    {
        this.configuration = configuration;
    }

    /// <summary>
    /// Returns the environment variable named key, else the configuration's value at key; null
    /// when neither holds it.
    /// </summary>
    private string Lookup(string key)
    {
        return Environment.GetEnvironmentVariable(key) ?? Environment.GetEnvironmentVariable(key.Replace(":", "__")) ?? configuration[key];
    }

    /// <summary>
    /// Converts the value found for key to T, a nullable type through its underlying type; a key
    /// that is not found gives default(T).
    /// </summary>
    public T GetEnvironmentOrConfigurationVariable<T>(string key)
    {
        var value = Lookup(key);
        if (value == null)
        {
            return default;
        }
        return (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T), CultureInfo.InvariantCulture);
    }

    public VariableResult GetEnvironmentOrConfigurationVariableResultString(string key, int errorCode)
    {
        try
        {
            var value = Lookup(key);
            return new VariableResult() { IsSuccess = value != null, ResultString = value };
        }
        catch (Exception ex)
        {
            return new VariableResult() { ErrorCode = errorCode, ErrorMessage = ex.Message, ErrorStackTrace = ex.StackTrace };
        }
    }

    /// <summary>
    /// Looks up the name as a variable or key, then as ConnectionStrings:{name}, then the same for
    /// the fallback name; null when none is found.
    /// </summary>
    public string GetEnvironmentOrConfigurationConnectionString(string envOrKeyOrConnectionStringName, string fallbackConnectionStringName)
    {
        foreach (var name in new[] { envOrKeyOrConnectionStringName, fallbackConnectionStringName })
        {
            if (!string.IsNullOrEmpty(name))
            {
                var value = Lookup(name) ?? configuration.GetConnectionString(name);
                if (value != null)
                {
                    return value;
                }
            }
        }
        return null;
    }

    public ConnectionStringSettings GetConnnectionStringSettingsByConnectionStringName(string connectionStringName)
    {
        var connectionString = connectionStringName == null ? null : configuration.GetConnectionString(connectionStringName);
        return connectionString == null ? null : new ConnectionStringSettings(connectionStringName, connectionString);
    }
}
