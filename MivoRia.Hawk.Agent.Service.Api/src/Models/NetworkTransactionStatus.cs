using Mivoria.Hawk.Agent.Common.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using Mivoria.Hawk.Agent.Common;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
    /// <summary>
    /// Represents an individual network transaction status for a network configuration operation.
    /// </summary>
    public class NetworkTransactionStatus : INetworkTransactionStatus
    {

        /// <summary>
        /// Only ip_address uses the concrete IpAddress type; proxy, dns and wifi are interfaces and
        /// may hold any implementation.
        /// </summary>
        public IpAddress ip_address { get; set; }
        public IProxyConfig proxy { get; set; }
        public IDnsConfiguration dns { get; set; }
        public IWifiConfiguration wifi { get; set; }

    }
}
