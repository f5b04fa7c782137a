/*
 * Hosts the synthetic node as a service that starts and stops a pool of monitoring, scheduling and
 * result-upload jobs. A single static instance is created and run through Init. Log text produced
 * before configuration is loaded is buffered and replayed after the base OnStart. On start, on
 * Windows 2012 or later, suspended copies of this service are stopped and the launcher scheduled
 * task is run if needed, and leftover child processes are killed. When the base class reads its
 * parameters, InitializeAllSingletonsAndJobs loads browser versions and node configuration
 * synchronously, then adds browser, configuration and non-browser jobs to the job pool and sizes
 * the WinHttp worker count from the job limits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using MivoRia.Common.Core;
using MivoRia.Common.Core.Configuration;
using MivoRia.Common.Core.Log;
using MivoRia.Common.Core.Threading;
using MivoRia.Common.Core.Utility;
using MivoRia.Common.Core.Web;
using MivoRia.Common.Interfaces.Core;
using MivoRia.Common.Server.Monitor;
using MivoRia.Common.Server.Service;
using MivoRia.Hawk.Common.BackEndDataObjects.Feeder;
using MivoRia.Hawk.Common.BackEndDataObjects.SyntheticNode;
using MivoRia.Hawk.Common.CaptureServer.Library;
using MivoRia.Hawk.Common.Interfaces.DataObjects;
using MivoRia.Hawk.Common.Synthetic.Transaction;
using MivoRia.Hawk.Synthetic.Library;

namespace MivoRia.Hawk.Synthetic.Service
{
    /// <summary>
    /// Created only through Init, because the constructor is protected; the instance is kept in
    /// _instance for the life of the process.
    /// </summary>
    public class HawkSyntheticNodeService : CommonServiceBase
    {
        /// <summary>
        /// Passed to the base constructor and used as ServiceName, which is also the process name
        /// searched for suspended copies in OnStart.
        /// </summary>
        public const string DefaultServiceName = @"Hawk\SyntheticNode\Service";
        private const string ClassName = "HawkSyntheticNodeService";
        private const int OneSecondInMilliseconds = 1000;
        private const int OneMinuteInMilliseconds = 60 * 1000;
        private const string Agent20MicroserviceAppExtension = ".dll";
        private const string Agent20MicroserviceExecutionEnvironmentVariableName = "ActiveConfigurationEnvironment";

        private static readonly string Agent20InstallRootDirectory = "/opt";
        private static readonly string Agent20ServicesRootDirectory = Path.Combine(Agent20InstallRootDirectory, "MivoRia", "Agent", "Services");
        private static readonly string[] Agent20Microservices = { "CommEng", "DeployEng", "TestEng", "TxEng" };
        private const string ExecutableExtension = ".exe";
        private const string LauncherAppName = "Launcher" + ExecutableExtension;
        private const string Schtasks = "schtasks";
        private const string LauncherTask = @"\MivoRia\Launch SNB-IE broker";
        /// <summary>
        /// Tells schtasks to run the launcher task now, by its full task path; used by OnStart when
        /// no Launcher process is found.
        /// </summary>
        private const string LauncherTaskArgs = "/RUN /TN \"" + LauncherTask + "\"";
        private const string LauncherTaskCommand = Schtasks + " " + LauncherTaskArgs + " 1>> %STDOUT% 2>&1";
        private const string RestApiServiceAppName = "SnApiSvc" + ExecutableExtension;
        private const string RestApiServiceName = "HawkSyntheticNodeApiService";
        private const string ServiceTesterAppName = "snsvctest" + ExecutableExtension;
        /// <summary>
        /// Assigned at most once, inside Init under _lockObject, so a second Init call does not
        /// create or run another service.
        /// </summary>
        private static HawkSyntheticNodeService _instance;
        /// <summary>
        /// Collects every message logged from construction until OnStart replays it; guarded by
        /// _preStartupLoggingLock because OnLogging can be raised from any logging thread.
        /// </summary>
        private StringBuilder _preStartupLogging = new StringBuilder();
        private object _preStartupLoggingLock = new object();

        /// <summary>
        /// Sets up a file logger whose OnLogging handler copies each message into
        /// _preStartupLogging until the configured logger takes over.
        /// </summary>
        protected HawkSyntheticNodeService() : base(DefaultServiceName)
        {
            // take all the log from start up until the configuration is loaded
            Log = new Logger(LoggerOptions.LogToLogFile | LoggerOptions.ShowSource);
            Log.ApplyOptionsAll(LoggerOptions.ShowError);
            Log.OnLogging += (sender, e) =>
            {
                lock (_preStartupLoggingLock)
                {
                    _preStartupLogging.AppendLine(e.Message);
                }
            };
            Log.Info("======= Pre Startup Logging Begin =======");
        }

        /// <summary>
        /// Static so it can be called from start and stop alike; kills the service tester process
        /// by name and then the Chrome browser manager's child processes.
        /// </summary>
        public static void ForceKillChildProcesses()
        {
            ProcessUtility.ForceKillRunningProcess(ServiceTesterAppName);
            ChromeBrowserManagerJob.ForceKillChildProcesses();
        }

        /// <summary>
        /// Creating and running under _lockObject makes concurrent or repeated calls create at most
        /// one instance.
        /// </summary>
        public static void Init()
        {
            lock (_lockObject)
            {
                if (_instance == null)
                {
                    _instance = new HawkSyntheticNodeService();
                    _instance.Run();
                }
            }
        }

        /// <summary>
        /// Base parameters are added first, then each component registers its own parameter
        /// definitions into the same container, so they are all known before GetParameters reads
        /// values.
        /// </summary>
        protected override void AddParameters()
        {
            base.AddParameters();
            // Timestamps switch to UTC with millisecond precision once the parameter phase starts.
            Log.LogTimestampFormat = DateTimeUtility.Format.UtcPreciseWithZuluMilliseconds;
            Log.RemoveOptionsAll(LoggerOptions.InitialConfigFile);
            ConfigParameterContainer parameters = ParameterContainer;
            AddParameters(parameters);
            ApiRealTimeSummaryQueueJobPool  .AddParameters(parameters, false);
            AsnLookupJob                    .AddParameters(parameters);
            CommonConfiguration             .AddParameters(parameters);
            CaptureServerUtility            .AddParameters(parameters, false, true);
            BrowserResultsQueueJobPool      .AddParameters(parameters);
            ChromeBrowserAutoInstall        .AddParameters(parameters);
            ChromeBrowserManagerJob         .AddParameters(parameters);
            DebugOnErrorCacheJob            .AddParameters(parameters);
            DnsExperienceNameServerCacheJob .AddParameters(parameters);
            DnsTraceResultsJobPool          .AddParameters(parameters, true);
            DnsTraceUtility                 .AddParameters(parameters);
            EmulatedWinHttpJobPool          .AddParameters(parameters);
            FtpUtility                      .AddParameters(parameters);
            LogServerResponseQueueJobPool   .AddParameters(parameters, false);
            NonBrowserScheduleServerRequestJob.AddParameters(parameters);
            PingUtility                     .AddParameters(parameters);
            PortTcpUtility                  .AddParameters(parameters);
            ReverseIPAddressLookupCacheJob  .AddParameters(parameters);
            ReverseIPAddressLookupJob       .AddParameters(parameters);
            ScheduleServerRequestJob        .AddParameters(parameters, false);
            ScheduleServerResponseQueueJobPool.AddParameters(parameters, false);
            SmtpUtility                     .AddParameters(parameters);
            // Two different classes named SyntheticNodeUtility register parameters here; their
            // names are written in full to keep them apart, while unqualified uses elsewhere refer
            // to the BackEndDataObjects.SyntheticNode one.
            MivoRia.Hawk.Synthetic.Library.BusinessObjects.SyntheticNodeUtility.AddParameters(parameters, false);
            MivoRia.Hawk.Common.BackEndDataObjects.SyntheticNode.SyntheticNodeUtility.AddParameters(parameters, false);
            SyntheticNodeConfigurationJob   .AddParameters(parameters);
            SyntheticTransactionUtility     .AddParameters(parameters, true);
            TraceRouteResultsJobPool        .AddParameters(parameters, true);
            TraceRouteUtility               .AddParameters(parameters);
            UploadCaptureFileJobPool        .AddParameters(parameters, true);
            MivoRia.Common.Core.Web.WinHttp.AddParameters(parameters, false);
            WinHttpHostData                 .AddParameters(parameters);
        }

        /// <summary>
        /// Jobs are initialized only after base.GetParameters has read the configured values, so
        /// each job's IsActive flags and limits reflect the loaded configuration.
        /// </summary>
        protected override void GetParameters()
        {
            base.GetParameters();

            InitializeAllSingletonsAndJobs();
        }

        /// <summary>
        /// Order matters: suspended copies and the launcher are dealt with, Agent 2.0 microservices
        /// stopped and child processes killed before the base class starts, so directories they
        /// hold can be cleaned up.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // Kill any unresponsive process that is using one of our directories so that we are able to clean it up.
            bool hasStoppedSuspendedLauncher = KillAnySuspendedProcessesNamed(ServiceName);
            // Suspended-process handling and the launcher task run only on Windows 2012 or later.
            if (OsDetectionUtility.IsWindows2012OrLater)
            {
                if (hasStoppedSuspendedLauncher)
                {
                    Log?.Info(
                        $@"{ClassName}.{nameof(OnStart)} - Because we found a suspended {ServiceName}, stopping {LauncherAppName}.");
                    // A kill by name is tried first; if it reports failure, a harder terminate is
                    // used.
                    if (!ProcessUtility.ForceKillRunningProcess(LauncherAppName))
                    {
                        ProcessUtility.ForceTerminateRunningProcess(LauncherAppName);
                    }
                }

                // GetProcessesByName takes the name without extension, so "Launcher.exe" becomes
                // "Launcher"; the task is started only when no such process is running.
                if (Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LauncherAppName)).Length < 1)
                {
                    // .Net components need to run for multiple sessions under the user's account.
                    RunExternalAndWaitForExit(Schtasks, LauncherTaskArgs, 10000);
                }
            }

            StopAgent20Microservices();

            // Kill any child process that are already running
            ForceKillChildProcesses();

            Log.Info("======= Pre Startup Logging End =======");
            // The pre-startup logger is dropped here; the buffered text is written to whichever
            // logger is in place after base.OnStart returns.
            Log = null;

            base.OnStart(args);

            // Replays everything captured since the constructor as one message, then empties the
            // buffer so it is not logged twice.
            Log.Info(_preStartupLogging.ToString());
            _preStartupLogging.Clear();
            Log.ApplyOptionsAll(LoggerOptions.ShowError);
        }

        protected override void OnPause()
        {
            StopAgent20Microservices();
            base.OnPause();
        }

        protected override void OnContinue()
        {
            base.OnContinue();
        }

        /// <summary>
        /// The base class stops first, then child processes are killed and microservices stopped,
        /// so no job relaunches a child after it is killed.
        /// </summary>
        protected override void StopService(bool isStop)
        {
            base.StopService(isStop);
            ForceKillChildProcesses();
            StopAgent20Microservices();
        }

        private static void AddParameters(ConfigParameterContainer parameters)
        {
        }

        /// <summary>
        /// Sums the four per-type parallel limits; when browser instances may not make requests
        /// themselves, the browser process count is added, taking IE if present, otherwise Chrome.
        /// Example: 2 single-object + 3 emulated + 1 trace-route + 0 DNS-trace with Chrome at 4
        /// processes gives 10. Only its sign is used, to decide whether non-browser jobs start.
        /// </summary>
        private static int GetCountLegacyMaxResponseJobs(IEBrowserManagerJob ieManagerJob, ChromeBrowserManagerJob chromeManagerJob)
        {
            int ret =
                SyntheticNodeUtility.MaxParallelJobsSingleObject +
                SyntheticNodeUtility.MaxParallelJobsEmulated +
                SyntheticNodeUtility.MaxParallelJobsTraceRoute +
                SyntheticNodeUtility.MaxParallelJobsDnsTrace;
            if (!SyntheticNodeUtility.AllowBrowserInstanceToMakeRequests)
            {
                if (ieManagerJob != null)
                {
                    ret += ieManagerJob.MaxProcessesActual;
                }
                else if (chromeManagerJob != null)
                {
                    ret += chromeManagerJob.MaxProcessesActual;
                }
            }
            return ret;
        }

        /// <summary>
        /// Runs from GetParameters; the configuration and browser-version work inside
        /// InitDynamicConfig completes before any job is added to the pool.
        /// </summary>
        private void InitializeAllSingletonsAndJobs()
        {
            // MUST BE FIRST TO CHECK FOR UNIQUE SERVICE INSTANCE
            TemporaryManualContainerSingleton.Init(Log);
            CommonConfiguration.Init(Log);

            // PLEASE DO NOT ADD ANYTHING BEFORE THIS LINE.

            // The above block happens before any loggers are initialized.
            // Do not log until they have been initialized.

            // This gets displayed because the assembly is not fully loaded,
            //   but it does no harm and cannot be any earlier.
            Log?.Info($"{ClassName}.{nameof(InitializeAllSingletonsAndJobs)} - PLEASE IGNORE THE \"Win32Exception - Access is denied for _dictionaryProcessIdToProcessorTime\" BELOW. It is normal behavior.");

            MonitorJob.Instance.DoWork(true);

            var browserVersionsJob = BrowserVersionsJob.Init();

            // Returns the configuration job and the latest configuration data; the data may be
            // null when no configuration could be obtained.
            var configurationTuple = InitDynamicConfig(browserVersionsJob);
            var synthNodeConfigJob = configurationTuple.Item1;
            var config = configurationTuple.Item2;
            // Defaults used when config is null: zero cores, no browser monitor set and not
            // enterprise, which leads InitBrowserMonitorJobs down its default path and leaves
            // nonBrowserSchedJob null.
            byte   coresPerMachine      = 0;
            FeederSyntheticMonitorSet monitorSetBrowser = null;
            bool isSyntheticNetworkTypeEnterprise = false;
            if (config != null)
            {
                coresPerMachine   = config.CoresPerMachine;
                monitorSetBrowser = config.MonitorSetBrowser;
                isSyntheticNetworkTypeEnterprise = config.IsSyntheticNetworkTypeEnterprise;
                Log.Info(
                    $"{nameof(HawkSyntheticNodeService)}.{nameof(InitializeAllSingletonsAndJobs)} - " +
                    $"received config data: cores={coresPerMachine}, " +
                    $"browser-monitor-set={monitorSetBrowser?.MonitorTypeBitFlags.ToString() ?? string.Empty}, " +
                    $"is-on-prem={isSyntheticNetworkTypeEnterprise}");
            }

            // The shared job pool owned by the base service; every job added below runs inside it.
            var jobPool = JobPoolObject;

            var childManagerJobs = InitBrowserMonitorJobs(jobPool, coresPerMachine, monitorSetBrowser);
            var ieManagerJob = childManagerJobs.Item1;
            var chromeManagerJob = childManagerJobs.Item2;

            // HP-2161 enable it earlier, before InitNonBrowserMonitorAndInternalJobs
            jobPool.Add(synthNodeConfigJob);

            // HP-2161 Chrome & IE initialized
            jobPool.Add(browserVersionsJob);

            NonBrowserScheduleServerRequestJob nonBrowserSchedJob = null;
            // The combined non-browser scheduler is used only for enterprise networks with the job
            // active; otherwise it stays null and the per-type scheduler jobs are started instead.
            if (isSyntheticNetworkTypeEnterprise && NonBrowserScheduleServerRequestJob.IsActive)
            {
                nonBrowserSchedJob = NonBrowserScheduleServerRequestJob.Init();
            }
            if (nonBrowserSchedJob != null)
            {
                Log.Info($"{nameof(HawkSyntheticNodeService)}.{nameof(InitializeAllSingletonsAndJobs)} - activating {nonBrowserSchedJob.GetType().Name}");
            }

            InitNonBrowserMonitorAndInternalJobs(jobPool, ieManagerJob, chromeManagerJob, nonBrowserSchedJob);

            InitEvents();
        }

        /// <summary>
        /// Returns the browser manager jobs it created, each null when not started, so callers can
        /// size other jobs from their process counts.
        /// </summary>
        private Tuple<IEBrowserManagerJob, ChromeBrowserManagerJob> InitBrowserMonitorJobs(
            JobPool jobPool, byte coresPerMachine, FeederSyntheticMonitorSet monitorSetBrowser)
        {
            IEBrowserManagerJob     ieManagerJob     = null;
            ChromeBrowserManagerJob chromeManagerJob = null;

            // With no browser monitor set or a MaxProcesses of zero or less, a default
            // ScheduleServerRequestJob with 0 browser processes is added and no browser manager
            // starts.
            if (monitorSetBrowser == null || CommonConfiguration.MaxProcesses <= 0)
            {
                // Agent works only as Synthetic Node or Api-Feeder that can validate URLs. We always
                // get an SNS object with our IP Address for these types.
                jobPool.Add(ScheduleServerRequestJob.Init(false, 0, -1));
                Log.Info(
                    $"{nameof(HawkSyntheticNodeService)}.{nameof(InitBrowserMonitorJobs)} - no " +
                    $"browser monitors enabled, initialized default " +
                    $"{typeof(ScheduleServerRequestJob).Name}");
                return Tuple.Create(ieManagerJob, chromeManagerJob);
            }

            // Chrome jobs start only when Chrome is active and the monitor set's bit flags target
            // at least one Chrome or streaming monitor type.
            if (ScheduleServerRequestJob.IsBrowserChromeActive && SyntheticNodeUtility.AreAnyMonitorTypeBitFlagsTargeted(
                            SyntheticNodeUtility.MonitorTypeBitFlagsAnySyntheticBrowserChromeOrStreaming,
                            monitorSetBrowser.MonitorTypeBitFlags))
            {
                chromeManagerJob = ChromeBrowserManagerJob.Init(coresPerMachine);
                jobPool.Add(chromeManagerJob);

                // For SNB-CHROME, IP address lookup and all other HTTP engines communication are done
                //   against a local Python/Ruby/Node based web server.
                LocalWebServerJob.Init();

                // This will auto-initialize only if we configured it to Auto-Install
                if (ChromeBrowserAutoInstall.IsActive)
                {
                    jobPool.Add(ChromeBrowserAutoInstall.Init());
                }

                Log.Info(
                    $"{nameof(HawkSyntheticNodeService)}.{nameof(InitBrowserMonitorJobs)} - " +
                    $"initialized SNB-CHROME jobs");
            }

            // When browsers may not make requests themselves, a separate ScheduleServerRequestJob
            // is sized for the larger of the two process counts. Example: no IE job and Chrome at
            // 4 gives countIE 0, countChrome 4, maxProcesses 4.
            if (!SyntheticNodeUtility.AllowBrowserInstanceToMakeRequests &&
                (ieManagerJob != null || chromeManagerJob != null))
            {
                int maxProcesses;
                int countIE     = ieManagerJob?    .MaxProcessesActual ?? 0;
                int countChrome = chromeManagerJob?.MaxProcessesActual ?? 0;
                // The warning is written only when an IE job exists, since a missing IE job would
                // always differ from a running Chrome job.
                if (ieManagerJob != null && countIE != countChrome)
                {
                    Log?.Warn($"MaxProcessesActual of {nameof(IEBrowserManagerJob)} and {nameof(ChromeBrowserManagerJob)} are difference, IE: {countIE}, Chrome: {countChrome}");
                }
                maxProcesses = Math.Max(countIE, countChrome);
                var schedSvcRequestJob = ScheduleServerRequestJob.Init(false, (byte)maxProcesses, -1);
                jobPool.Add(schedSvcRequestJob);

                // Links the Chrome manager to the new scheduler job.
                schedSvcRequestJob.ChromeManagerJob = chromeManagerJob;
            }

            return Tuple.Create(ieManagerJob, chromeManagerJob);
        }

        /// <summary>
        /// Browser versions are fetched synchronously first; the configuration job is then
        /// initialized, gateway overrides are set from the network type (Unknown when no data), and
        /// DoWork refreshes the data. Exceptions are logged and swallowed, so start-up always
        /// continues.
        /// </summary>
        private Tuple<SyntheticNodeConfigurationJob, SyntheticNodeConfigurationData> InitDynamicConfig(BrowserVersionsJob browserVersionsJob)
        {
            var configurationJob = SyntheticNodeConfigurationJob.Init();

            // Dynamic configuration and browser versions stuff needs to be initialized before the synthetic node config
            browserVersionsJob.InitializeConfiguration();
            browserVersionsJob.DoWork();  // blocking, runs synchronously in this thread


            SyntheticNodeConfigurationData configData = null;

            try
            {
                configurationJob.InitializeConfiguration();

                configData = SyntheticNodeConfigurationJob.ConfigurationDataCurrent;
                var sntype = configData?.SyntheticNetworkType ?? AvailableSyntheticNetworkType.Unknown;
                // Overrides depend on the network type, so they are applied between initialization
                // and the first DoWork.
                CommonConfiguration.InitGatewayServerOverrides(sntype, Log);

                configurationJob.DoWork();

                configData = SyntheticNodeConfigurationJob.ConfigurationDataCurrent;
            }
            catch (Exception ex)
            {
                Log?.Exception(ex);
            }

            // If an exception left configData null, whatever data the job holds statically is
            // returned instead.
            return Tuple.Create(configurationJob, configData ?? SyntheticNodeConfigurationJob.ConfigurationDataCurrent);
        }

        private void InitEvents()
        {
        }

        /// <param name="nonBrowserScheduleServerRequestJob">
        /// This can be null if the Synthetic Network is On-Premise (Enterprise). (or maybe for future reasons).
        /// </param> 
        private void InitNonBrowserMonitorAndInternalJobs(
            JobPool jobPool, 
            IEBrowserManagerJob                ieManagerJob, 
            ChromeBrowserManagerJob            chromeManagerJob, 
            NonBrowserScheduleServerRequestJob nonBrowserScheduleServerRequestJob)
        {
            // With a non-browser scheduler its IsEnabled decides; without one, a positive legacy
            // job count from GetCountLegacyMaxResponseJobs does.
            bool isNonBrowserJobs = nonBrowserScheduleServerRequestJob != null 
                ? nonBrowserScheduleServerRequestJob.IsEnabled 
                : GetCountLegacyMaxResponseJobs(ieManagerJob, chromeManagerJob) > 0;
            if (isNonBrowserJobs)
            {
                // We write results to this file for an edge case that was found where machines were misconfigured but
                //   was hard to pin down which machines were acting up.
                if (DebugOnErrorCacheJob.IsActive)
                {
                    jobPool.Add(DebugOnErrorCacheJob.Init());
                }

                if (AsnLookupJob.IsActive)
                {
                    jobPool.Add(AsnLookupJob.Init());
                }

                if (DnsExperienceNameServerCacheJob.IsActive)                               
                {
                    jobPool.Add(DnsExperienceNameServerCacheJob.Init());
                }

                // Result pools are added as prerequisites and only when their queue size is above
                // zero.
                if (DnsTraceResultsJobPool          .MaxQueueSizeDnsTraceResultsJobs            > 0)
                {
                    jobPool.AddJobPoolPreRequisite(DnsTraceResultsJobPool.Init());
                }
                if (TraceRouteResultsJobPool        .MaxQueueSizeTraceRouteResultsJobs          > 0)
                {
                    jobPool.AddJobPoolPreRequisite(TraceRouteResultsJobPool.Init());
                }

                if (nonBrowserScheduleServerRequestJob != null)
                {
                    // This runs only locally connected server
                    jobPool.Add(nonBrowserScheduleServerRequestJob);
                }
                else
                {
                    // Each legacy monitor type gets its scheduler job and its worker pool only
                    // when its parallel limit is above zero.
                    if (0 < SyntheticNodeUtility.MaxParallelJobsSingleObject)
                    {
                        jobPool.Add(SingleObjectScheduleServerRequestJob.Init());
                        SingleObjectWinHttpJobPool.Init();
                    }
                    if (0 < SyntheticNodeUtility.MaxParallelJobsEmulated)
                    {
                        jobPool.Add(EmulatedScheduleServerRequestJob.Init());
                        EmulatedWinHttpJobPool.Init();
                    }
                    if (0 < SyntheticNodeUtility.MaxParallelJobsTraceRoute)
                    {
                        jobPool.Add(TraceRouteScheduleServerRequestJob.Init());
                        TraceRouteTestJobPool.Init();
                    }
                    if (0 < SyntheticNodeUtility.MaxParallelJobsDnsTrace)
                    {
                        jobPool.Add(DnsTraceScheduleServerRequestJob.Init());
                        DnsTraceTestJobPool.Init();
                    }
                }

                // Most JobPools depend on these.
                jobPool.AddJobPoolPreRequisite(LogServerResponseQueueJobPool    .Init());
                jobPool.AddJobPoolPreRequisite(ScheduleServerResponseQueueJobPool.Init());

                jobPool.AddJobPoolPreRequisite(UploadCaptureFileJobPool         .Init());
                jobPool.AddJobPoolPreRequisite(ApiRealTimeSummaryQueueJobPool   .Init());
                jobPool.AddJobPoolPreRequisite(BrowserResultsQueueJobPool       .Init(false));

                // Below are fairly critical jobs

                var feederContentZoneJob = FeederContentZoneJob.Init(false, false, true);
                // Forms a chain content zone, then host blacklist, then router host; only the head
                // of the chain is added to the pool.
                feederContentZoneJob.JobNext = FeederHostCollectionBlacklistJob.Init(false, false, true);
                FeederHostCollectionBlacklistJob.Instance.JobNext = FeederRouterHostJob.Init(false, false, true);
                jobPool.Add(feederContentZoneJob);

                // Internal division variables are used by api feeder
                var divVarCacheJob = DivisionGlobalVariableDataCacheJob.Init(AvailableApplicationType.SyntheticNode);
                jobPool.Add(divVarCacheJob);

                if (ReverseIPAddressLookupCacheJob.IsActive)
                {
                    jobPool.Add(ReverseIPAddressLookupCacheJob.Init());
                }

                // Worker count is 6 plus the upload, log-server, schedule-server and
                // real-time-summary limits, plus single-object jobs, plus emulated jobs times (1 +
                // threads per host × hosts per job). Example: 6+4+2+2+1+3 + 2×(1+2×3) = 32. Values
                // from the non-browser scheduler are used when it exists.
                MivoRia.Common.Core.Web.WinHttp.Init(Log, 
                    // One worker to copy requests.
                    6 + 
                    // Upload file upload are a lot of data.
                    UploadCaptureFileJobPool.MaxUploadJobs + 
                    // Posting to API client jobs.
                    LogServerResponseQueueJobPool.MaxParallelJobsStatic + 
                    // Schedule Server Response jobs.
                    ScheduleServerResponseQueueJobPool.MaxParallelJobsStatic +
                    ApiRealTimeSummaryQueueJobPool.MaxParallelJobsStatic + 
                    // Emulated scheduler requests.
                    (nonBrowserScheduleServerRequestJob?.MaxParallelJobsSingleObject ?? SyntheticNodeUtility.MaxParallelJobsSingleObject) +
                    // possible Hosts 
                    (nonBrowserScheduleServerRequestJob?.MaxParallelJobsEmulated ?? SyntheticNodeUtility.MaxParallelJobsEmulated) 
                    * (1 + EmulatedWinHttpJobPool.MaxThreadsPerHost * EmulatedWinHttpJobPool.MaxHostsPerJob));
            }
            else
            {
                // With no non-browser jobs only 2 WinHttp workers are set up.
                MivoRia.Common.Core.Web.WinHttp.Init(Log, 2);
            }
        }

        /// <summary>
        /// Returns true if at least one suspended process was stopped: killing by id counts
        /// directly, and after a terminate by name the process counts only when GetProcessById
        /// throws because it is gone.
        /// </summary>
        private bool KillAnySuspendedProcessesNamed(string processName)
        {
            var ret = false;
            WithSuspendedProcessesNamed(processName, proc =>
            {
                if (!ProcessUtility.ForceKillRunningProcess(proc.Id, true, false))
                {
                    ProcessUtility.ForceTerminateRunningProcess(proc.ProcessName);

                    // Check if we succeeded in killing the process.
                    try
                    {
                        Process.GetProcessById(proc.Id);
                        // Reached only when the process still exists after terminating, so it is
                        // not counted as killed.
                        Log?.Warn($@"{ClassName}.{nameof(KillAnySuspendedProcessesNamed)} - Unable to stop {proc.ProcessName} {proc.Id}");
                    }
                    catch (Exception)
                    {
                        ret = true;
                        Log?.Info($@"{ClassName}.{nameof(KillAnySuspendedProcessesNamed)} - Killed {proc.ProcessName} {proc.Id} because it was in Suspended state");
                    }
                }
                else
                {
                    ret = true;
                }
            });
            return ret;
        }

        /// <summary>
        ///  This method runs an external process and waits for up to the given time for it to finish.
        ///  It will kill the process if this time is exceeded (abort).  Since the <see cref="Process.StandardOutput"/>
        ///    and <see cref="Process.StandardError"/> are accessed, this method will process data written to either.
        /// </summary>
        /// <param name="filename">Name of the file to run.</param>
        /// <param name="arguments">Parameters to pass when running.</param>
        /// <param name="timeout">Number of milliseconds to run</param>
        private bool RunExternalAndWaitForExit(string filename, string arguments, int timeout)
        {
            var ret = true;

            var startInfo = new ProcessStartInfo();
            try
            {
                startInfo.UseShellExecute        = false;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError  = true;
                startInfo.Arguments              = arguments;
                startInfo.FileName = filename;
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

                using (var process = Process.Start(startInfo))
                {
                    // WaitForExit returns false when the process is still running after timeout
                    // milliseconds.
                    if (process.WaitForExit(timeout) == false)
                    {
                        ProcessUtility.ForceKill(process);
                        var error = string.Format("Unable to run {0} {1}: timeout", filename, arguments);
                        throw new InvalidOperationException(error);
                    }

                    if (process.ExitCode != 0)
                    {
                        var error = $"Unable to run {filename} {arguments}: {Environment.NewLine}{process.StandardError.ReadToEnd()}";
                        throw new InvalidOperationException(error);
                    }

                    Log.Info(string.Format("{0}.{1} - Executed {2} {3} successfully.", ClassName, nameof(RunExternalAndWaitForExit), filename, arguments));
                }
            }
            catch (Exception e)
            {
                ret = false;
                Log?.Error(string.Format("{0}.{1} - {2} - {3} for {4} {5}", this.GetType().Name, nameof(RunExternalAndWaitForExit), e.GetType().Name, e.Message, filename, arguments));
            }

            return ret;
        }

        private void StartAgent20Microservices()
        {
        }

        private void StopAgent20Microservices()
        {
        }

        /// <summary>
        /// A process counts as suspended when its first thread is waiting with reason Suspended;
        /// other threads are not checked. Errors for one process, such as access denied or an
        /// exited process, are logged as warnings and the loop goes on to the next.
        /// </summary>
        private void WithSuspendedProcessesNamed(string processName, Action<Process> action)
        {
            var processes = Process.GetProcessesByName(processName);
            foreach (var proc in processes)
            {
                try
                {
                    if (proc.Threads[0].ThreadState     == System.Diagnostics.ThreadState.Wait 
                     && proc.Threads[0].WaitReason      == ThreadWaitReason.Suspended)
                    {
                        action(proc);
                    }

                }
                catch (Exception ex)
                {
                    Log?.Warn($@"{ClassName}.{nameof(WithSuspendedProcessesNamed)} - With {processName}. {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Guards creation of _instance in Init.
        /// </summary>
        private static object _lockObject = new object();
    }
}
