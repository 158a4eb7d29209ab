/*
 * One test per job of AppSettingsCache, each on settings files written into a temporary folder
 * whose name holds ".env", then the rules and error paths those jobs rest on. Tests set process
 * environment variables and the global Serilog logger, so none run in parallel.
 */
using ConfigurationBridge.Configuration.Intermediaries;
using ConfigurationSubstitution;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using syntax.Logging;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace syntax.Cache.AppSettings.Tests;

/// <summary>
/// Serves as both the test class and a Serilog sink, so that tests can assert on what
/// AppSettingsCache logs. xUnit builds a new instance for each test, and the constructor points the
/// global logger at that instance. Each test writes its settings files into the instance's own
/// folder through Write or Create, then builds a cache and checks its values and the captured
/// messages. Dispose then removes every listed environment variable and the folder, so nothing
/// carries over to the next test.
/// </summary>
public sealed class AppSettingsCacheTests : IDisposable, ILogEventSink
{
    /// <summary>
    /// The dots in the folder name mean every path given to AppSettingsCache has dots before the
    /// file name, which OverrideFile_InAFolderWithADot_Wins relies on.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("settings.env.").FullName;
    /// <summary>
    /// Filled by Emit and read by Logged under a lock, because the reload-on-change test can log
    /// from another thread.
    /// </summary>
    private readonly List<string> messages = [];
    /// <summary>
    /// Environment variables belong to the whole process, so each one a test may set is listed here
    /// for Dispose to remove.
    /// </summary>
    private static readonly string[] Variables = ["ASC_E1", "ASC_E2", "ASC_E3", "ASC_PORT", "IS_DOCKER_CONTAINER", "ASPNETCORE_ENVIRONMENT"];

    public AppSettingsCacheTests()
    {
        // Only events at Information or above reach messages, so each Logged assertion needs the
        // cache to log at that level.
        Log.Logger = new LoggerConfiguration().MinimumLevel.Information().WriteTo.Sink(this).CreateLogger();
    }

    void ILogEventSink.Emit(LogEvent logEvent)
    {
        lock (messages)
        {
            // Serilog renders string property values in quotes, so they are stripped here;
            // "missing.env not found" then matches a file name that was rendered as "missing.env".
            messages.Add(logEvent.RenderMessage().Replace("\"", ""));
        }
    }

