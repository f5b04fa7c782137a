/*
 * Wraps a network change identifier. NewInstance turns a nullable long into an instance, or
 * returns null when no value is given.
 */
using System;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  public class NetworkChangeId : INetworkChangeId
  {
    public Guid Value { get; internal set; }

    public NetworkChangeId(long value)
    {
    }

    public static NetworkChangeId NewInstance(long? value)
    {
      if (value != null)
      {
        return new NetworkChangeId(value.Value);
      }
      else {
        return null;
      }
    }
  }
}
