/*
 * Small helpers: unquoting, a console logger whose threshold comes from an environment variable,
 * and the temp folder root for rule caches.
 */
using System;
using System.IO;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Util
{
    public static class Utils
    {
        public static string Unquote(this string value)
        {
            // Strips one pair of surrounding double quotes; the length check leaves a lone quote
            // as it is, and two quotes become an empty string.
            return value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\"") ? value.Substring(1, value.Length - 2) : value;
        }

        public static IAPIUpdaterListener ConsoleListenerWithLogLevelFromEnvironmentVarFor(string name, LogLevel defaultLevel)
        {
            // The name "Script Updater" reads SCRIPT_UPDATER_LOG_LEVEL, parsed ignoring case; an
            // unset or unparsable value falls back to defaultLevel.
            var variable = name.ToUpperInvariant().Replace(' ', '_') + "_LOG_LEVEL";
            var found = Enum.TryParse<LogLevel>(Environment.GetEnvironmentVariable(variable), true, out var level);
            return new ConsoleListener(name, found ? level : defaultLevel);
        }

        public static string GetCachePathRoot()
        {
            return Path.Combine(Path.GetTempPath(), "APIUpdater");
        }

        private record ConsoleListener(string Name, LogLevel Level) : IAPIUpdaterListener
        {
            public bool WillLog(LogLevel level)
            {
                return level >= Level;
            }

            public void Log(LogLevel level, string message)
            {
                if (WillLog(level))
                    Console.WriteLine($"[{Name}] {level}: {message}");
            }
        }
    }
}
