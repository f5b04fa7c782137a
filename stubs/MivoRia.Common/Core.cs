// Stand-in for the MivoRia.Common core framework: settings, logging, process utilities and the job pool.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using MivoRia.Common.Core.Log;
using MivoRia.Common.Core.Utility;
using MivoRia.Common.Interfaces.Core;

namespace MivoRia.Common.Core
{
    public static class TemporaryManualContainerSingleton
    {
        public static void Init(Logger log)
        {
        }
    }
}

namespace MivoRia.Common.Core.Configuration
{
    /// <summary>The service's settings: its appSettings, which a test may change.</summary>
    public class ConfigParameterContainer
    {
        public static IDictionary<string, string> Values { get; } = ConfigurationManager.AppSettings.AllKeys
            .ToDictionary(key => key, key => ConfigurationManager.AppSettings[key]);

        public static string String(string name) => Values.TryGetValue(name, out string value) ? value : null;

        public static bool Bool(string name) => bool.TryParse(String(name), out bool value) && value;

        public static int Int(string name) => int.TryParse(String(name), out int value) ? value : 0;
    }
}

namespace MivoRia.Common.Core.Log
{
    [Flags]
    public enum LoggerOptions
    {
        None = 0,
        LogToLogFile = 1,
        ShowSource = 2,
        ShowError = 4,
        InitialConfigFile = 8
    }

    public class LoggingEventArgs : EventArgs
    {
        public LoggingEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }

    /// <summary>Writes timestamped lines to the application's log file and raises OnLogging for each.</summary>
    public class Logger
    {
        private static readonly object FileLock = new object();
        private static LoggerOptions _optionsAll;
        private readonly LoggerOptions _options;

        public Logger(LoggerOptions options)
        {
            _options = options;
        }

        public event EventHandler<LoggingEventArgs> OnLogging;

        public string LogTimestampFormat { get; set; } = DateTimeUtility.Format.UtcPreciseWithZuluMilliseconds;

        public string LogFilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ProcessUtility.ApplicationName + ".log");

        public void ApplyOptionsAll(LoggerOptions options) => _optionsAll |= options;

        public void RemoveOptionsAll(LoggerOptions options) => _optionsAll &= ~options;

        public void Info(string message) => Write("INFO", message);

        public void Warn(string message) => Write("WARN", message);

        public void Error(string message) => Write("ERROR", message);

        public void Exception(Exception ex) => Write("ERROR", ex.ToString());

        private void Write(string level, string message)
        {
            LoggerOptions options = _options | _optionsAll;
            string line = DateTime.UtcNow.ToString(LogTimestampFormat)
                + ((options & LoggerOptions.ShowError) != 0 ? $" {level}" : string.Empty)
                + ((options & LoggerOptions.ShowSource) != 0 ? $" [{ProcessUtility.ApplicationName}]" : string.Empty)
                + ((options & LoggerOptions.InitialConfigFile) != 0 ? $" ({AppDomain.CurrentDomain.SetupInformation.ConfigurationFile})" : string.Empty)
                + " " + message;
            if ((options & LoggerOptions.LogToLogFile) != 0)
            {
                lock (FileLock)
                {
                    File.AppendAllText(LogFilePath, line + Environment.NewLine);
                }
            }
            OnLogging?.Invoke(this, new LoggingEventArgs(message));
        }
    }
}

namespace MivoRia.Common.Core.Utility
{
    public static class DateTimeUtility
    {
        public static class Format
        {
            public const string UtcPreciseWithZuluMilliseconds = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";
        }
    }

    public static class OsDetectionUtility
    {
        public static bool IsWindows2012OrLater =>
            Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 2);
    }

    public static class ProcessUtility
    {
        public static bool UseAssemblyTitleAsApplicationName { get; set; }

        /// <summary>The program's assembly; the service base sets it.</summary>
        public static Assembly ApplicationAssembly { get; set; } = Assembly.GetEntryAssembly();

        public static string ApplicationName
        {
            get
            {
                Assembly assembly = ApplicationAssembly ?? typeof(ProcessUtility).Assembly;
                string title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title;
                return UseAssemblyTitleAsApplicationName && !string.IsNullOrEmpty(title) ? title : assembly.GetName().Name;
            }
        }

        public static string GetDescriptionFromAssembly(Assembly assembly) =>
            assembly.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description;

        /// <summary>Kills every process of that name, with or without its extension; true when every kill succeeded.</summary>
        public static bool ForceKillRunningProcess(string name) => ProcessesNamed(name).ToList().Aggregate(true, (killed, process) => ForceKill(process) && killed);

        public static bool ForceKillRunningProcess(int id, bool waitForExit, bool killChildren)
        {
            try
            {
                return ForceKill(Process.GetProcessById(id));
            }
            catch (ArgumentException)
            {
                return true;
            }
        }

        public static void ForceTerminateRunningProcess(string name) => ForceKillRunningProcess(name);

        public static bool ForceKill(Process process)
        {
            try
            {
                process.Kill();
                return true;
            }
            catch (InvalidOperationException)
            {
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Matches the process name, or the program or script file named first on its command line.</summary>
        private static IEnumerable<Process> ProcessesNamed(string name)
        {
            var names = new[] { name, Path.GetFileNameWithoutExtension(name) };
            foreach (Process process in Process.GetProcesses())
            {
                string[] argv = new string[0];
                try
                {
                    argv = File.ReadAllText($"/proc/{process.Id}/cmdline").Split('\0').Take(2).Select(Path.GetFileName).ToArray();
                }
                catch (Exception)
                {
                }
                string processName;
                try
                {
                    processName = process.ProcessName;
                }
                catch (Exception)
                {
                    continue;
                }
                if (process.Id != Process.GetCurrentProcess().Id && (names.Contains(processName) || argv.Any(names.Contains)))
                {
                    yield return process;
                }
            }
        }
    }
}

namespace MivoRia.Common.Interfaces.Core
{
    public interface IJob
    {
        string Name { get; }
    }
}

namespace MivoRia.Common.Core.Threading
{
    public abstract class Job : IJob
    {
        public virtual string Name => GetType().Name;
    }

    /// <summary>The service's jobs and the pools they depend on, in the order they were added.</summary>
    public class JobPool
    {
        private readonly List<Job> _jobs = new List<Job>();
        private readonly List<Job> _preRequisites = new List<Job>();

        public IReadOnlyList<Job> Jobs => _jobs;

        public IReadOnlyList<Job> PreRequisites => _preRequisites;

        public void Add(Job job) => _jobs.Add(job);

        public void AddJobPoolPreRequisite(Job job) => _preRequisites.Add(job);

        public void Start(Logger log) => Change("started", log);

        public void Pause(Logger log) => Change("paused", log);

        public void Resume(Logger log) => Change("resumed", log);

        public void Stop(Logger log) => Change("stopped", log);

        private void Change(string state, Logger log)
        {
            foreach (Job job in _preRequisites.Concat(_jobs))
            {
                log?.Info($"{nameof(JobPool)} - {state} {job.Name}");
            }
        }
    }
}
