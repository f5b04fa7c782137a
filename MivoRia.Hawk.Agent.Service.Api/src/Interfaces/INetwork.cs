/*
 * Describes the network report that NetworkMediator.GetNetworkSettings builds: every interface
 * address, per-adapter details, and the proxy, dns and wifi values taken from the settings file.
 */
using System.Collections.Generic;
using Mivoria.Hawk.Agent.Common.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface INetwork
    {
        IEnumerable<IIpAddress> ip_addresses { get; set; }
        IEnumerable<INetworkAdapter> network_adapters { get; set; }
        IEnumerable<KeyValuePair<string, IProxyConfig>> proxies { get; set; }
        IDnsConfiguration dns { get; set; }
        IWifiProperties wifi_properties { get; set; }
    }
}
