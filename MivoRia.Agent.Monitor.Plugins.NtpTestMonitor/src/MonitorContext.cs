/*
 * Carries the host context and the DNS and socket providers that every session of this plugin
 * shares. The convenience properties read through to the host context on each access.
 * CurrentTimestamp therefore asks the timing provider anew on every read and returns a fresh
 * timestamp each time.
 */
using MivoRia.Agent.Monitor.Domain.DataTypes;
using MivoRia.Agent.Monitor.Sdk.Interfaces;

namespace MivoRia.Agent.Monitor.Plugins.NtpTestMonitor
{
    internal class MonitorContext
    {
        public MonitorContext(ITestMonitorHostContext hostContext, 
            IDnsResolverProvider dnsProvider,
            ISocketServicesProvider socketsProvider)
        {
            HostContext = hostContext;
            DnsProvider = dnsProvider;
            SocketsProvider = socketsProvider;

        }


        public ITestMonitorHostContext HostContext { get; private set; }

        public IDnsResolverProvider DnsProvider { get; private set; }

        public ISocketServicesProvider SocketsProvider { get; private set; }



        #region Convenience

        public ILoggerServices LoggerServices
        {
            get { return HostContext.Logger; }
        }

        public ITimingProvider TimingProvider
        {
            get { return HostContext.TimingProvider; }
        }

        public Timestamp CurrentTimestamp
        {
            // Each read makes a new call, so two reads give two different instants.
            get { return TimingProvider.GetTimestamp(); }
        }

        #endregion
    }
}
