// Stand-in for the MivoRia.Hawk synthetic node library: its settings, configuration data and jobs.
using System;
using System.Linq;
using MivoRia.Common.Core.Configuration;
using MivoRia.Common.Core.Log;
using MivoRia.Common.Core.Threading;
using MivoRia.Hawk.Common.BackEndDataObjects.Feeder;
using MivoRia.Hawk.Common.BackEndDataObjects.SyntheticNode;
using MivoRia.Hawk.Common.Interfaces.DataObjects;
using Setting = MivoRia.Common.Core.Configuration.ConfigParameterContainer;

namespace MivoRia.Hawk.Common.Interfaces.DataObjects
{
    public enum AvailableApplicationType
    {
        SyntheticNode
    }
}

namespace MivoRia.Hawk.Common.BackEndDataObjects.Feeder
{
    [Flags]
    public enum MonitorTypeBitFlags
    {
        None = 0,
        SyntheticBrowserIE = 1,
        SyntheticBrowserChrome = 2,
        Streaming = 4,
        SingleObject = 8,
        Emulated = 16,
        TraceRoute = 32,
        DnsTrace = 64
    }

    public class FeederSyntheticMonitorSet
    {
        public MonitorTypeBitFlags MonitorTypeBitFlags { get; set; }
    }

    public class FeederContentZoneJob : Job
    {
        public Job JobNext { get; set; }

        public static FeederContentZoneJob Init(bool a, bool b, bool c) => new FeederContentZoneJob();
    }

    public class FeederHostCollectionBlacklistJob : Job
    {
        public static FeederHostCollectionBlacklistJob Instance { get; private set; }

        public Job JobNext { get; set; }

        public static FeederHostCollectionBlacklistJob Init(bool a, bool b, bool c) => Instance = new FeederHostCollectionBlacklistJob();
    }

    public class FeederRouterHostJob : Job
    {
        public static FeederRouterHostJob Init(bool a, bool b, bool c) => new FeederRouterHostJob();
    }
}

namespace MivoRia.Hawk.Common.BackEndDataObjects.SyntheticNode
{
    public enum AvailableSyntheticNetworkType
    {
        Unknown,
        Public,
        Enterprise
    }

    public class SyntheticNodeConfigurationData
    {
        public byte CoresPerMachine { get; set; }

        public FeederSyntheticMonitorSet MonitorSetBrowser { get; set; }

        public bool IsSyntheticNetworkTypeEnterprise { get; set; }

        public AvailableSyntheticNetworkType SyntheticNetworkType =>
            IsSyntheticNetworkTypeEnterprise ? AvailableSyntheticNetworkType.Enterprise : AvailableSyntheticNetworkType.Public;

        public string CaptureServerUploadUrl { get; set; }

        public string LogServerUrlOverrideConfiguration { get; set; }

        public string ScheduleServerUrlOverrideConfiguration { get; set; }

        /// <summary>The node configuration named in the settings, or null when they name none.</summary>
        public static SyntheticNodeConfigurationData FromSettings()
        {
            const string prefix = nameof(SyntheticNodeConfigurationData) + ".";
            if (!Setting.Values.Keys.Any(key => key.StartsWith(prefix, StringComparison.Ordinal)))
            {
                return null;
            }
            string monitorSet = Setting.String(prefix + nameof(MonitorSetBrowser));
            return new SyntheticNodeConfigurationData
            {
                CoresPerMachine = (byte)Setting.Int(prefix + nameof(CoresPerMachine)),
                MonitorSetBrowser = string.IsNullOrEmpty(monitorSet) ? null
                    : new FeederSyntheticMonitorSet { MonitorTypeBitFlags = (MonitorTypeBitFlags)Enum.Parse(typeof(MonitorTypeBitFlags), monitorSet) },
                IsSyntheticNetworkTypeEnterprise = Setting.Bool(prefix + nameof(IsSyntheticNetworkTypeEnterprise)),
                CaptureServerUploadUrl = Setting.String(prefix + nameof(CaptureServerUploadUrl)),
                LogServerUrlOverrideConfiguration = Setting.String(prefix + nameof(LogServerUrlOverrideConfiguration)),
                ScheduleServerUrlOverrideConfiguration = Setting.String(prefix + nameof(ScheduleServerUrlOverrideConfiguration))
            };
        }
    }

