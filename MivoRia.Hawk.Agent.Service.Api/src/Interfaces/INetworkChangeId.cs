/*
 * Adds nothing to IBaseId<Guid>; it only gives Guid ids their own type.
 */
using System;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface INetworkChangeId : IBaseId<Guid>
    {
    }
}
