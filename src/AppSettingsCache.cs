/*
 * Keeps application settings in an in-memory LazyCache store. Each key is filled on its first
 * request from an IConfiguration built out of JSON or YAML files, optional .env files and
 * environment variables. Every constructor creates the cache and then calls InitCache. InitCache
 * builds the configuration when none was handed in, reads the class's own settings and, on the
 * first call only, registers a reload callback. That callback resets the Serilog level switches
 * from the new configuration and runs InitCache again, which drops every cached value. Get
 * converts the raw string to the requested type, and the connection methods cache their results
 * under prefixed keys.
 */
using ConfigurationBridge.Configuration.Intermediaries;
using ConfigurationSubstitution;
using DotNetEnv;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using syntax.DbFx;
using syntax.Logging;
using System.Configuration;
using System.Reflection;
using System.Text.RegularExpressions;

namespace syntax.Cache.AppSettings
{
    /// <summary>
    /// Carries one lookup from GetSerializedValue to DeserializeValue: the raw string, whether it
    /// was found, and the converted value with the type labels set during conversion.
    /// </summary>
    public class GetValueResult<T>
    {
        public Type ValueType { get; set; }

        public T ValueDeserialized { get; set; }

        public string ValueSerialized { get; set; }

        public bool IsSuccess { get; set; }

        public bool IsBoolean { get; set; }

        public bool IsNullable { get; set; }

        public bool IsDeserialized { get; set; }

        public string CollectionTypeName { get; set; }

        public string ValueTypeName { get; set; }
    }

    public class AppSettingsCache : IAppSettingsCache
    {
        /// <summary>
        /// The LazyCache service that holds every cached value; Clear swaps it for a new instance,
        /// so every access goes through this field rather than a stored reference.
        /// </summary>
        protected IAppCache MemCache;

        /// <summary>
        /// Entry options for the overloads that take none; NeverRemove priority keeps entries from
        /// being evicted under memory pressure, so values stay until Remove or Clear.
        /// </summary>
        protected MemoryCacheEntryOptions MemoryCacheEntryOptionsDefault;

        /// <summary>
        /// Above 0 the cache logs each lookup at Information level; above 1, or with Debug logging
        /// on, the logs also include the value. It is read from DebugLevels:AppSettingsCache on
        /// every InitCache, so a reload overwrites any value set directly.
        /// </summary>
        public int CacheDebugLevel { get; set; }
        public IConfiguration Configuration { get; protected set; }
        public IConfigurationHandler ConfigurationHandler { get; protected set; }
        public string ConfigurationSource { get; protected set; }
        public string CacheType { get; protected set; } = "AppSettingsCache";
        /// <summary>
        /// Connection name read from Connections:dbConnectionName_Default; GetConnectionString
        /// treats a request for this name as a request for the default connection.
        /// </summary>
        public string DefaultSqlConnectionName { get; protected set; }
        /// <summary>
        /// Fixed key assigned in InitCache rather than read from configuration; it is used when a
        /// connection name is empty and to look up the default connection.
        /// </summary>
        public string DefaultSqlConnectionEnvOrAppSettingsKey { get; protected set; }


        private AppSettingsCache() { }

        /// <summary>
        /// Creates a new instance of the <see cref="AppSettingsCache"/> class.
        /// </summary>
        /// <param name="configurationFilePath">The path to the configuration file.</param>
        /// <param name="configurationFileName">The name of the configuration file.</param>
        /// <param name="envFilePath">The path to the dotnet environment file.</param>
        /// <param name="envFileName">The name of the dotnet environment file.</param>
        /// <param name="doReloadOnChange">A flag indicating whether the configuration should be reloaded when it changes.</param>
        /// <param name="applyEnvironmentVariables">A flag indicating whether environment variables should be applied.</param>
        public AppSettingsCache(string configurationFilePath, string configurationFileName, string envFilePath, string envFileName, bool doReloadOnChange, bool applyEnvironmentVariables)
            : this(
                    new List<ICacheConfigurationSource>()
                    {
                        new CacheConfigurationSource(configurationFilePath, configurationFileName, envFilePath, envFileName, false, doReloadOnChange, applyEnvironmentVariables)
                    }
            ) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="AppSettingsCache"/> class.
        /// </summary>
        /// <param name="configurationSources">A list of configuration sources.</param>
        public AppSettingsCache(IList<ICacheConfigurationSource> configurationSources)
        {
            // The cache must exist before InitCache runs, because InitCache reads
            // configurationSource through Get.
            CreateCache();
            // The list is copied so later changes to the caller's list do not reach the sources
            // that the reload callback reuses.
            InitCache(true, new List<ICacheConfigurationSource>(configurationSources));
        }