    public static class SyntheticNodeUtility
    {
        public static int MaxParallelJobsSingleObject { get; set; } = Setting.Int("SyntheticNodeUtility.MaxParallelJobsSingleObject");
        public static int MaxParallelJobsEmulated { get; set; } = Setting.Int("SyntheticNodeUtility.MaxParallelJobsEmulated");
        public static int MaxParallelJobsTraceRoute { get; set; } = Setting.Int("SyntheticNodeUtility.MaxParallelJobsTraceRoute");
        public static int MaxParallelJobsDnsTrace { get; set; } = Setting.Int("SyntheticNodeUtility.MaxParallelJobsDnsTrace");
        public static bool AllowBrowserInstanceToMakeRequests { get; set; } = Setting.Bool("SyntheticNodeUtility.AllowBrowserInstanceToMakeRequests");

        public static readonly MonitorTypeBitFlags MonitorTypeBitFlagsAnySyntheticBrowserChromeOrStreaming =
            MonitorTypeBitFlags.SyntheticBrowserChrome | MonitorTypeBitFlags.Streaming;

        public static void AddParameters(ConfigParameterContainer parameters, bool flag)
        {
        }

        public static bool AreAnyMonitorTypeBitFlagsTargeted(MonitorTypeBitFlags wanted, MonitorTypeBitFlags set) => (wanted & set) != 0;
    }
}

namespace MivoRia.Hawk.Common.CaptureServer.Library
{
    public static class CaptureServerUtility
    {
        public static void AddParameters(ConfigParameterContainer parameters, bool a, bool b)
        {
        }
    }
}

namespace MivoRia.Hawk.Common.Synthetic.Transaction
{
    public static class SyntheticTransactionUtility
    {
        public static void AddParameters(ConfigParameterContainer parameters, bool flag)
        {
        }
    }
}

namespace MivoRia.Hawk.Synthetic.Library.BusinessObjects
{
    public static class SyntheticNodeUtility
    {
        public static void AddParameters(ConfigParameterContainer parameters, bool flag)
        {
        }
    }
}

namespace MivoRia.Common.Core.Web
{
    public static class WinHttp
    {
        public static void AddParameters(ConfigParameterContainer parameters, bool flag)
        {
        }

        public static void Init(Logger log, int maxConnections)
        {
            log?.Info($"{nameof(WinHttp)} - {maxConnections} connections");
        }
    }

    public static class WinHttpHostData
    {
        public static void AddParameters(ConfigParameterContainer parameters)
        {
        }
    }
}

namespace MivoRia.Hawk.Synthetic.Library
{
    public static class CommonConfiguration
    {
        public static int MaxProcesses { get; set; } = Setting.Int("CommonConfiguration.MaxProcesses");

        public static void AddParameters(ConfigParameterContainer parameters)
        {
        }

        public static void Init(Logger log)
        {
        }

        public static void InitGatewayServerOverrides(AvailableSyntheticNetworkType type, Logger log) =>
            log?.Info($"{nameof(CommonConfiguration)} - gateway server overrides for {type}");
    }

    public static class DnsTraceUtility { public static void AddParameters(ConfigParameterContainer p) { } }
    public static class FtpUtility { public static void AddParameters(ConfigParameterContainer p) { } }
    public static class PingUtility { public static void AddParameters(ConfigParameterContainer p) { } }
    public static class PortTcpUtility { public static void AddParameters(ConfigParameterContainer p) { } }
    public static class SmtpUtility { public static void AddParameters(ConfigParameterContainer p) { } }
    public static class TraceRouteUtility { public static void AddParameters(ConfigParameterContainer p) { } }
    public class ReverseIPAddressLookupJob : Job { public static void AddParameters(ConfigParameterContainer p) { } }

    public class ApiRealTimeSummaryQueueJobPool : Job
    {
        public static int MaxParallelJobsStatic { get; set; } = Setting.Int("ApiRealTimeSummaryQueueJobPool.MaxParallelJobsStatic");
        public static void AddParameters(ConfigParameterContainer p, bool flag) { }
        public static ApiRealTimeSummaryQueueJobPool Init() => new ApiRealTimeSummaryQueueJobPool();
    }

