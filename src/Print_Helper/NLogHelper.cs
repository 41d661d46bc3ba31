/*
 * Sets up NLog so log messages go to a daily-archived file and to the console, then sends
 * System.Diagnostics.Trace output into NLog as well. It builds on any configuration NLog already
 * has and adds each target, with its own rule, only when no target of that name and type is found,
 * so a second call adds nothing new.
 */
using System;

using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;

namespace Altelor.PrintHelper
{
    /// <summary>
    /// Helper to configure NLog for file and console logging and system trace logging
    /// </summary>
    public static class NLogHelper
    {
        /// <summary>
        /// Configure NLog for file and console logging and retarget System.Diagnostics.Trace logging to all NLog targets
        /// </summary>
        public static void ConfigureNLog()
        {
            // NLog configuration
            var config = LogManager.Configuration ?? new LoggingConfiguration();

            // File target
            if (!(config.FindTargetByName("AltelorPrintHelperLog") is FileTarget))
            {
                // The file is archived once a day with rolling numbers, and at most 30 archive
                // files are kept.
                var logFileTarget = new FileTarget
                {
                    Name = "AltelorPrintHelperLog",
                    FileName = "Altelor.PrintHelper.log",
                    Layout = new SimpleLayout("${longdate} - ${level:uppercase=true} - ${machinename} - ${assembly-version} - ${message} - ${exception:format=tostring}"),
                    ArchiveEvery = FileArchivePeriod.Day,
                    ArchiveNumbering = ArchiveNumberingMode.Rolling,
                    MaxArchiveFiles = 30
                };

                config.AddTarget("AltelorPrintHelperLog", logFileTarget);

                // The "*" pattern matches every logger name and Trace is the lowest level, so
                // every message reaches the file.
                var logFileRule = new LoggingRule("*", LogLevel.Trace, logFileTarget);
                config.LoggingRules.Add(logFileRule);
            }

            // Console target
            if (!(config.FindTargetByName("Console") is ConsoleTarget))
            {
                // The console layout prints the bare message, while the file layout also records
                // time, level, machine, version and exception.
                var logConsoleTarget = new ConsoleTarget
                {
                    Layout = new SimpleLayout("${message}")
                };
                config.AddTarget("Console", logConsoleTarget);

                var logConsoleRule = new LoggingRule("*", LogLevel.Trace, logConsoleTarget);
                config.LoggingRules.Add(logConsoleRule);
            }

            // Assigning the configuration back is what makes NLog apply the added targets and
            // rules.
            LogManager.Configuration = config;
            // Trace messages without their own level are logged at Trace, so they pass both
            // Trace-level rules.
            var nlogTraceListener = new NLogTraceListener { DefaultLogLevel = LogLevel.Trace };
            // Clearing first removes the default listener, so Trace output goes only through NLog.
            System.Diagnostics.Trace.Listeners.Clear();
            System.Diagnostics.Trace.Listeners.Add(nlogTraceListener);
        }
    }
}
