using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
    /// <summary>
    /// Represents the current WIFI configuration on the device.
    /// </summary>
    public class WifiConfiguration:IWifiConfiguration
    {
        /// <summary>
        /// Gets or sets the SSID.
        /// </summary>
        public string ssid { get; set; }

        /// <summary>
        /// Gets or sets the security type.
        /// </summary>
        public WifiSecurityType secType { get; set; }


        /// <summary>
        /// Gets or sets the security credential.
        /// </summary>
        public string secretKey { get; set; }
    }
}