        /// <summary>
        /// Represents a cache for storing application settings.
        /// </summary>
        /// <param name="configuration">The configuration object.</param>
        /// <param name="configurationHandler">The configuration handler object.</param>
        public AppSettingsCache(IConfiguration configuration, IConfigurationHandler configurationHandler)
        {
            Configuration = configuration;
            ConfigurationHandler = configurationHandler;
            CreateCache();
            // With no sources, InitCache passes its first check only because both Configuration
            // and ConfigurationHandler were set just above; it then skips building and only reads
            // its settings.
            InitCache(true, null);
        }

        /// <summary>
        /// Represents a cache of app settings that can be configured.
        /// </summary>
        public AppSettingsCache(AppSettingsCacheConfigurationOptions cacheConfiguration)
        {
            Configuration = cacheConfiguration.Configuration;
            ConfigurationHandler = cacheConfiguration.ConfigurationHandler;
            CreateCache();
            // When either the configuration or the handler from the options is null, the options'
            // sources are used to build a new configuration instead.
            InitCache(true, cacheConfiguration.ConfigurationSources);
        }

        /// <summary>
        /// Represents a cache for storing application settings.
        /// </summary>
        public AppSettingsCache(IOptions<AppSettingsCacheConfigurationOptions> cacheConfigurationOptions)
            : this(cacheConfigurationOptions.Value)
        { }

