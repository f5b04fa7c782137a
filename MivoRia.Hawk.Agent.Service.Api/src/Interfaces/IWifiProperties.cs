/*
 * NetworkMediator sets status to whether ssid is non-empty and leaves adapterName unset.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface IWifiProperties
    {
        bool status { get; set; }
        string ssid { get; set; }
        string adapterName { get; set; }
    }
}
