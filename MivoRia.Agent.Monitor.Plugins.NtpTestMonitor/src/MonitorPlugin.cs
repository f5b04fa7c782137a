/*
 * Plugin entry point for the "cp-ntp" scheme. The host fills in the socket and DNS providers
 * through the IRequiresProvider setters. Initialize then bundles those providers with the host
 * context into one MonitorContext. CreateTestSession hands that context to each new command
 * executor, so Initialize must run before any session is created.
 */
using MivoRia.Agent.Monitor.Sdk.Interfaces;
using System.Threading;

namespace MivoRia.Agent.Monitor.Plugins.NtpTestMonitor
{
    public class MonitorPlugin
        : ITestMonitor,
          IRequiresProvider<ISocketServicesProvider>,
          IRequiresProvider<IDnsResolverProvider>
    {
        #region ITestMonitor


        string ITestMonitor.Name
        {
            get { return "Mivoria Network Time Protocol (NTP) Text Monitor"; }
        }


        string[] ITestMonitor.SchemeIds
        {
            get { return MonitorSchemeIds; }
        }


        ISocketServicesProvider IRequiresProvider<ISocketServicesProvider>.Provider
        {
            get { return _socketsProvider; }
            set { _socketsProvider = value; }
        }


        IDnsResolverProvider IRequiresProvider<IDnsResolverProvider>.Provider
        {
            get { return _dnsProvider; }
            set { _dnsProvider = value; }
        }


        ICommandExecutorSession ITestMonitor.CreateTestSession(CancellationToken cancellationToken)
        {
            return new CommandExecutorSession(_context, cancellationToken);
        }


        void ITestMonitor.Initialize(ITestMonitorHostContext hostContext)
        {
            // Captures the providers as they stand now: if a provider is set after this call, the
            // context never sees it. Providers left unset are stored as null.
            _context = new MonitorContext(hostContext, _dnsProvider, _socketsProvider);
        }


        #endregion



        #region Internal

        /// <summary>
        /// The single URL scheme this plugin accepts.
        /// </summary>
        private static readonly string[] MonitorSchemeIds = new string[] { "cp-ntp" };

        private MonitorContext _context;

        private IDnsResolverProvider _dnsProvider;

        private ISocketServicesProvider _socketsProvider; 

        #endregion
    }
}
