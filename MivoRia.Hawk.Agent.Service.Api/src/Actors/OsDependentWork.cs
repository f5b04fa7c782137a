/*
 * Linux helpers the agent uses to manage its child processes and the service. They cover setting
 * up a child process's environment, finding the running service instance from the PID in its lock
 * file, and reading /proc to see whether a process's command line names the service executable or
 * whether the process is gone. They also ask the service controller whether a service is running.
 * Most public methods wrap a private Partial method that fills a ref value, and the waiting loops
 * poll every two seconds with no timeout.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MivoRia.Hawk.Agent.Service.Api.Diagnostics;
using Mono.Unix.Native;

namespace MivoRia.Hawk.Agent.Service.Api.Actors
{
    public class OsDependentWork
    {
        /// <summary>
        /// Polling interval shared by WaitForProcessExitPartial and WaitForServiceStarted: 2000 ms
        /// between checks.
        /// </summary>
        private const int ServiceWaitDelayMs = 2000;

        private static void SetEnvVarsPartial(ref ProcessStartInfo pinfo)
        {
            pinfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = "/var/meldalor/registry";
            // ProcessStartInfo only applies EnvironmentVariables when the shell is not used, so
            // this must stay false for the registry path above to reach the child.
            pinfo.UseShellExecute = false;
        }

        public static void SetEnvVars(ref ProcessStartInfo pinfo)
        {
            SetEnvVarsPartial(ref pinfo);
        }


        private static void SnsMatchedPartial(Process[] plist, ref bool matched)
        {
            // Reset first so that a null list, or a list with no match, yields false.
            matched = false;

            if (plist == null)
                return;

            foreach (Process p in plist)
            {
                // /proc/<pid>/cmdline separates arguments with NUL bytes, not newlines, so the
                // whole command line is normally one line and Contains searches every argument.
                var cmdlineFile = string.Format("/proc/{0}/cmdline", p.Id);
                // A process that exits between listing and reading makes the read throw; it is
                // skipped and the search goes on.
                try
                {
                    int snsCount = File.ReadAllLines(cmdlineFile).Where(line => line.Contains("HawkSyntheticNodeService.exe")).Count();
                    if (snsCount > 0)
                    {
                        matched = true;
                        break;
                    }
                }
                catch { }
            }
        }

        public static bool SnsMatched(Process[] plist)
        {
            bool matched = false;
            SnsMatchedPartial(plist, ref matched);
            return matched;
        }




        private static void GetProcessesByNamePartial(ref Process[] plist)
        {
            try
            {
                int instancePid;

                // A missing lock file or non-numeric contents leaves plist untouched, so the
                // caller gets null. A PID that no longer exists makes GetProcessById throw, which
                // also ends in null.
                if (File.Exists(Constants.SnsLockFile))
                {
                    if (int.TryParse(File.ReadAllText(Constants.SnsLockFile), out instancePid))
                    {
                        Process p = Process.GetProcessById(instancePid);
                        plist = new Process[] { p };
                    }
                }
            }
            catch (Exception)
            {
                plist = null;
            }
        }

        public static Process[] GetProcessesByName()
        {
            Process[] plist = null;
            GetProcessesByNamePartial(ref plist);
            return plist;
        }





        private static void WaitForProcessExitPartial(Process p)
        {
            // Mono's Process.HasExited has linkage issues.
            while (true)
            {
                // The /proc entry disappears once the process is gone, so this loop blocks the
                // calling thread until then.
                if (!File.Exists(string.Format("/proc/{0}/status", p.Id)))
                    break;
                Thread.Sleep(ServiceWaitDelayMs);
            }
        }

        public static void WaitForProcessExit(Process p)
        {
            WaitForProcessExitPartial(p);
        }




        private static void IsServiceRunningPartial(string serviceName, ref bool ret)
        {
            bool result;
            string data;
            // A failed control call or a false result flag counts as not running.
            if (!ServiceControl.ServiceCtl("status", serviceName, out result, out data, null) || !result)
            {
                ret = false;
                return;
            }

            // The state is taken as the second space-separated word; for output "svc RUNNING",
            // words[1] is "RUNNING" and ret becomes true.
            var words = data.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            ret = words[1] == "RUNNING";
        }


        public static void IsServiceRunning(string serviceName, ref bool ret)
        {
            IsServiceRunningPartial(serviceName, ref ret);
        }

        public static async Task WaitForServiceStarted(string serviceName)
        {
            bool isRunning = false;
            // The delay follows every check, so even an already running service costs one 2-second
            // wait before this returns.
            while (!isRunning)
            {
                IsServiceRunning(serviceName, ref isRunning);
                await Task.Delay(ServiceWaitDelayMs);
            }
        }


        /// <summary>
        /// exePath is not used. A PID that no longer exists has exited; so has one that is no
        /// longer accessible.
        /// </summary>
        private static void ProcessHasExitedPartial(int pid, string exePath, ref bool exited)
        {
            exited = false;
            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    exited = p.HasExited;
                }
            }
            catch (ArgumentException)
            {
                /* So the process can basically be in one of a few states that need to be handled differently.
                 *  1.)  The kernel doe not have a record of a process with the given pid
                 */
                exited = true;
            }
            catch (InvalidOperationException)
            {
                /* 2.) our agent doesn't know about the process with the given pid.
                 *      This is really a case where we queried the last PID that we started
                 *      and the process exited early.
                 */
                exited = true;
            }
        }

        /// <summary>
        /// True when the process has exited or can no longer be found; false while it still runs.
        /// </summary>
        public static bool ProcessHasExited(int pid, string exePath)
        {
            bool hasExited = false;
            ProcessHasExitedPartial(pid, exePath, ref hasExited);
            return hasExited;
        }
    }
}
