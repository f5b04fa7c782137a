/*
 * Mirrors the five operations of INetworkMediator, but every call returns an IResults, so errors
 * and results reach the caller together.
 */
using System.Collections.Generic;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface INetworkModel
    {
        IResults GetNetworkSettings();
        IResults BeginNetworkSettingsChangeTransaction(IDictionary<string, object> requestBody);
        IResults AbortNetworkSettingsChangeTransaction(string changeId);
        IResults GetNetworkChangeTransactionSettings(string changeId);
        IResults CommitNetworkSettingsChangeTransaction(string changeId);
    }
}
