using System;
using System.IO;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Diagnostics
{
    /// <summary>
    /// Service control on Linux. The node service runs under mono-service, whose lock file holds
    /// its PID, so the service is running while that PID is alive.
    /// </summary>
    internal static class ServiceControl
    {
        /// <summary>
        /// For "status", data is "NAME RUNNING" or "NAME STOPPED" and result is true. Returns
        /// false for a command it does not know.
        /// </summary>
        public static bool ServiceCtl(string command, string serviceName, out bool result, out string data, ILoggerWrapper logger)
        {
            result = false;
            data = null;
            if (command != "status")
            {
                logger?.Warning(() => $"ServiceCtl: unknown command {command}");
                return false;
            }

            bool running = false;
            try
            {
                int pid;
                running = int.TryParse(File.ReadAllText(Constants.SnsLockFile), out pid) && Directory.Exists($"/proc/{pid}");
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }

            data = $"{serviceName} {(running ? "RUNNING" : "STOPPED")}";
            result = true;
            return true;
        }
    }
}
