/*
 * Sets up NLog to write a daily-archived log file under the user's local application data folder,
 * keeping 30 days of archives, and lets the level rule be rebuilt later. Init builds the whole
 * configuration and Update only swaps the rule on the target Init created, so Init must have
 * succeeded first. The level comes from a LogConfig, which here is always a new default instance,
 * so DetailedLogging is false.
 */
using System;
using System.Diagnostics;
using System.IO;
using NLog;
using NLog.Targets;

namespace SoldaTo.NamespaceExtension.Services
{
    public class LogConfig
    {
        public string LogFilePath { get; set; }
        public bool DetailedLogging { get; set; }
    }

    public static class LoggerConfiguration
    {
        /// <summary>
        /// Name of the file target; Update finds the target again by this name.
        /// </summary>
        private static readonly string _loggerName = "logfile";

        public static void Init()
        {
            try
            {
                var logConfig = GetLogConfig();

                // Step 1. Create configuration object
                var config = new NLog.Config.LoggingConfiguration();

                // Step 2. Create targets and add them to the configuration
                var logfile = new FileTarget(_loggerName)
                {
                    FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaTo [restricted]", "SoldaTo.NamespaceExtension.log"),
                    Layout = "${logger}\t${longdate}\t${level:uppercase=true}\t${message}\t${exception:format=tostring}",
                    ArchiveEvery = FileArchivePeriod.Day,
                    MaxArchiveDays = 30, // 1 month
                    ArchiveFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SoldaTo [restricted]", "Logs", "${shortdate}.log"),
                };

                // Detailed logging records Debug through Fatal; otherwise only Error and Fatal are
                // written.
                config.AddRule(logConfig.DetailedLogging ? LogLevel.Debug : LogLevel.Error, LogLevel.Fatal, logfile);

                // Step 5. Activate the configuration
                LogManager.Configuration = config;
            }
            catch (Exception ex)
            {
                // Use event log as fallback
                using (var eventLog = new EventLog("Application"))
                {
                    // The source "Application" is registered to the Application log, which is the
                    // log opened here.
                    eventLog.Source = "Application";
                    // Written as Information with event ID 101 and category 1; the NLog
                    // configuration is not assigned in this case.
                    eventLog.WriteEntry("Error on initialize logger.\n" + ex.Message + "\n" + ex.StackTrace, EventLogEntryType.Information, 101, 1);
                }
            }
        }

        public static void Update()
        {
            var logConfig = GetLogConfig();

            var config = LogManager.Configuration;
            // Reuses the file target from Init, so path and archive settings stay as they were and
            // only the level rule is rebuilt.
            var target = config.FindTargetByName<FileTarget>(_loggerName);
            config.RemoveRuleByName(_loggerName);
            config.AddRule(logConfig.DetailedLogging ? LogLevel.Debug : LogLevel.Error, LogLevel.Fatal, target);

            // Assigning the configuration again makes NLog apply the changed rule.
            LogManager.Configuration = config;
        }

        static LogConfig GetLogConfig()
        {
            return new LogConfig();
        }

        public static string GetApplicationSettingsDirectory()
        {
            // Same folder that holds the log file.
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\SoldaTo [restricted]";
        }
    }

}
