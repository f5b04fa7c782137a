/*
 * Loads a monitor plug-in with socket and DNS providers, runs a single URL through a command
 * session, and pulls out the one step and metric set that such a run produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MivoRia.Agent.Monitor.Domain.Entities;
using MivoRia.Agent.Monitor.Sdk.Host;
using MivoRia.Agent.Monitor.Sdk.Interfaces;

namespace MivoRia.Tests
{
    /// <summary>Drives a plug-in the way the test engine does, with the stand-in SDK's providers.</summary>
    internal static class PluginHost
    {
        /// <summary>
        /// The providers are set through IRequiresProvider before Initialize. The DNS resolver
        /// shares the host's timing provider, and a test may pass its own sockets in place of a
        /// fresh SocketServicesProvider.
        /// </summary>
        public static ITestMonitor Load(ITestMonitor monitor, ISocketServicesProvider sockets = null)
        {
            var host = new HostContext();
            ((IRequiresProvider<ISocketServicesProvider>)monitor).Provider = sockets ?? new SocketServicesProvider();
            ((IRequiresProvider<IDnsResolverProvider>)monitor).Provider = new DnsResolverProvider(host.TimingProvider);
            monitor.Initialize(host);
            return monitor;
        }

        public static ITestResults Run(ITestMonitor monitor, string url, IDictionary<string, object> capabilities = null,
            CancellationToken token = default(CancellationToken), ISocketServicesProvider sockets = null)
        {
            // Opens a session with the given capabilities, or an empty set, sends one Get for the
            // URL, and ends the session to collect its results.
            ICommandExecutorSession session = Load(monitor, sockets).CreateTestSession(token);
            session.ExecuteCommand(new NewSessionCommand(new TestMonitorCapabilities(capabilities ?? new Dictionary<string, object>())));
            session.ExecuteCommand(new GetCommand(new Uri(url)));
            return ((ICommandExecutorSessionTemporary)session).EndSession();
        }

        /// <summary>Runs a test peer on its own thread, so a busy thread pool cannot delay it.</summary>
        public static void Background(Action action) => new Thread(() => action()) { IsBackground = true }.Start();

        /// <summary>
        /// Single throws unless there is exactly one monitor result with exactly one step, so a run
        /// that records more or fewer fails here.
        /// </summary>
        public static IStepResults Step(ITestResults results) => results.MonitorResults.Single().StepResults.Single();

        public static IReadOnlyDictionary<string, object> Metric(ITestResults results) => Step(results).Metrics.Single().MetricData;
    }
}