    public class LogServerResponseQueueJobPool : Job
    {
        public static int MaxParallelJobsStatic { get; set; } = Setting.Int("LogServerResponseQueueJobPool.MaxParallelJobsStatic");
        public static void AddParameters(ConfigParameterContainer p, bool flag) { }
        public static LogServerResponseQueueJobPool Init() => new LogServerResponseQueueJobPool();
    }

    public class ScheduleServerResponseQueueJobPool : Job
    {
        public static int MaxParallelJobsStatic { get; set; } = Setting.Int("ScheduleServerResponseQueueJobPool.MaxParallelJobsStatic");
        public static void AddParameters(ConfigParameterContainer p, bool flag) { }
        public static ScheduleServerResponseQueueJobPool Init() => new ScheduleServerResponseQueueJobPool();
    }

    public class UploadCaptureFileJobPool : Job
    {
        public static int MaxUploadJobs { get; set; } = Setting.Int("UploadCaptureFileJobPool.MaxUploadJobs");
        public static void AddParameters(ConfigParameterContainer p, bool flag) { }
        public static UploadCaptureFileJobPool Init() => new UploadCaptureFileJobPool();
    }

    public class BrowserResultsQueueJobPool : Job
    {
        public static void AddParameters(ConfigParameterContainer p) { }
        public static BrowserResultsQueueJobPool Init(bool flag) => new BrowserResultsQueueJobPool();
    }

    public class DnsTraceResultsJobPool : Job
    {
        public static int MaxQueueSizeDnsTraceResultsJobs { get; set; } = Setting.Int("DnsTraceResultsJobPool.MaxQueueSizeDnsTraceResultsJobs");
        public static void AddParameters(ConfigParameterContainer p, bool flag) { }
        public static DnsTraceResultsJobPool Init() => new DnsTraceResultsJobPool();
    }

    public class TraceRouteResultsJobPool : Job
    {
        public static int MaxQueueSizeTraceRouteResultsJobs { get; set; } = Setting.Int("TraceRouteResultsJobPool.MaxQueueSizeTraceRouteResultsJobs");
        public static void AddParameters(ConfigParameterContainer p, bool flag) { }
        public static TraceRouteResultsJobPool Init() => new TraceRouteResultsJobPool();
    }

    public class EmulatedWinHttpJobPool : Job
    {
        public static int MaxThreadsPerHost { get; set; } = Setting.Int("EmulatedWinHttpJobPool.MaxThreadsPerHost");
        public static int MaxHostsPerJob { get; set; } = Setting.Int("EmulatedWinHttpJobPool.MaxHostsPerJob");
        public static void AddParameters(ConfigParameterContainer p) { }
        public static EmulatedWinHttpJobPool Init() => new EmulatedWinHttpJobPool();
    }

    public class AsnLookupJob : Job
    {
        public static bool IsActive { get; set; } = Setting.Bool("AsnLookupJob.IsActive");
        public static void AddParameters(ConfigParameterContainer p) { }
        public static AsnLookupJob Init() => new AsnLookupJob();
    }

    public class DebugOnErrorCacheJob : Job
    {
        public static bool IsActive { get; set; } = Setting.Bool("DebugOnErrorCacheJob.IsActive");
        public static void AddParameters(ConfigParameterContainer p) { }
        public static DebugOnErrorCacheJob Init() => new DebugOnErrorCacheJob();
    }

    public class DnsExperienceNameServerCacheJob : Job
    {
        public static bool IsActive { get; set; } = Setting.Bool("DnsExperienceNameServerCacheJob.IsActive");
        public static void AddParameters(ConfigParameterContainer p) { }
        public static DnsExperienceNameServerCacheJob Init() => new DnsExperienceNameServerCacheJob();
    }

    public class ReverseIPAddressLookupCacheJob : Job
    {
        public static bool IsActive { get; set; } = Setting.Bool("ReverseIPAddressLookupCacheJob.IsActive");
        public static void AddParameters(ConfigParameterContainer p) { }
        public static ReverseIPAddressLookupCacheJob Init() => new ReverseIPAddressLookupCacheJob();
    }

    public class ChromeBrowserAutoInstall : Job
    {
        public static bool IsActive { get; set; } = Setting.Bool("ChromeBrowserAutoInstall.IsActive");
        public static void AddParameters(ConfigParameterContainer p) { }
        public static ChromeBrowserAutoInstall Init() => new ChromeBrowserAutoInstall();
    }

