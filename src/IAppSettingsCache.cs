/*
 * Defines the contract that AppSettingsCache implements: reading settings by key through a memory
 * cache, adding or removing entries, and reinitializing from configuration sources. Every value
 * read is cached per key until Remove, Clear or a reload. In AppSettingsCache a reload clears the
 * cache and then re-reads the class's own settings, so other values are read again from the
 * configuration on their next request.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using System.Configuration;


namespace syntax.Cache.AppSettings;

/// <summary>
/// In AppSettingsCache, InitCache with isInitCall true is the call that registers the change
/// callback, and false marks a reload that clears the cache instead; passing true again registers a
/// second callback. Get converts the configuration string to T, while GetOrAdd and Set store
/// whatever the caller supplies, and Set replaces an existing entry. Keys
/// form one namespace shared by all these methods and by AppSettingsCache's connection entries.
/// </summary>
public interface IAppSettingsCache
{
    /// <summary>
    /// Gets the configuration object.
    /// </summary>
    public IConfiguration Configuration { get; }


    /// <summary>
    /// Gets the source of the configuration.
    /// </summary>
    string ConfigurationSource { get; }


    /// <summary>
    /// Gets or sets the debug level for cache operations.
    /// </summary>
    public int CacheDebugLevel { get; set; }

    /// <summary>
    /// Gets the type of the cache.
    /// </summary>
    string CacheType { get; }


    /// <summary>
    /// Initializes the cache based on the provided configuration sources.
    /// </summary>
    /// <param name="appSettingsCacheConfigurationSources">The list of app settings cache configuration sources.</param>
    public bool InitCache(bool isInitCall, IList<ICacheConfigurationSource> appSettingsCacheConfigurationSources);

    /// <summary>
    /// Retrieves the value associated with the specified key asynchronously.
    /// </summary>
    /// <typeparam name="T">The type of the value to retrieve.</typeparam>
    /// <param name="key">The key of the value to retrieve.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the retrieved value.</returns>
    Task<T> GetAsync<T>(string key);

    /// <summary>
    /// Retrieves the value associated with the specified key from the cache. If the value is not found in the cache, the valueFactoryTask is invoked to retrieve the value.
    /// </summary>
    /// <param name="key">The key of the value to be retrieved.</param>
    /// <param name="valueFactoryTask">The task that represents the value factory. This task will be executed if the value is not found in the cache.</param>
    /// <typeparam name="T">The type of the value to be retrieved.</typeparam>
    /// <returns>The value associated with the specified key, or the result of the valueFactoryTask if the value is not found in the cache.</returns>
    Task<T> GetOrAddAsync<T>(string key, Func<Task<T>> valueFactoryTask);

    /// <summary>
    /// Retrieves the value associated with the specified key from memory cache, or adds it to the cache if it doesn't exist.
    /// </summary>
    /// <param name="key">The key of the value to retrieve or add.</param>
    /// <param name="valueFactoryTask">The task that creates the value if it doesn't exist in the cache.</param>
    /// <param name="cacheEntyOptions">The options for caching the value.</param>
    /// <returns>The value associated with the specified key.</returns>
    Task<T> GetOrAddAsync<T>(string key, Func<Task<T>> valueFactoryTask, MemoryCacheEntryOptions cacheEntyOptions);

    /// <summary>
    /// Retrieves the value associated with the specified key from the cache.
    /// </summary>
    /// <typeparam name="T">The type of the value to retrieve.</typeparam>
    /// <param name="key">The key of the value to retrieve.</param>
    /// <returns>The value associated with the specified key.</returns>
    T Get<T>(string key);

    /// <summary>
    /// Retrieves the value associated with the specified key from the cache. If the value is not found in the cache, the valueFactory function is used to create and add the value to the cache.
    /// </summary>
    /// <typeparam name="T">The type of the value to be retrieved.</typeparam>
    /// <param name="key">The key of the value to be retrieved.</param>
    /// <param name="valueFactory">The function used to create the value if it is not found in the cache.</param>
    /// <returns>The value associated with the specified key.</returns>
    T GetOrAdd<T>(string key, Func<T> valueFactory);

    /// <summary>
    /// Retrieves the value associated with the specified key from the cache. If the value is not found in the cache, the specified valueFactory function is used to create and add the value to the cache.
    /// </summary>
    /// <typeparam name="T">The type of the value to be retrieved.</typeparam>
    /// <param name="key">The key of the value to be retrieved.</param>
    /// <param name="valueFactory">The function used to create the value if it is not found in the cache.</param>
    /// <param name="cacheEntyOptions">The options for the cache entry.</param>
    /// <returns>The value associated with the specified key.</returns>
    T GetOrAdd<T>(string key, Func<T> valueFactory, MemoryCacheEntryOptions cacheEntyOptions);

    /// <summary>
    /// Sets the value associated with the specified key in the cache.
    /// </summary>
    /// <typeparam name="T">The type of the value to be stored in the cache.</typeparam>
    /// <param name="key">The key of the value.</param>
    /// <param name="value">The value to be stored in the cache.</param>
    /// <returns>The value that was stored in the cache.</returns>
    T Set<T>(string key, T value);

    /// <summary>
    /// Removes the value associated with the specified key from the cache.
    /// </summary>
    /// <param name="key">The key of the value to be removed.</param>
    void Remove(string key);

    /// <summary>
    /// Reloads the settings from the source and invalidates the cache.
    /// </summary>
    /// <returns>True if the cache was reloaded successfully; otherwise, false.</returns>
    bool Reload();
    /// <summary>
    /// In AppSettingsCache this wraps the arguments in one non-optional source and reinitializes
    /// with it, building a new Configuration from the new files. On success, all cached values are
    /// cleared and the class's own settings re-read.
    /// </summary>
    bool Reload(string configurationFilePath, string configurationFileName, string envFilePath, string envFileName, bool doReloadOnChange, bool applyEnvironmentVariables);

    /// <summary>
    /// Clears the cache by removing all cached items.
    /// </summary>
    void Clear();
}
