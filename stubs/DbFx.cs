/*
 * Stand-in for syntax.DbFx, a library of this code's maker that no registry serves, written from
 * its callers in src/. AsNullIfEmptyString takes whether white space alone counts as empty (src
 * passes false); the connection string is parsed by the framework's DbConnectionStringBuilder.
 */
using System.Data.Common;

namespace syntax.DbFx;

public static class StringExtensions
{
    /// <summary>
    /// Returns null for a null or empty string, and for white space alone when whiteSpaceIsEmpty
    /// is set; else the string.
    /// </summary>
    public static string AsNullIfEmptyString(this string value, bool whiteSpaceIsEmpty)
    {
        return (whiteSpaceIsEmpty ? string.IsNullOrWhiteSpace(value) : string.IsNullOrEmpty(value)) ? null : value;
    }
}

public static class ConversionFx
{
    /// <summary>
    /// True for true, 1, yes, y and on, case and surrounding spaces ignored; else false.
    /// </summary>
    public static bool StringToBoolean(string value)
    {
        return value?.Trim().ToLowerInvariant() is "true" or "1" or "yes" or "y" or "on";
    }
}

public class ConnectionStringProperties
{
    public string ProviderName { get; set; }
}

public static class Connection
{
    /// <summary>
    /// Returns the properties of a connection string whose provider is the given one, else the
    /// string's ProviderName or Provider keyword; null when the string is not keyword=value pairs.
    /// </summary>
    public static ConnectionStringProperties ExtractPropertiesFromConnectionString(string connectionName, string providerName, string connectionString)
    {
        var builder = new DbConnectionStringBuilder();
        try
        {
            builder.ConnectionString = connectionString;
        }
        catch (ArgumentException)
        {
            return null;
        }
        if (string.IsNullOrEmpty(providerName) && (builder.TryGetValue("ProviderName", out var provider) || builder.TryGetValue("Provider", out provider)))
        {
            providerName = Convert.ToString(provider);
        }
        return new ConnectionStringProperties() { ProviderName = providerName };
    }
}
