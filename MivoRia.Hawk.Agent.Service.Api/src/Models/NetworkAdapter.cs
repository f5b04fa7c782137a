/*
 * Holds one network adapter's IP addresses, DNS server addresses and MAC address as settable
 * properties, and a read-only wifi_properties tuple.
 */
using System;
using System.Collections.Generic;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  public class NetworkAdapter : INetworkAdapter
  {
    public IEnumerable<IIpAddress> addresses { get; set; }
    public IEnumerable<IIpAddress> dns_addresses { get; set; }
    public string mac_address { get; set; }
    public Tuple<bool, string, string> wifi_properties { get; }

    public NetworkAdapter() {}
  }
}