    public void Dispose()
    {
        foreach (var variable in Variables)
        {
            // Setting a variable to null deletes it from the process environment.
            Environment.SetEnvironmentVariable(variable, null);
        }
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Overwrites any file of that name already written in this test.
    /// </summary>
    private void Write(string name, string text) => File.WriteAllText(Path.Combine(dir, name), text);

    /// <summary>
    /// Matches a substring of any message captured since the constructor or the last
    /// messages.Clear().
    /// </summary>
    private bool Logged(string text)
    {
        lock (messages)
        {
            return messages.Any(m => m.Contains(text));
        }
    }

    /// <summary>
    /// Always rewrites appsettings.json and uses the test folder both for the settings and for the
    /// env file.
    /// </summary>
    private AppSettingsCache Create(string json, string envFileName = null, bool doReloadOnChange = false, bool applyEnvironmentVariables = true)
    {
        Write("appsettings.json", json);
        return new AppSettingsCache(dir, "appsettings.json", dir, envFileName, doReloadOnChange, applyEnvironmentVariables);
    }

    /// <summary>
    /// The file type is left at the source's default, which stays Json even for a .yaml name, as
    /// Get_ReadsYamlByNameOrByTypeSetAfterwards shows.
    /// </summary>
    private CacheConfigurationSource Source(string name) => new(dir, name, null, null, false, false, false);

    [Fact]
    public void Get_ConvertsJsonValuesAndKeepsThemCached()
    {
        // "yes" converts to true, empty strings become null for int? and bool?, and "abc" cannot
        // become an int.
        var cache = Create("""
            {"s":"text","i":42,"l":"9000000000","b":"yes","ni":"","nb":"","bad":"abc",
             "list":"[1,2,3]","dict":"{\"a\":1}","chars":"[\"a\",\"b\"]"}
            """);

        Assert.Equal("text", cache.Get<string>("s"));
        Assert.Equal(42, cache.Get<int>("i"));
        Assert.Equal(9000000000L, cache.Get<long>("l"));
        Assert.True(cache.Get<bool>("b"));
        Assert.Null(cache.Get<int?>("ni"));
        Assert.Null(cache.Get<bool?>("nb"));
        Assert.Equal([1, 2, 3], cache.Get<List<int>>("list"));
        Assert.Equal(1, cache.Get<Dictionary<string, int>>("dict")["a"]);
        Assert.Equal(['a', 'b'], cache.Get<char[]>("chars"));
        // A missing key and an unconvertible value both give default(int), 0, without throwing;
        // only the log line tells them apart.
        Assert.Equal(0, cache.Get<int>("missing"));
        Assert.Equal(0, cache.Get<int>("bad"));
        Assert.True(Logged("Could not deserialize"));

        // The first Get cached "text", so writing to Configuration changes nothing until Remove
        // drops that key or Clear drops every key.
        cache.Configuration["s"] = "changed";
        Assert.Equal("text", cache.Get<string>("s"));
        cache.Remove("s");
        Assert.Equal("changed", cache.Get<string>("s"));
        cache.Configuration["s"] = "again";
        cache.Clear();
        Assert.Equal("again", cache.Get<string>("s"));
    }

    [Fact]
    public async Task GetAsync_ReturnsTheConvertedValue()
    {
        var cache = Create("""{"Answer":"42"}""");

        Assert.Equal(42, await cache.GetAsync<int>("Answer"));
        Assert.Equal(0, await cache.GetAsync<int>("missing"));
    }

    [Fact]
    public void Get_ReadsYamlByNameOrByTypeSetAfterwards()
    {
        Write("settings.yml", "n:\n  i: 7\n");
        Write("other.yaml", "s: yaml\n");
        var source = Source("other.yaml");
        // Building the source for a .yaml name does not make it YAML; only setting
        // ConfigurationFileType to Yml afterwards lets it parse.
        Assert.Equal(ConfigurationSourceFileType.Json, source.ConfigurationFileType);
        source.ConfigurationFileType = ConfigurationSourceFileType.Yml;

        // "n:i" uses the configuration's ':' separator to reach the nested key i under n.
        Assert.Equal(7, new AppSettingsCache(dir, "settings.yml", null, null, false, false).Get<int>("n:i"));
        Assert.Equal("yaml", new AppSettingsCache([source]).Get<string>("s"));
    }

    [Fact]
    public void EnvFiles_AreLoadedInOrderAndOverrideTheFile()
    {
        // With IS_DOCKER_CONTAINER set, app.docker.env overrides app.env and app.auth.env
        // overrides both, so ASC_E1 ends as base, ASC_E2 as docker and ASC_E3 as auth.
        Write("app.env", "ASC_E1=base\nASC_E2=base\nASC_E3=base\n");
        Write("app.docker.env", "ASC_E2=docker\nASC_E3=docker\n");
        Write("app.auth.env", "ASC_E3=auth\n");
        Environment.SetEnvironmentVariable("IS_DOCKER_CONTAINER", "true");
        var cache = Create("""{"ASC_E1":"file"}""", "app.env");

        Assert.Equal("base", cache.Configuration["ASC_E1"]);
        Assert.Equal("docker", cache.Get<string>("ASC_E2"));
        Assert.Equal("auth", cache.Get<string>("ASC_E3"));

        Environment.SetEnvironmentVariable("IS_DOCKER_CONTAINER", null);
        // With applyEnvironmentVariables false, Configuration keeps the JSON value while Get still
        // returns the env file values. Without the docker flag, app.docker.env plays no part, yet
        // app.auth.env still wins for ASC_E3.
        cache = Create("""{"ASC_E1":"file"}""", "app.env", applyEnvironmentVariables: false);
        Assert.Equal("file", cache.Configuration["ASC_E1"]);
        Assert.Equal("base", cache.Get<string>("ASC_E2"));
        Assert.Equal("auth", cache.Get<string>("ASC_E3"));

        // A missing env file only logs a message, and the JSON values are still read.
        Assert.Equal("file", Create("""{"s":"file"}""", "missing.env").Get<string>("s"));
        Assert.True(Logged("missing.env not found"));
    }

    [Fact]
    public void OverrideFile_InAFolderWithADot_Wins()
    {
        // The Production files are merged key by key over their base files: x comes from the
        // override, and y, which it lacks, keeps the base value.
        Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "Production");
        Write("appsettings.Production.json", """{"x":"prod"}""");
        Write("settings.yml", "x: base\ny: base\n");
        Write("settings.Production.yml", "x: prod\n");

        var cache = Create("""{"x":"base","y":"base"}""");
        Assert.Equal("prod", cache.Get<string>("x"));
        Assert.Equal("base", cache.Get<string>("y"));
        cache = new AppSettingsCache(dir, "settings.yml", null, null, false, false);
        Assert.Equal("prod", cache.Get<string>("x"));
        Assert.Equal("base", cache.Get<string>("y"));
    }

