/*
 * Shared names and scheme identifiers for the port test monitor; MonitorName is also the name
 * TestSessionBase passes to its base session.
 */
namespace MivoRia.Agent.Monitor.Plugins.PortTestMonitor
{
    ///<summary>
    /// Shared constants for the logic.
    ///</summary>
    internal static class Constants
    {
        public const string MonitorName = "Mivoria TCP/IP Port-TCP/Port-UDP Test Monitor";
        public const string MonitorSchemeId = "cp-tcp";
        public const string MonitorSecureSchemeId = "cp-tcps";
        public const string MonitorUdpSchemeId = "cp-udp";
        public const string ShortMonitorName = "PORT-TCP/PORT-UDP";
    }
}
