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

        public IProxyConfig OldStyleProxyConfig { get; set; }

        /// <summary>
        /// Null members other than IpAddress simply print as empty, but IpAddress.ToString() is
        /// called directly, so it must be set or this throws NullReferenceException.
        /// </summary>
        public override string ToString() => $"Proxy:{this.Proxy}{Environment.NewLine}" +
                                             $"Dns:{this.Dns}{Environment.NewLine}" +
                                             $"Wifi:{this.Wifi}{Environment.NewLine}" +
                                             $"OldProxyStyle:{this.OldStyleProxyConfig}{Environment.NewLine}" +
                                             $"IP:{this.IpAddress.ToString()}";
    }
}