    [Fact]
    public void Placeholders_AreResolvedFromEntriesAndEnvironment()
    {
        Write(".env", "ASC_PORT=5432\n");
        // Placeholders resolve from JSON entries (host is db) and from the env file (ASC_PORT is
        // 5432), and one with no entry becomes empty, which gives db:5432/.
        var cache = Create("""{"host":"db","url":"${host}:${ASC_PORT}/${missing}"}""", ".env");

        Assert.Equal("db:5432/", cache.Get<string>("url"));
    }

    [Fact]
    public void LaterSources_OverrideEarlierOnes()
    {
        Write("a.json", """{"x":"a","y":"a","u":"${x}"}""");
        Write("b.json", """{"x":"b"}""");
        // Keys from b.json replace those from a.json, and ${x} inside a.json resolves against the
        // merged value b, not a's own a.
        var cache = new AppSettingsCache([Source("a.json"), Source("b.json")]);

        Assert.Equal("b", cache.Get<string>("x"));
        Assert.Equal("a", cache.Get<string>("y"));
        Assert.Equal("b", cache.Get<string>("u"));
    }

    [Fact]
    public void Constructors_UseAReadyConfigurationOrBuildTheSources()
    {
        Write("appsettings.json", """{"x":"file"}""");
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["x"] = "memory" }).Build();
        var handler = new ConfigurationHandler(configuration);

        // A ready configuration with a handler is used as given. With a handler in the options the
        // sources are ignored, but without one the sources are built and the file wins.
        Assert.Equal("memory", new AppSettingsCache(configuration, handler).Get<string>("x"));
        Assert.Equal("memory", new AppSettingsCache(new AppSettingsCacheConfigurationOptions() { Configuration = configuration, ConfigurationHandler = handler, ConfigurationSources = [Source("appsettings.json")] }).Get<string>("x"));
        Assert.Equal("file", new AppSettingsCache(new AppSettingsCacheConfigurationOptions() { Configuration = configuration, ConfigurationSources = [Source("appsettings.json")] }).Get<string>("x"));
        Assert.Equal("file", new AppSettingsCache(Options.Create(new AppSettingsCacheConfigurationOptions() { ConfigurationSources = [Source("appsettings.json")] })).Get<string>("x"));
    }

    [Fact]
    public void InitCache_ErrorPaths_ReturnFalse()
    {
        Write("appsettings.json", """{"x":"file"}""");
        // An empty file name gives a cache with nothing loaded. After that, Reload() and a Reload
        // on a missing file return false, and only a Reload naming an existing file succeeds.
        var cache = new AppSettingsCache(dir, "", null, null, false, false);

        Assert.False(cache.InitCache(false, [Source("")]));
        Assert.False(cache.InitCache(false, null));
        Assert.True(Logged("ConfigurationSources are not defined"));
        Assert.False(cache.Reload());
        Assert.False(cache.Reload(dir, "missing.json", null, null, false, false));
        Assert.True(cache.Reload(dir, "appsettings.json", null, null, false, false));
        Assert.Equal("file", cache.Get<string>("x"));
    }

    [Fact]
    public void Get_LookupError_IsRethrownAndNotCached()
    {
        // With UnresolvedVariableBehaviour.Throw, the KeyNotFoundException from the provider
        // escapes Get. The failed key is not cached, so once missing exists the next Get returns
        // found.
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["x"] = "${missing}" }).EnableSubstitutions("${", "}", UnresolvedVariableBehaviour.Throw).Build();
        var cache = new AppSettingsCache(configuration, new ConfigurationHandler(configuration));

        Assert.ThrowsAny<Exception>(() => cache.Get<string>("x"));
        configuration["missing"] = "found";
        Assert.Equal("found", cache.Get<string>("x"));
    }

    [Fact]
    public async Task GetOrAdd_Set_Remove_Clear()
    {
        var cache = Create("{}");

        // The factory runs only when the key is absent: the second call returns the cached 1, not
        // 2. Set replaces the value and returns it, while Remove and Clear make the next call run
        // its factory again.
        Assert.Equal(1, cache.GetOrAdd("k", () => 1));
        Assert.Equal(1, cache.GetOrAdd("k", () => 2, new MemoryCacheEntryOptions()));
        Assert.Equal(3, cache.Set("k", 3));
        Assert.Equal(3, cache.GetOrAdd("k", () => 1));
        cache.Remove("k");
        Assert.Equal(1, cache.GetOrAdd("k", () => 1));
        cache.Clear();
        Assert.Equal(4, cache.GetOrAdd("k", () => 4));
        Assert.Equal(5, await cache.GetOrAddAsync("a", () => Task.FromResult(5)));
        Assert.Equal(5, await cache.GetOrAddAsync("a", () => Task.FromResult(6), new MemoryCacheEntryOptions()));
    }

    [Fact]
    public async Task GetOrAdd_ThrowingFactory_RemovesTheKeyAndRethrows()
    {
        var cache = Create("{}");

        // A throwing factory leaves no entry behind, so the next call for the same key runs its
        // own factory.
        Assert.Throws<InvalidOperationException>(() => cache.GetOrAdd<int>("k", () => throw new InvalidOperationException()));
        Assert.Equal(1, cache.GetOrAdd("k", () => 1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => cache.GetOrAddAsync<int>("a", () => throw new InvalidOperationException()));
        Assert.Equal(2, await cache.GetOrAddAsync("a", () => Task.FromResult(2)));
    }

    [Fact]
    public void Reload_ReReadsSettingsAndDropsCachedValues()
    {
        Write("other.json", """{"o":"other"}""");
        // Values written through Configuration outlive Reload(), so ConfigurationSource becomes
        // two, CacheDebugLevel goes back from 5 to the 0 in DebugLevels, and the cached 1 is
        // dropped.
        var cache = Create("""{"configurationSource":"one","DebugLevels":{"AppSettingsCache":"0"},"x":"1"}""");
        Assert.Equal("1", cache.Get<string>("x"));
        cache.Configuration["configurationSource"] = "two";
        cache.Configuration["x"] = "2";
        cache.CacheDebugLevel = 5;

        Assert.True(cache.Reload());
        Assert.Equal("two", cache.ConfigurationSource);
        Assert.Equal(0, cache.CacheDebugLevel);
        Assert.Equal("2", cache.Get<string>("x"));

        cache.Configuration["configurationSource"] = "three";
        // Reloading from other.json replaces the earlier settings, and other.json has no
        // configurationSource, so ConfigurationSource becomes null.
        Assert.True(cache.Reload(dir, "other.json", null, null, false, false));
        Assert.Null(cache.ConfigurationSource);
        Assert.Equal("other", cache.Get<string>("o"));
    }

    [Fact]
    public void ChangedFile_DropsCachedValuesAndSetsLevelSwitches()
    {
        // After the change names only Default as warning for logger Test, Default moves to Warning
        // while Other, which the file does not name, moves from Error to Information.
        var switches = new Dictionary<string, LoggingLevelSwitch> { ["Default"] = new(LogEventLevel.Debug), ["Other"] = new(LogEventLevel.Error) };
        LoggingLevelSwitchContainer.LoggingLevelSwitches["Test"] = switches;
        var cache = Create("""{"x":"1"}""", doReloadOnChange: true);
        Assert.Equal("1", cache.Get<string>("x"));

        Write("appsettings.json", """{"x":"2","Logging":{"Logger":{"Test":{"LogLevel":{"Default":"warning"}}}}}""");
        // Polls up to 100 times at 100 ms, about ten seconds, for the file watcher to fire.
        for (var i = 0; i < 100 && cache.Get<string>("x") != "2"; i++)
        {
            Thread.Sleep(100);
        }

        Assert.Equal("2", cache.Get<string>("x"));
        Assert.Equal(LogEventLevel.Warning, switches["Default"].MinimumLevel);
        Assert.Equal(LogEventLevel.Information, switches["Other"].MinimumLevel);
    }

    [Fact]
    public void Connections_ResolveByNameFallbackAndDefault()
    {
        // The name is tried first, then the fallback, and then null. The default follows
        // Connections:dbConnectionName_Default to Main, and "main" finds Main because
        // configuration keys ignore case.
        var cache = Create("""
            {"Connections":{"dbConnectionName_Default":"Main"},
             "ConnectionStrings":{"Main":"Server=main;ProviderName=Npgsql","Other":"Server=other;Provider=SqlClient"}}
            """);

        Assert.Equal("Server=other;Provider=SqlClient", cache.GetConnectionString("Other"));
        Assert.Equal("Server=other;Provider=SqlClient", cache.GetConnectionString("Nope", "Other"));
        Assert.Null(cache.GetConnectionString("None"));
        Assert.Equal("Server=main;ProviderName=Npgsql", cache.GetDefaultConnectionString());
        Assert.Equal("Server=main;ProviderName=Npgsql", cache.GetConnectionString("main"));
        Assert.Equal("Other", cache.GetConnectionStringSettings("Other").Name);
        Assert.Null(cache.GetConnectionStringSettings("None"));
        var settings = cache.GetDefaultConnectionStringSettings();
        Assert.Equal(("Main", "Server=main;ProviderName=Npgsql"), (settings.Name, settings.ConnectionString));

        // The provider comes from the stored string's Provider keyword. For Other it stays
        // SqlClient even when a string naming Changed is passed, an unknown name takes
        // ProviderName from the string, and text that is not keyword=value pairs gives null.
        Assert.Equal("SqlClient", cache.GetConnectionProvider("Other", "Other", null));
        Assert.Equal("SqlClient", cache.GetConnectionProvider("Other", "Server=x;ProviderName=Changed"));
        Assert.Equal("Direct", cache.GetConnectionProvider("X", "Server=x;ProviderName=Direct"));
        Assert.Null(cache.GetConnectionProvider("Bad", "not a connection string"));

        // The top-level instance entry takes precedence over both the default connection and the
        // named Main connection.
        cache = Create("""{"connections.db.fm360.instance":"Server=instance","Connections":{"dbConnectionName_Default":"Main"}}""");
        Assert.Equal("Server=instance", cache.GetDefaultConnectionString());
        Assert.Equal("Server=instance", cache.GetConnectionString("Main"));
    }

    [Fact]
    public void Lookups_AreLoggedByCacheDebugLevel()
    {
        // Level 2 logs the converted value with its item count, level 1 logs only the HIT line
        // without the => part, and level 0 logs no lookup at all.
        var cache = Create("""{"DebugLevels":{"AppSettingsCache":"2"},"list":"[\"a\",\"b\",\"c\"]"}""");
        Assert.Equal(2, cache.CacheDebugLevel);

        cache.Get<List<string>>("list");
        Assert.True(Logged("List<1> (3 items)"));

        cache.CacheDebugLevel = 1;
        messages.Clear();
        cache.Get<List<string>>("list");
        Assert.True(Logged("Key: list -> HIT"));
        Assert.False(Logged("=>"));

        cache.CacheDebugLevel = 0;
        messages.Clear();
        cache.Get<List<string>>("list");
        Assert.False(Logged("Key: list"));
    }
}