        /// <summary>
        /// Creates a cache for storing application settings.
        /// </summary>
        private void CreateCache()
        {
            // create memory cache for values for this app
            MemoryCacheEntryOptionsDefault = new MemoryCacheEntryOptions().SetPriority(CacheItemPriority.NeverRemove);
            MemCache = new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions())))
            {
                DefaultCachePolicy = new CacheDefaults()
                {
                    DefaultCacheDurationSeconds = 0 // seconds in cache - 0: indefinitely
                }
            };
        }

        /// <summary>
        /// Initializes the cache based on the provided list of AppSettings cache configuration sources.
        /// </summary>
        /// <param name="isInitCall">Indicates whether the cache initialization is called for the first time.</param>
        /// <param name="cacheConfigurationSources">The list of AppSettings cache configuration sources.</param>
        /// <returns>True if the cache initialization was successful; otherwise, false.</returns>
        public bool InitCache(bool isInitCall, IList<ICacheConfigurationSource> cacheConfigurationSources)
        {
            // Fails early only when there is nothing to build from and nothing ready to use; a
            // non-empty source list is enough even without a Configuration.
            if (
                   (cacheConfigurationSources == null || !cacheConfigurationSources.Any())
                && (Configuration == null || ConfigurationHandler == null)
            )
            {
                Log.Error("{CacheType}: ConfigurationSources are not defined - and no Configuration and/or ConfigurationHandler specified.", CacheType);
                return false;
            }

            try
            {
                // When both Configuration and ConfigurationHandler are already set, the sources
                // are not read at all. Reload and the change callback then reuse the existing
                // configuration, only re-reading settings and clearing the cache.
                if (Configuration == null || ConfigurationHandler == null)
                {
                    if (cacheConfigurationSources != null)
                    {
                        // nasty: IConfigurationBuilder needs combination of yml and json (maybe environment var) files
                        IConfigurationBuilder configurationBuilder = new ConfigurationBuilder();
                        foreach (ICacheConfigurationSource cacheConfigurationSource in cacheConfigurationSources)
                        {
                            // An empty file name throws, and the catch below turns that into a
                            // logged error and a false return; the message names the application
                            // base directory when no path is given.
                            if (string.IsNullOrEmpty(cacheConfigurationSource.ConfigurationFileName))
                            {
                                throw new FileNotFoundException($"Configuration file \"{cacheConfigurationSource.ConfigurationFileName}\" not found in \"{(string.IsNullOrEmpty(cacheConfigurationSource.ConfigurationFilePath) ? AppContext.BaseDirectory : cacheConfigurationSource.ConfigurationFilePath)}\"");
                            }
                            // Evaluated once per source and used only to decide whether the
                            // .docker.env file is loaded.
                            var isDockerContainer = Convert.ToBoolean(Environment.GetEnvironmentVariable("IS_DOCKER_CONTAINER").AsNullIfEmptyString(false));
                            // load env vars before appsettings (because appsettings might contain e.g. connectionstrings which are aggregated from env vars only)
                            if (!string.IsNullOrEmpty(cacheConfigurationSource.EnvFileName))
                            {
                                var envFiles = new List<string>();
                                // Relative to the application base directory when no env path is
                                // set; a missing file only logs a warning, and its path is still
                                // passed on to the loader.
                                var envFile = Path.Combine(string.IsNullOrEmpty(cacheConfigurationSource.EnvFilePath) ? AppContext.BaseDirectory : cacheConfigurationSource.EnvFilePath, cacheConfigurationSource.EnvFileName);
                                if (!File.Exists(envFile))
                                {
                                    Serilog.Log.Warning("Environment file {EnvFile} not found", envFile);
                                }
                                envFiles.Add(envFile);
                                // add docker.env if exists and is docker container => prefer docker.env over .env
                                var envDockerFile = Path.Combine(Path.GetDirectoryName(envFile), Path.GetFileName(envFile).Replace(".env", ".docker.env"));
                                // For a file named app.env this checks app.docker.env, which is
                                // added only when IS_DOCKER_CONTAINER marks a container.
                                if (isDockerContainer && File.Exists(envDockerFile))
                                {
                                    envFiles.Add(envDockerFile);
                                }
                                // add auth.env if exists => prefer auth.env over all other .env files
                                var envAuthFile = Path.Combine(Path.GetDirectoryName(envFile), Path.GetFileName(envFile).Replace(".env", ".auth.env"));
                                // For app.env this is app.auth.env, added last whether or not the
                                // container flag is set.
                                if (File.Exists(envAuthFile))
                                {
                                    envFiles.Add(envAuthFile);
                                }
                                // Files are loaded in list order: base, then docker, then auth.
                                // This runs before Build, where AddEnvironmentVariables below
                                // reads the process environment, which is how the loaded values
                                // reach the configuration.
                                Env.LoadMulti(envFiles.ToArray()); // load env vars before appsettings (because appsettings might contain e.g. connectionstrings which are aggregated from env vars only)
                            }
                            // Uses the same base-directory fallback as the env file;
                            // ConfigurationFileType decides which provider reads it.
                            var configurationFile = Path.Combine(string.IsNullOrEmpty(cacheConfigurationSource.ConfigurationFilePath) ? AppContext.BaseDirectory : cacheConfigurationSource.ConfigurationFilePath, cacheConfigurationSource.ConfigurationFileName);
                            // Json is the default branch, so any type other than Yml is read as
                            // JSON.
                            switch (cacheConfigurationSource.ConfigurationFileType)
                            {
                                case ConfigurationSourceFileType.Yml:
                                    configurationBuilder.AddYamlFile(configurationFile, cacheConfigurationSource.IsOptional, cacheConfigurationSource.DoReloadOnChange);
                                    // A second, always optional file holds environment-specific
                                    // overrides: with ASPNETCORE_ENVIRONMENT set to Production,
                                    // /app/appsettings.yml becomes
                                    // /app/appsettings.Production.yml; only the file name changes,
                                    // not the folder. Because it is added after the base file, its
                                    // keys win.
                                    configurationBuilder.AddYamlFile(Path.Combine(Path.GetDirectoryName(configurationFile), Path.GetFileName(configurationFile).Replace(".", $".{Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")}.")), true, cacheConfigurationSource.DoReloadOnChange);
                                    break;
                                default:
                                    configurationBuilder.AddJsonFile(configurationFile, cacheConfigurationSource.IsOptional, cacheConfigurationSource.DoReloadOnChange);
                                    // Same override for JSON, e.g. appsettings.json becomes
                                    // appsettings.Development.json for Development.
                                    configurationBuilder.AddJsonFile(Path.Combine(Path.GetDirectoryName(configurationFile), Path.GetFileName(configurationFile).Replace(".", $".{Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT")}.")), true, cacheConfigurationSource.DoReloadOnChange);
                                    break;
                            }

                            // Added after this source's files, so environment variables override
                            // both file layers; with several sources, later sources override
                            // earlier ones in the same way.
                            if (cacheConfigurationSource.ApplyEnvironmentVariables)
                            {
                                configurationBuilder.AddEnvironmentVariables();
                            }
                            // Enables ${name} placeholders in values, which are resolved against
                            // other configuration entries when a value is read.
                            configurationBuilder.EnableSubstitutions("${", "}", UnresolvedVariableBehaviour.ReplaceWithEmpty);
                        }

                        // Built once after all sources are added, so one configuration covers
                        // every file and variable.
                        Configuration = configurationBuilder.Build();
                        ConfigurationHandler = new ConfigurationHandler(Configuration);
                    }
                }

                // invalidate cache to re-query all settings, this class's own ones included
                if (!isInitCall)
                {
                    Clear();
                }

                // query settings
                CacheDebugLevel = ConfigurationHandler.GetEnvironmentOrConfigurationVariable<int>("DebugLevels:AppSettingsCache");
                // Read through Get and converted like any requested setting.
                ConfigurationSource = Get<string>("configurationSource");
                // Read directly from the handler and not cached.
                DefaultSqlConnectionName = ConfigurationHandler.GetEnvironmentOrConfigurationVariable<string>("Connections:dbConnectionName_Default");
                DefaultSqlConnectionEnvOrAppSettingsKey = "connections.db.fm360.instance";

                // Only the first call registers the callback. The callback itself calls InitCache
                // with false, so reloads never stack another registration.
                if (isInitCall)
                {
                    // attach change token to reload configuration and environment variables on change
                    ChangeToken.OnChange(
                        () =>
                        {
                            // ChangeToken.OnChange calls this producer again after each firing, so
                            // the callback keeps working across any number of reloads.
                            return Configuration.GetReloadToken();
                        },
                        () =>
                        {
                            Log.Warning("{CacheType}: Configuration changed. Reloading...", CacheType);
                            // LoggingLevelSwitches is keyed by logger name, and each entry holds
                            // switches keyed by name; each switch reads
                            // Logging:Logger:{logger}:LogLevel:{switch}. For example,
                            // Logging:Logger:Api:LogLevel:Default set to "warning" parses
                            // case-insensitively to Warning, and a missing key resets the switch
                            // to Information.
                            foreach (var loggerSwitches in LoggingLevelSwitchContainer.LoggingLevelSwitches)
                            {
                                foreach (var levelSwitch in LoggingLevelSwitchContainer.LoggingLevelSwitches[loggerSwitches.Key])
                                {
                                    var oldValue = levelSwitch.Value.MinimumLevel;
                                    levelSwitch.Value.MinimumLevel = (LogEventLevel)Enum.Parse(typeof(LogEventLevel), Configuration.GetValue<string>($"Logging:Logger:{loggerSwitches.Key}:LogLevel:{levelSwitch.Key}", LogEventLevel.Information.ToString()), true);
                                    if (oldValue != levelSwitch.Value.MinimumLevel)
                                    {
                                        Log.Warning("Log level for logger {0}:{1} changed from {2} to {3}", loggerSwitches.Key, levelSwitch.Key, oldValue, levelSwitch.Value.MinimumLevel);
                                    }
                                    else
                                    {
                                        Log.Information("Log level for logger {0}:{1} remained {2}", loggerSwitches.Key, levelSwitch.Key, levelSwitch.Value.MinimumLevel);
                                    }
                                }
                            }

                            // With Configuration already set, this call skips building, clears
                            // all cached values and re-reads this class's settings, so later Gets
                            // read the new configuration.
                            InitCache(false, cacheConfigurationSources);
                        }
                    );
                }
            }
            catch (Exception ex)
            {
                // Any failure, including the empty file name above or a failed build, ends here
                // with false; nothing is rethrown.
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reloads the cache by loading the configuration sources again.
        /// </summary>
        /// <returns>True if the cache is successfully reloaded, false otherwise.</returns>
        public bool Reload()
        {
            // Passes no sources, so this succeeds only when Configuration and ConfigurationHandler
            // are set; it clears the cache and re-reads settings.
            return InitCache(false, null);
        }

        /// <summary>
        /// Reloads the AppSettings cache with the specified configuration file path, file names, environment file path, and options.
        /// </summary>
        /// <param name="configurationFilePath">The path of the configuration file.</param>
        /// <param name="configurationFileName">The name of the configuration file.</param>
        /// <param name="envFilePath">The path of the environment file.</param>
        /// <param name="envFileName">The name of the environment file.</param>
        /// <param name="doReloadOnChange">Indicates whether to reload the cache when the configuration files change.</param>
        /// <param name="applyEnvironmentVariables">Indicates whether to apply environment variables to the configuration.</param>
        /// <returns>True if the cache is successfully reloaded, otherwise false.</returns>
        public bool Reload(string configurationFilePath, string configurationFileName, string envFilePath, string envFileName, bool doReloadOnChange, bool applyEnvironmentVariables)
        {
            List<ICacheConfigurationSource> cacheConfigurationSources = new List<ICacheConfigurationSource>()
                    {
                        new CacheConfigurationSource(configurationFilePath, configurationFileName, envFilePath, envFileName, false, doReloadOnChange, applyEnvironmentVariables)
                    };

            // Builds a single non-optional source, as the matching constructor does. Dropping the
            // current Configuration makes InitCache build from it; the handler stays until the
            // new one is built.
            Configuration = null;
            return InitCache(false, cacheConfigurationSources);
        }

        public virtual Task<T> GetAsync<T>(string key)
        {
            return Task.FromResult(Get<T>(key));
        }

        public async Task<T> GetOrAddAsync<T>(string key, Func<Task<T>> valueFactoryTask)
        {
            return await GetOrAddAsync(key, valueFactoryTask, MemoryCacheEntryOptionsDefault);
        }

        public async Task<T> GetOrAddAsync<T>(string key, Func<Task<T>> valueFactoryTask, MemoryCacheEntryOptions cacheEntyOptions)
        {
            try
            {
                T entry = await MemCache.GetOrAddAsync(key, valueFactoryTask, cacheEntyOptions);
                if (CacheDebugLevel > 0)
                {
                    if (Log.IsEnabled(LogEventLevel.Information) || Log.IsEnabled(LogEventLevel.Debug))
                    {
                        Log.Information("{CacheType} Key: {AppSettingsCacheKey} -> {AppSettingsCacheAction}{AppSettingsCacheDetail}", CacheType, key, entry != null ? "HIT" : "MISS & SET", GenerateLogDetail(key, entry));
                    }
                }

                return entry;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: RemoteCache: \"{CacheKey}\" failed", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, key);

                // remove in cache to get value from db next time again
                MemCache.Remove(key);
                // Removing the key first means the next call for it runs the factory again; the
                // exception still reaches the caller.
                throw;
            }
        }

        /// <summary>
        /// The factory below runs once per key until Remove or Clear; a key that is not found is
        /// cached too, as default(T).
        /// </summary>
        public virtual T Get<T>(string key)
        {
            return GetOrAdd(key, () =>
            {
                // A lookup error is thrown from here through the factory to GetOrAdd, which
                // removes the key and rethrows.
                var res = GetSerializedValue<T>(key);
                if (res.IsSuccess)
                {
                    if (CacheDebugLevel > 0)
                    {
                        if (Log.IsEnabled(LogEventLevel.Information) || Log.IsEnabled(LogEventLevel.Debug))
                        {
                            // A 70-character value is logged as its first 50 characters followed
                            // by "..."; the value appears only when CacheDebugLevel is above 1 or
                            // Debug logging is on.
                            Log.Information("{CacheType}: \"{CacheKey}\"{CacheDetail}", CacheType, key, CacheDebugLevel > 1 || Log.IsEnabled(LogEventLevel.Debug) ? ": \"" + (res.ValueSerialized.Length > 50 ? res.ValueSerialized.Substring(0, 50) + "..." : res.ValueSerialized) + "\"" : string.Empty);
                        }
                    }

                    // The base GetSerializedValue never sets IsDeserialized, so its results are
                    // always converted here; a subclass override can set it to return a value it
                    // has already converted.
                    if (!res.IsDeserialized)
                    {
                        DeserializeValue<T>(key, res.ValueSerialized, res);
                    }

                    // After a failed conversion, DeserializeValue leaves default(T), which is
                    // returned and cached.
                    return res.ValueDeserialized;
                }
                else
                {
                    Log.Error("{CacheType}: \"{CacheKey}\" -> n.a.", CacheType, key);
                    // Here default(T) is 0 for int and null for string or nullable types.
                    return default;
                }
            }
            );
        }

        /// <summary>
        /// Retrieves the value associated with the specified key from the cache. If the value is not found in the cache, the provided value factory is used to generate the value and add it to the cache.
        /// </summary>
        /// <typeparam name="T">The type of the value to be retrieved.</typeparam>
        /// <param name="key">The key used to identify the value in the cache.</param>
        /// <param name="valueFactory">The factory function used to generate the value if it is not found in the cache.</param>
        /// <returns>The value associated with the specified key, or the generated value if it is not found in the cache.</returns>

        public T GetOrAdd<T>(string key, Func<T> valueFactory)
        {
            // Uses MemoryCacheEntryOptionsDefault, so entries are never evicted.
            return GetOrAdd(key, valueFactory, MemoryCacheEntryOptionsDefault);
        }

        /// <summary>
        /// Retrieves the value associated with the specified key from memory cache. If the value is not found, it is added to the cache using the specified value factory and cache entry options.
        /// </summary>
        /// <typeparam name="T">The type of the value to be retrieved from the cache.</typeparam>
        /// <param name="key">The key used to identify the value in the cache.</param>
        /// <param name="valueFactory">The factory function used to generate the value if it is not found in the cache.</param>
        /// <param name="cacheEntyOptions">The options for the cache entry.</param>
        /// <returns>The value associated with the specified key.</returns>
        /// <remarks>
        /// This method is thread-safe and guarantees that the value factory is called only once for each unique key.
        /// </remarks>
        public T GetOrAdd<T>(string key, Func<T> valueFactory, MemoryCacheEntryOptions cacheEntyOptions)
        {
            try
            {
                T entry = MemCache.GetOrAdd(key, valueFactory, cacheEntyOptions);
                if (CacheDebugLevel > 0)
                {
                    if (Log.IsEnabled(LogEventLevel.Information) || Log.IsEnabled(LogEventLevel.Debug))
                    {
                        Log.Information("{CacheType} Key: {AppSettingsCacheKey} -> {AppSettingsCacheAction}{AppSettingsCacheDetail}", CacheType, key, entry != null ? "HIT" : "MISS & SET", GenerateLogDetail(key, entry));
                    }
                }

                return entry;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: RemoteCache: \"{CacheKey}\" failed", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, key);

                // remove in cache to get value from db next time again
                MemCache.Remove(key);
                // Same removal and rethrow as the async overload, so a failed factory is retried
                // on the next request.
                throw;
            }
        }

        /// <summary>
        /// Sets a value in the cache with the specified key.
        /// </summary>
        /// <typeparam name="T">The type of the value to be stored in the cache.</typeparam>
        /// <param name="key">The key used to identify the value in the cache.</param>
        /// <param name="value">The value to be stored in the cache.</param>
        /// <returns>The value that was stored in the cache.</returns>
        public T Set<T>(string key, T value)
        {
            // An existing entry for the key is removed first, so the given value replaces it.
            Remove(key);
            return GetOrAdd(key, () => value);
        }

        /// <summary>
        /// Retrieves the serialized value from the AppSettings cache.
        /// </summary>
        /// <typeparam name="T">The type of the value being retrieved.</typeparam>
        /// <param name="key">The key used to identify the value in the cache.</param>
        /// <returns>A <see cref="GetValueResult{T}"/> object containing the retrieved value.</returns>
        protected virtual GetValueResult<T> GetSerializedValue<T>(string key)
        {
            GetValueResult<T> result = new();

            try
            {
                // A non-zero ErrorCode counts as failure even if IsSuccess is set, and becomes an
                // exception carrying its message, code and stack trace.
                var varResult = ConfigurationHandler.GetEnvironmentOrConfigurationVariableResultString(key, 1);
                if (varResult.ErrorCode != 0)
                {
                    throw new Exception($"{varResult.ErrorMessage} ({varResult.ErrorCode})\n{varResult.ErrorStackTrace}");
                }

                // When the key is not found and there is no error, execution falls through to the
                // warning below and the result comes back with IsSuccess false.
                if (varResult.IsSuccess)
                {
                    result.IsSuccess = varResult.IsSuccess;
                    result.ValueSerialized = varResult.ResultString;
                    return result;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: {ExMesg}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                // Rethrown after logging, so the caller's GetOrAdd catch also logs and drops the
                // key.
                throw;
            }

            // Convert.ToString on a generic default goes through the object overload: for
            // reference types null becomes an empty string and the marker text is logged, while
            // for int it logs "0".
            Log.Warning("{CacheType}: LOC: \"{CacheKey}\": {Value}", CacheType, key, Convert.ToString(default(T)) != string.Empty ? Convert.ToString(default(T)) : "--- XXX ---");
            return result;
        }

        /// <summary>
        /// Chooses the conversion by comparing typeof(T) against a fixed list of types, in order.
        /// Scalar types turn a null or empty string into default(T), while lists, dictionaries and
        /// char[] parse the string as JSON, e.g. "[1,2]" for List&lt;int&gt;.
        /// </summary>
        protected GetValueResult<T> DeserializeValue<T>(string key, string value, GetValueResult<T> result)
        {
            try
            {
                result.ValueType = typeof(T);
                // Convert.ChangeType cannot target Nullable<>, so the nullable branches convert to
                // the underlying type: "42" for int? becomes int 42, then is cast back to int?.
                // Booleans first go through ConversionFx.StringToBoolean. Any other type falls to
                // the last branch, where a string is returned as it is.
                if (result.ValueType == typeof(int)) { result.ValueTypeName = "int32"; result.ValueDeserialized = string.IsNullOrEmpty(value) ? default : (T)Convert.ChangeType(value, typeof(T)); }
                else if (result.ValueType == typeof(int?)) { result.ValueTypeName = "int32"; result.IsNullable = true; var underlyingType = Nullable.GetUnderlyingType(result.ValueType) ?? result.ValueType; result.ValueDeserialized = string.IsNullOrEmpty(value) ? default : (T)Convert.ChangeType(value, underlyingType); }
                else if (result.ValueType == typeof(long)) { result.ValueTypeName = "int64"; result.ValueDeserialized = string.IsNullOrEmpty(value) ? default : (T)Convert.ChangeType(value, typeof(T)); }
                else if (result.ValueType == typeof(long?)) { result.ValueTypeName = "int64"; result.IsNullable = true; var underlyingType = Nullable.GetUnderlyingType(result.ValueType) ?? result.ValueType; result.ValueDeserialized = string.IsNullOrEmpty(value) ? default : (T)Convert.ChangeType(value, underlyingType); }
                else if (result.ValueType == typeof(bool)) { result.ValueTypeName = "bool"; result.ValueDeserialized = string.IsNullOrEmpty(value) ? default : (T)Convert.ChangeType(ConversionFx.StringToBoolean(value), typeof(T)); }
                else if (result.ValueType == typeof(bool?)) { result.ValueTypeName = "bool"; result.IsNullable = true; var underlyingType = Nullable.GetUnderlyingType(result.ValueType) ?? result.ValueType; result.ValueDeserialized = string.IsNullOrEmpty(value) ? default : (T)Convert.ChangeType(ConversionFx.StringToBoolean(value), underlyingType); }
                else if (result.ValueType == typeof(char[])) { result.CollectionTypeName = "array"; result.ValueTypeName = "string"; result.ValueDeserialized = JsonConvert.DeserializeObject<T>(value); }
                else if (result.ValueType.IsGenericType && result.ValueType.GetGenericTypeDefinition() == typeof(List<>)) { result.CollectionTypeName = "list"; result.ValueDeserialized = JsonConvert.DeserializeObject<T>(value); }
                else if (result.ValueType.IsGenericType && result.ValueType.GetGenericTypeDefinition() == typeof(Dictionary<,>)) { result.CollectionTypeName = "dict"; result.ValueDeserialized = JsonConvert.DeserializeObject<T>(value); }
                else { result.ValueTypeName = "string"; result.ValueDeserialized = string.IsNullOrEmpty(value) ? default : (T)Convert.ChangeType(value, typeof(T)); }

                // Set only when no branch threw.
                result.IsDeserialized = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "AppSettingsCache: Could not deserialize type {Type} on getting key {Key}", result.ValueType, key);

                // A failed conversion leaves default(T) with IsDeserialized false; the exception
                // is logged, not rethrown.
                result.ValueDeserialized = default;
            }

            return result;
        }

        public string GetDefaultConnectionString()
        {
            return GetConnectionString(DefaultSqlConnectionEnvOrAppSettingsKey);
        }

        public string GetConnectionString(string envOrKeyOrConnectionStringName, string fallbackConnectionStringName = null)
        {
            // Null or empty names fall back to the fixed default key, so from here on the name is
            // never null.
            if (string.IsNullOrEmpty(envOrKeyOrConnectionStringName))
            {
                envOrKeyOrConnectionStringName = DefaultSqlConnectionEnvOrAppSettingsKey;
            }
            // The cache key is the name with a prefix, e.g. "connectionString_Main". The matching
            // below ignores case but the key keeps the caller's casing, so "main" and "Main" are
            // cached as separate entries holding the same string.
            return GetOrAdd("connectionString_" + (envOrKeyOrConnectionStringName ?? fallbackConnectionStringName), () =>
            {
                // test for requesting default connection
                var isDefaultConnection = envOrKeyOrConnectionStringName.Equals(DefaultSqlConnectionName, StringComparison.OrdinalIgnoreCase);
                var isDefaultConnectionEnvOrAppSettingsKey = envOrKeyOrConnectionStringName.Equals(DefaultSqlConnectionEnvOrAppSettingsKey, StringComparison.OrdinalIgnoreCase);
                // Requests for either DefaultSqlConnectionName or the fixed default key resolve
                // through the fixed key with DefaultSqlConnectionName as fallback. Both therefore
                // return the same string under different cache keys.
                if (!isDefaultConnection && !isDefaultConnectionEnvOrAppSettingsKey)
                {
                    return ConfigurationHandler.GetEnvironmentOrConfigurationConnectionString(envOrKeyOrConnectionStringName, fallbackConnectionStringName);
                }
                else
                {
                    return ConfigurationHandler.GetEnvironmentOrConfigurationConnectionString(DefaultSqlConnectionEnvOrAppSettingsKey, DefaultSqlConnectionName);
                }
            });
        }


        public ConnectionStringSettings GetDefaultConnectionStringSettings()
        {
            // Passes the configured default name, which GetConnectionString maps to the default
            // connection.
            return GetConnectionStringSettings(DefaultSqlConnectionName);
        }

        public ConnectionStringSettings GetConnectionStringSettings(string envOrKeyOrConnectionStringName, string fallbackConnectionStringName = null)
        {
            // The settings are cached apart from the string, under "connectionStringSettings_"
            // plus the name; the string lookup inside keeps its own entry.
            return GetOrAdd("connectionStringSettings_" + (envOrKeyOrConnectionStringName ?? fallbackConnectionStringName), () =>
            {
                var s = GetConnectionString(envOrKeyOrConnectionStringName, fallbackConnectionStringName);
                if (!string.IsNullOrEmpty(s))
                {
                    // The settings object takes the requested name, not the name of the connection
                    // that supplied the string.
                    return new ConnectionStringSettings(envOrKeyOrConnectionStringName, s);
                }
                else
                {
                    // Reached when no string was found; the handler then looks up settings by the
                    // fallback name alone.
                    return ConfigurationHandler.GetConnnectionStringSettingsByConnectionStringName(fallbackConnectionStringName);
                }
            });
        }

        public string GetConnectionProvider(string connectionName, string envOrKeyOrConnectionStringName, string fallbackConnectionStringName = null)
        {
            // Both overloads share the key "connectionString_{connectionName}_dbProvider".
            // Whichever runs first for a connection name fixes the cached provider, and later
            // calls to either overload return it without looking at their other arguments.
            return GetOrAdd("connectionString_" + connectionName + "_dbProvider", () =>
            {
                var sqlConnectionString = GetConnectionString(envOrKeyOrConnectionStringName, fallbackConnectionStringName);
                if (!string.IsNullOrEmpty(sqlConnectionString))
                {
                    // The provider is derived from the connection string text itself; an empty
                    // string or a null result from the parser gives null.
                    ConnectionStringProperties connectionStringProperties = Connection.ExtractPropertiesFromConnectionString(connectionName, null, sqlConnectionString);
                    if (connectionStringProperties != null)
                    {
                        return connectionStringProperties.ProviderName;
                    }
                }

                return null;
            });
        }


        public string GetConnectionProvider(string connectionName, string sqlConnectionString)
        {
            return GetOrAdd("connectionString_" + connectionName + "_dbProvider", () =>
            {
                if (!string.IsNullOrEmpty(sqlConnectionString))
                {
                    ConnectionStringProperties connectionStringProperties = Connection.ExtractPropertiesFromConnectionString(connectionName, null, sqlConnectionString);
                    if (connectionStringProperties != null)
                    {
                        return connectionStringProperties.ProviderName;
                    }
                }

                return null;
            });
        }

        /// <summary>
        /// Removes the value with the specified key from the cache.
        /// </summary>
        /// <param name="key">The key of the value to be removed from the cache.</param>
        public void Remove(string key)
        {
            // Removes only the given key; derived entries such as a connection's settings or
            // provider stay cached.
            MemCache.Remove(key);
        }

        /// <summary>
        /// Clears the memory cache by reinitializing the memory cache instance.
        /// </summary>
        public void Clear()
        {
            // invalidate memory cache by initializing a new memory cache instance
            MemCache.CacheProvider.Dispose();
            // A new provider and service replace the disposed ones, dropping every entry at once.
            MemoryCacheProvider memoryCacheProvider = new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()));
            MemCache = new CachingService(memoryCacheProvider);
        }

        /// <summary>
        /// Generates a log detail for the specified key and value.
        /// </summary>
        /// <typeparam name="T">The type of the value.</typeparam>
        /// <param name="key">The key.</param>
        /// <param name="val">The value.</param>
        /// <returns>The generated log detail.</returns>
        private string GenerateLogDetail<T>(string key, T val)
        {
            try
            {
                // && binds before ||, so details appear when CacheDebugLevel is above 1, or when
                // it is at least 1 and Debug logging is on.
                if (CacheDebugLevel > 1 || CacheDebugLevel > 0 && Log.IsEnabled(LogEventLevel.Debug))
                {
                    if (val is System.Collections.ICollection)
                    {
                        var t = val.GetType();
                        var typeName = t.Name;

                        // Generic type names carry an arity suffix. List<string> is named List`1
                        // and becomes "List<1>", while Dictionary<string,int> is Dictionary`2 and
                        // becomes "Dictionary<<2>>", because both bracket runs repeat once per
                        // type argument.
                        var match = Regex.Match(t.Name, @"(^.+)`(\d+)", RegexOptions.None);
                        if (match.Success)
                        {
                            int numArgs = Convert.ToInt32(match.Groups[2].Value);
                            typeName = match.Groups[1].Value + new String('<', numArgs) + numArgs.ToString() + new String('>', numArgs);
                        }

                        // Produces text such as " => List<1> (3 items)".
                        return string.Format(" => {0} ({1} items)", typeName, ((System.Collections.ICollection)val).Count);
                    }
                    else
                    {
                        return " => " + Convert.ToString(val);
                    }
                }
                else
                {
                    return string.Empty;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error in {Class}::{Method}: GenerateLogDetail failed for AppSettingsKey {AppSettingsKey}", MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, key);

                // Errors here are logged and swallowed, so a problem building log text never fails
                // a cache read.
                return string.Empty;
            }
        }
    }
}
