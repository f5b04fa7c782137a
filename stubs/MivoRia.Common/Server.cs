// Stand-in for the MivoRia.Common server framework: the service base, its installer and the monitor page.
using System;
using System.Configuration.Install;
using System.Linq;
using System.Net;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using MivoRia.Common.Core.Configuration;
using MivoRia.Common.Core.Log;
using MivoRia.Common.Core.Threading;
using MivoRia.Common.Core.Utility;
using MivoRia.Hawk.Synthetic.Library;
using MivoRia.Common.Server.Monitor;

namespace MivoRia.Common.Server.Service
{
    /// <summary>
    /// A service hosted by mono-service: Run registers and reads the parameters (which builds the
    /// jobs), then hands the service to the host; start, pause, continue and stop drive the job pool.
    /// </summary>
    public class CommonServiceBase : ServiceBase
    {
        protected CommonServiceBase(string configurationKey)
        {
            ProcessUtility.ApplicationAssembly = GetType().Assembly;
            ConfigurationKey = configurationKey;
            ServiceName = ProcessUtility.ApplicationName;
            CanPauseAndContinue = true;
            CanShutdown = true;
        }

        public string ConfigurationKey { get; }

        public Logger Log { get; protected set; }

        public ConfigParameterContainer ParameterContainer { get; } = new ConfigParameterContainer();

        public JobPool JobPoolObject { get; } = new JobPool();

        public void Run()
        {
            AddParameters();
            GetParameters();
            ServiceBase.Run(this);
        }

        protected virtual void AddParameters()
        {
            Log?.ApplyOptionsAll(LoggerOptions.InitialConfigFile);
        }

        protected virtual void GetParameters()
        {
            Log?.Info($"{ServiceName} - {ConfigParameterContainer.Values.Count} settings read for {ConfigurationKey}");
        }

        protected override void OnStart(string[] args)
        {
            if (Log == null)
            {
                Log = new Logger(LoggerOptions.LogToLogFile | LoggerOptions.ShowSource);
            }
            JobPoolObject.Start(Log);
        }

        protected override void OnPause() => JobPoolObject.Pause(Log);

        protected override void OnContinue() => JobPoolObject.Resume(Log);

        protected override void OnStop() => StopService(true);

        protected override void OnShutdown() => StopService(false);

        protected virtual void StopService(bool isStop)
        {
            JobPoolObject.Stop(Log);
            MonitorJob.Instance.Stop();
            Log?.Info($"{ServiceName} - {(isStop ? "stopped" : "shut down")}");
        }
    }

    public class CommonProjectInstaller : Installer
    {
        protected CommonProjectInstaller(string serviceName, string serviceDescription)
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller
            {
                ServiceName = serviceName,
                DisplayName = serviceName,
                Description = serviceDescription,
                StartType = ServiceStartMode.Automatic
            });
        }
    }
}

namespace MivoRia.Common.Server.Monitor
{
    /// <summary>The service's monitor page: its settings and its node configuration as HTML table rows.</summary>
    public class MonitorJob : Job
    {
        public const string Prefix = "/monitorservice/web/";

        private HttpListener _listener;

        public static MonitorJob Instance { get; } = new MonitorJob();

        public static int Port { get; set; } = ConfigParameterContainer.Int("MonitorJob.Port") > 0 ? ConfigParameterContainer.Int("MonitorJob.Port") : 50120;

        /// <summary>Starts answering; a second call while it answers does nothing.</summary>
        public void DoWork(bool synchronous)
        {
            lock (this)
            {
                if (_listener != null)
                {
                    return;
                }
                _listener = new HttpListener();
                _listener.Prefixes.Add($"http://*:{Port}{Prefix}");
                _listener.Start();
                HttpListener listener = _listener;
                new Thread(() => Serve(listener)) { IsBackground = true, Name = nameof(MonitorJob) }.Start();
            }
        }

        public void Stop()
        {
            lock (this)
            {
                _listener?.Close();
                _listener = null;
            }
        }

        private static void Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string name = context.Request.QueryString["name"];
                string body = name == "configuration" ? ConfigurationRows()
                    : name == "synthetic-node-configuration" ? NodeConfigurationRows() : null;
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.ContentType = "text/html";
                byte[] bytes = Encoding.UTF8.GetBytes($"<html><body><table>\n{body}</table></body></html>\n");
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string ConfigurationRows() => string.Concat(ConfigParameterContainer.Values
            .Select(pair => $"<tr><td>{pair.Key}</td><td>String</td><td>{pair.Value}</td><td></td></tr>\n"));

        private static string NodeConfigurationRows()
        {
            var data = SyntheticNodeConfigurationJob.ConfigurationDataCurrent;
            return $"<tr><td><nobr>CaptureServerUploadUrl</nobr></td><td>{data?.CaptureServerUploadUrl}</td></tr>\n" +
                $"<tr><td><nobr>Log-Server URL Override Configuration</nobr></td><td>{data?.LogServerUrlOverrideConfiguration}</td></tr>\n" +
                $"<tr><td><nobr>Schedule-Server URL Override Configuration</nobr></td><td>{data?.ScheduleServerUrlOverrideConfiguration}</td></tr>\n";
        }
    }
}
