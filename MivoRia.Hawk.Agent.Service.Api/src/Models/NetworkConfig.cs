/*
 * Holds one set of network settings (proxy, IP address, DNS, Wi-Fi and an old-style proxy) with no
 * logic of its own; the shared transaction state keeps one as the next config and one as the last,
 * and ToString prints each member on its own labelled line.
 */
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using Mivoria.Hawk.Agent.Common.Interfaces;
using System;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
    public class NetworkConfig
    {

        public IProxyConfig Proxy { get; set; }


        public IpAddress IpAddress { get; set; }


        public IDnsConfiguration Dns { get; set; }

        public IWifiConfiguration Wifi { get; set; }

        /// <summary>
        /// ToString prints this member under the label "OldProxyStyle", not under its property
        /// name.
        /// </summary>
        public IProxyConfig OldStyleProxyConfig { get; set; }

        /// <summary>
        /// Null members, IpAddress among them, print as empty.
        /// </summary>
        public override string ToString() => $"Proxy:{this.Proxy}{Environment.NewLine}" +
                                             $"Dns:{this.Dns}{Environment.NewLine}" +
                                             $"Wifi:{this.Wifi}{Environment.NewLine}" +
                                             $"OldProxyStyle:{this.OldStyleProxyConfig}{Environment.NewLine}" +
                                             $"IP:{this.IpAddress}";
    }
}
