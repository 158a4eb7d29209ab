/*
 * Example: reads the appsettings.json and .env beside it (or in the folder given as the first
 * argument) through AppSettingsCache and prints a few values.
 */
using Serilog;
using Serilog.Core;
using syntax.Cache.AppSettings;
using syntax.Logging;

var levelSwitch = new LoggingLevelSwitch();
LoggingLevelSwitchContainer.LoggingLevelSwitches["Example"] = new() { ["Default"] = levelSwitch };
Log.Logger = new LoggerConfiguration().MinimumLevel.ControlledBy(levelSwitch).WriteTo.Console().CreateLogger();

var folder = args.Length > 0 ? Path.GetFullPath(args[0]) : AppContext.BaseDirectory;
var cache = new AppSettingsCache(folder, "appsettings.json", folder, ".env", false, true);

Console.WriteLine($"Greeting: {cache.Get<string>("Greeting")}");
Console.WriteLine($"MaxItems: {cache.Get<int>("MaxItems")}");
Console.WriteLine($"FeatureEnabled: {cache.Get<bool>("FeatureEnabled")}");
Console.WriteLine($"Colors: {string.Join(", ", cache.Get<List<string>>("Colors"))}");
Console.WriteLine($"ServiceUrl: {cache.Get<string>("ServiceUrl")}");
Console.WriteLine($"Default connection: {cache.GetDefaultConnectionString()}");
Console.WriteLine($"Provider: {cache.GetConnectionProvider("Main", cache.GetDefaultConnectionString())}");
Log.CloseAndFlush();
