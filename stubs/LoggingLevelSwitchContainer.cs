/*
 * Stand-in for syntax.Logging, a library of this code's maker that no registry serves, written
 * from its callers in src/: the Serilog level switches that a program registers, keyed by logger
 * name and then by switch name.
 */
using Serilog.Core;

namespace syntax.Logging;

public static class LoggingLevelSwitchContainer
{
    public static Dictionary<string, Dictionary<string, LoggingLevelSwitch>> LoggingLevelSwitches { get; } = [];
}
