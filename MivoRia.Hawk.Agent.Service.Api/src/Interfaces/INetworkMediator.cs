/*
 * Runs a network change keyed by a change id string. Begin returns the id, and Get, Abort and
 * Commit act only while that id is the open one. In NetworkMediator, any other id makes them
 * return null or false.
 */
using System.Collections.Generic;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface INetworkMediator
    {
        string CommonHttpProxyServerHost { get; }
        string CommonHttpProxyServerHostPort { get; }
        string GetNetworkSettings();
        string BeginNetworkSettingsChangeTransaction(IDictionary<string, object> requestBody);
        bool AbortNetworkSettingsChangeTransaction(string changeId);
        INetworkTransactionStatus GetNetworkChangeTransactionSettings(string changeId);
        bool CommitNetworkSettingsChangeTransaction(string changeId);
    }
}
