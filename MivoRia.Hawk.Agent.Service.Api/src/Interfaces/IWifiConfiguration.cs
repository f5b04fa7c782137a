/*
 * Requested wifi settings: ssid, a WifiSecurityType and the secret key.
 */
namespace MivoRia.Hawk.Agent.Service.Api.Interfaces
{
    public interface IWifiConfiguration
    {
        string ssid { get; set; }
        WifiSecurityType secType { get; set; }
        string secretKey { get; set; }
    }
}
