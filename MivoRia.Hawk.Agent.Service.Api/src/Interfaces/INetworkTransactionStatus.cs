/*
 * Holds the pending settings of an open change as NetworkMediator copies them from the request.
 * Parts that were not requested stay null.
 */
using Mivoria.Hawk.Agent.Common.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;

namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface INetworkTransactionStatus
    {
        IpAddress ip_address { get; set; }
        IProxyConfig proxy { get; set; }
        IDnsConfiguration dns { get; set; }
        IWifiConfiguration wifi { get; set; }
    }
}
