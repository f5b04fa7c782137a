/*
 * Adds nothing to IBaseId<Guid>; it only gives test ids their own type.
 */
using System;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface ITestId : IBaseId<Guid>
    {
    }
}
