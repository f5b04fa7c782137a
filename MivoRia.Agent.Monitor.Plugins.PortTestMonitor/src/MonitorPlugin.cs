namespace MivoRia.Agent.Monitor.Plugins.PortTestMonitor
{
    using System.Threading;
    using MivoRia.Agent.Monitor.Plugins.NtpTestMonitor;
    using MivoRia.Agent.Monitor.Sdk.Interfaces;

    /// <summary>
    /// Entry point the agent loads; it handles URLs of the cp-tcp, cp-tcps and cp-udp schemes.
    /// </summary>
    public class MonitorPlugin
        : ITestMonitor,
          IRequiresProvider<ISocketServicesProvider>,
          IRequiresProvider<IDnsResolverProvider>
    {
        private static readonly string[] MonitorSchemeIds =
            { Constants.MonitorSchemeId, Constants.MonitorSecureSchemeId, Constants.MonitorUdpSchemeId };

        private MonitorContext _context;
        private IDnsResolverProvider _dnsProvider;
        private ISocketServicesProvider _socketsProvider;

        string ITestMonitor.Name => Constants.MonitorName;

        string[] ITestMonitor.SchemeIds => MonitorSchemeIds;

        /// <summary>
        /// The host sets both providers before Initialize, which copies them into the context.
        /// </summary>
        ISocketServicesProvider IRequiresProvider<ISocketServicesProvider>.Provider
        {
            get => _socketsProvider;
            set => _socketsProvider = value;
        }

        IDnsResolverProvider IRequiresProvider<IDnsResolverProvider>.Provider
        {
            get => _dnsProvider;
            set => _dnsProvider = value;
        }

        ICommandExecutorSession ITestMonitor.CreateTestSession(CancellationToken cancellationToken) =>
            new CommandExecutorSession(_context, cancellationToken);

        void ITestMonitor.Initialize(ITestMonitorHostContext hostContext) =>
            _context = new MonitorContext(hostContext, _dnsProvider, _socketsProvider);
    }
}
