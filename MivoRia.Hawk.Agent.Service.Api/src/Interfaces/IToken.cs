/*
 * Pairs a Guid bearer token with agent information and the time it expires.
 */
using System;
using MivoRia.Common.Shared.Core.Utility;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface IToken
    {
        AgentInfo AgentInfo { get; set; }
        Guid BearerToken { get; set; }
        DateTime ExpiryTime { get; set; }
    }
}
