/*
 * Builds the node service's job pool from static settings and checks which schedulers, browser
 * manager and prerequisite pools it holds, then checks start-up logging, shutdown of tester
 * processes and installer metadata. NodeServiceUnderTest exposes the protected start-up and stop
 * steps. Each test builds a fresh instance after the constructor has reset the statics, so a case
 * changes only the settings it is about. The shared xUnit collection keeps these tests from
 * running in parallel with each other, or with other tests in that collection, while the statics
 * change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using MivoRia.Common.Core.Threading;
using MivoRia.Hawk.Common.BackEndDataObjects.Feeder;
using MivoRia.Hawk.Common.BackEndDataObjects.SyntheticNode;
using MivoRia.Hawk.Synthetic.Library;
using MivoRia.Hawk.Synthetic.Service;
using Xunit;

namespace MivoRia.Tests
{
    /// <summary>The node service as the service host drives it.</summary>
    public class NodeServiceUnderTest : HawkSyntheticNodeService
    {
        /// <summary>
        /// Runs AddParameters and then GetParameters before reading JobPoolObject, so the returned
        /// pool is the one produced after both steps have run against the current static settings.
        /// </summary>
        public JobPool BuildJobs()
        {
            AddParameters();
            GetParameters();
            return JobPoolObject;
        }

        /// <summary>
        /// Calls OnStart with an empty argument array, as a host starting the service with no
        /// arguments would.
        /// </summary>
        public void Start() => OnStart(new string[0]);

        public void StopFromHost() => StopService(true);
    }

    [Collection(NodeServiceCollection.Name)]
    public class NodeServiceTests
    {
        /// <summary>
        /// xUnit creates a new instance for every test, so this runs before each one. It restores
        /// the baseline: no configuration data, browser and non-browser schedulers off, two
        /// single-object jobs, one trace-route job and no emulated or DNS trace jobs.
        /// </summary>
        public NodeServiceTests()
        {
            SyntheticNodeConfigurationJob.ConfigurationDataCurrent = null;
            SyntheticNodeUtility.MaxParallelJobsSingleObject = 2;
            SyntheticNodeUtility.MaxParallelJobsEmulated = 0;
            SyntheticNodeUtility.MaxParallelJobsTraceRoute = 1;
            SyntheticNodeUtility.MaxParallelJobsDnsTrace = 0;
            SyntheticNodeUtility.AllowBrowserInstanceToMakeRequests = false;
            CommonConfiguration.MaxProcesses = 4;
            ScheduleServerRequestJob.IsBrowserChromeActive = false;
            NonBrowserScheduleServerRequestJob.IsActive = false;
            DnsTraceResultsJobPool.MaxQueueSizeDnsTraceResultsJobs = 10;
        }

        private static Type[] Types(JobPool pool) => pool.Jobs.Select(job => job.GetType()).ToArray();

        [Fact]
        public void DefaultPoolHasNoBrowserSlotsAndThePerTypeSchedulers()
        {
            // With the baseline, the pool gets the single-object and trace-route schedulers, whose
            // limits are above zero, but no emulated one. The DNS trace results pool is still a
            // prerequisite even though its job limit is zero.
            JobPool pool = new NodeServiceUnderTest().BuildJobs();
            var scheduler = pool.Jobs.OfType<ScheduleServerRequestJob>().Single();
            Assert.Equal(0, scheduler.BrowserSlots);
            Assert.Contains(typeof(SingleObjectScheduleServerRequestJob), Types(pool));
            Assert.Contains(typeof(TraceRouteScheduleServerRequestJob), Types(pool));
            Assert.DoesNotContain(typeof(EmulatedScheduleServerRequestJob), Types(pool));
            Assert.DoesNotContain(typeof(NonBrowserScheduleServerRequestJob), Types(pool));
            Assert.Contains(pool.PreRequisites, job => job is DnsTraceResultsJobPool);
            Assert.Contains(pool.PreRequisites, job => job is LogServerResponseQueueJobPool);
        }

        [Fact]
        public void ChromeMonitorSetAddsTheManagerAndASchedulerSizedToIt()
        {
            // CoresPerMachine of 3 is below CommonConfiguration.MaxProcesses of 4, and the asserts
            // expect both the Chrome manager's process count and the scheduler's browser slots to
            // follow the 3.
            SyntheticNodeConfigurationJob.ConfigurationDataCurrent = new SyntheticNodeConfigurationData
            {
                CoresPerMachine = 3,
                MonitorSetBrowser = new FeederSyntheticMonitorSet { MonitorTypeBitFlags = MonitorTypeBitFlags.SyntheticBrowserChrome }
            };
            ScheduleServerRequestJob.IsBrowserChromeActive = true;
            JobPool pool = new NodeServiceUnderTest().BuildJobs();
            var chrome = pool.Jobs.OfType<ChromeBrowserManagerJob>().Single();
            var scheduler = pool.Jobs.OfType<ScheduleServerRequestJob>().Single();
            Assert.Equal(3, chrome.MaxProcessesActual);
            Assert.Equal(3, scheduler.BrowserSlots);
            // The scheduler must hold the same manager instance that sits in the pool.
            Assert.Same(chrome, scheduler.ChromeManagerJob);
        }

        [Fact]
        public void EnterpriseNetworkUsesTheNonBrowserScheduler()
        {
            // With an enterprise network and the non-browser scheduler active, that one scheduler
            // replaces the per-type single-object and trace-route schedulers.
            SyntheticNodeConfigurationJob.ConfigurationDataCurrent = new SyntheticNodeConfigurationData { IsSyntheticNetworkTypeEnterprise = true };
            NonBrowserScheduleServerRequestJob.IsActive = true;
            JobPool pool = new NodeServiceUnderTest().BuildJobs();
            Assert.Contains(typeof(NonBrowserScheduleServerRequestJob), Types(pool));
            Assert.DoesNotContain(typeof(SingleObjectScheduleServerRequestJob), Types(pool));
            Assert.DoesNotContain(typeof(TraceRouteScheduleServerRequestJob), Types(pool));
        }

        [Fact]
        public void StartReplaysThePreStartLogIntoTheConfiguredLogger()
        {
            var service = new NodeServiceUnderTest();
            string path = service.Log.LogFilePath;
            // Deleting the file first means the text read back holds only this run's output.
            File.Delete(path);
            var temporary = service.Log;
            service.BuildJobs();
            service.Start();
            Assert.NotSame(temporary, service.Log);
            string text = File.ReadAllText(path);
            // The pre-start lines are written again after the replay marker, and the new logger's
            // own "JobPool - started" line comes before that marker. So the replay happens after
            // the pool has started.
            int replay = text.IndexOf("Pre Startup Logging Begin", StringComparison.Ordinal);
            Assert.Contains("InitBrowserMonitorJobs - no browser monitors enabled", text.Substring(replay));
            Assert.True(text.IndexOf("JobPool - started", StringComparison.Ordinal) < replay);
            service.StopFromHost();
        }

        [Fact]
        public void StopKillsTheTesterProcesses()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string tester = Path.Combine(folder, "snsvctest.exe");
            // Copies /bin/sleep under a tester process name, so the test needs a Unix-like host.
            // The 60-second sleep outlasts the 10-second wait below, so an exit within it means
            // the stop killed the process.
            File.Copy("/bin/sleep", tester);
            using (Process process = Process.Start(tester, "60"))
            {
                new NodeServiceUnderTest().StopFromHost();
                Assert.True(process.WaitForExit(10000));
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void InstallerRegistersTheAssemblyTitleAndDescription()
        {
            var installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("HawkSyntheticNodeService", installer.ServiceName);
            Assert.Equal("MivoRia Hawk synthetic node service", installer.Description);
        }
    }

    /// <summary>The node service's tests and the API's share the monitor page and the tester processes.</summary>
    [CollectionDefinition(Name)]
    public class NodeServiceCollection : ICollectionFixture<ApiHost>
    {
        public const string Name = "node service";
    }
}
