using System.Collections.Generic;
using Mivoria.Hawk.Agent.Common.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using Mivoria.Hawk.Agent.Common;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
    /// <summary>
    /// Represents the current network model on the device.
    /// </summary>
    public class Network:INetwork
    {

        /// <summary>
        /// Snake_case member names are kept as they stand; they are the field names this model
        /// carries.
        /// </summary>
        public IEnumerable<IIpAddress> ip_addresses { get; set; }

        public IEnumerable<INetworkAdapter> network_adapters { get; set; }

        /// <summary>
        /// Proxies are a sequence of key/value pairs rather than a dictionary, so duplicate keys
        /// are not rejected here.
        /// </summary>
        public IEnumerable<KeyValuePair<string, IProxyConfig>> proxies { get; set; }

        public IDnsConfiguration dns { get; set; }

        /// <summary>
        /// Gets or sets current Wifi network information
        /// </summary>
        public IWifiProperties wifi_properties { get; set; }

    }
}
