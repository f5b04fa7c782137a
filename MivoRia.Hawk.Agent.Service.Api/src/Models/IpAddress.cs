/*
 * Holds an address string and prefix length with value equality: instances match when addresses
 * are equal ignoring case and prefix lengths are equal.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  public class IpAddress : IIpAddress
  {
    public IpAddress() {}

    public string address { get; set; }
    public int prefix_length { get; set; }

    public bool Equals(IpAddress other)
    {
        if (other == null)
            return false;

        if (Object.ReferenceEquals(other, this))
            return true;

        // For example "FE80::1"/64 equals "fe80::1"/64 but not "fe80::1"/48; two null addresses
        // also compare equal.
        return string.Equals(this.address, other.address, StringComparison.InvariantCultureIgnoreCase)
            && this.prefix_length == other.prefix_length;
    }
    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        if (this == obj)
            return true;

        // A derived type never matches here, even with equal fields.
        if (obj.GetType() != this.GetType())
            return false;

        return this.Equals(obj as IpAddress);
    }
  }
}
