using MivoRia.Hawk.Agent.Service.Api.Interfaces;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
    /// <summary>
    /// Represents the current WIFI configuration on the device.
    /// </summary>
    public class WifiProperties:IWifiProperties
    {
        /// <summary>
        /// Gets or sets wifi status.
        /// </summary>
        public bool status { get; set; }

        /// <summary>
        /// Gets or sets the SSID.
        /// </summary>
        public string ssid { get; set; }

        /// <summary>
        /// Gets or sets adapter name.
        /// </summary>
        public string adapterName { get; set; }
    }
}