    public class IEBrowserManagerJob : Job
    {
        public int MaxProcessesActual { get; set; }
    }

    /// <summary>Manages the Chrome processes; the stand-in starts none, so it has none to kill.</summary>
    public class ChromeBrowserManagerJob : Job
    {
        public int MaxProcessesActual { get; private set; }

        public static void AddParameters(ConfigParameterContainer p) { }

        /// <summary>One process per core, at most CommonConfiguration.MaxProcesses.</summary>
        public static ChromeBrowserManagerJob Init(byte coresPerMachine) => new ChromeBrowserManagerJob
        {
            MaxProcessesActual = coresPerMachine > 0 ? Math.Min(coresPerMachine, CommonConfiguration.MaxProcesses) : CommonConfiguration.MaxProcesses
        };

        public static void ForceKillChildProcesses()
        {
        }
    }

    public class ScheduleServerRequestJob : Job
    {
        public static bool IsBrowserChromeActive { get; set; } = Setting.Bool("ScheduleServerRequestJob.IsBrowserChromeActive");

        public int BrowserSlots { get; private set; }

        public ChromeBrowserManagerJob ChromeManagerJob { get; set; }

        public static void AddParameters(ConfigParameterContainer p, bool flag) { }

        public static ScheduleServerRequestJob Init(bool flag, int browserSlots, int id) =>
            new ScheduleServerRequestJob { BrowserSlots = browserSlots };
    }

    /// <summary>The on-premise scheduler of every non-browser test type; enabled while it has job slots.</summary>
    public class NonBrowserScheduleServerRequestJob : Job
    {
        public static bool IsActive { get; set; } = Setting.Bool("NonBrowserScheduleServerRequestJob.IsActive");

        public int MaxParallelJobsSingleObject { get; } = SyntheticNodeUtility.MaxParallelJobsSingleObject;

        public int MaxParallelJobsEmulated { get; } = SyntheticNodeUtility.MaxParallelJobsEmulated;

        public bool IsEnabled => MaxParallelJobsSingleObject + MaxParallelJobsEmulated > 0;

        public static void AddParameters(ConfigParameterContainer p) { }

        public static NonBrowserScheduleServerRequestJob Init() => new NonBrowserScheduleServerRequestJob();
    }

    public class SyntheticNodeConfigurationJob : Job
    {
        public static SyntheticNodeConfigurationData ConfigurationDataCurrent { get; set; } = SyntheticNodeConfigurationData.FromSettings();

        public static void AddParameters(ConfigParameterContainer p) { }

        public static SyntheticNodeConfigurationJob Init() => new SyntheticNodeConfigurationJob();

        public void InitializeConfiguration()
        {
        }

        public void DoWork()
        {
        }
    }

    public class BrowserVersionsJob : Job
    {
        public static BrowserVersionsJob Init() => new BrowserVersionsJob();

        public void InitializeConfiguration()
        {
        }

        public void DoWork()
        {
        }
    }

    public static class LocalWebServerJob { public static void Init() { } }
    public static class SingleObjectWinHttpJobPool { public static void Init() { } }
    public static class TraceRouteTestJobPool { public static void Init() { } }
    public static class DnsTraceTestJobPool { public static void Init() { } }

    public class SingleObjectScheduleServerRequestJob : Job { public static SingleObjectScheduleServerRequestJob Init() => new SingleObjectScheduleServerRequestJob(); }
    public class EmulatedScheduleServerRequestJob : Job { public static EmulatedScheduleServerRequestJob Init() => new EmulatedScheduleServerRequestJob(); }
    public class TraceRouteScheduleServerRequestJob : Job { public static TraceRouteScheduleServerRequestJob Init() => new TraceRouteScheduleServerRequestJob(); }
    public class DnsTraceScheduleServerRequestJob : Job { public static DnsTraceScheduleServerRequestJob Init() => new DnsTraceScheduleServerRequestJob(); }

    public class DivisionGlobalVariableDataCacheJob : Job
    {
        public static DivisionGlobalVariableDataCacheJob Init(AvailableApplicationType type) => new DivisionGlobalVariableDataCacheJob();
    }
}
