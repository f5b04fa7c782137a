/*
 * Holds one adapter's unicast and DNS addresses and its MAC address. NetworkMediator fills those
 * three and leaves the read-only wifi_properties tuple unset.
 */
using System;
using System.Collections.Generic;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface INetworkAdapter
    {
        IEnumerable<IIpAddress> addresses { get; set; }
        IEnumerable<IIpAddress> dns_addresses { get; set; }
        string mac_address { get; set; }
        Tuple<bool, string, string> wifi_properties { get; }
    }
}
