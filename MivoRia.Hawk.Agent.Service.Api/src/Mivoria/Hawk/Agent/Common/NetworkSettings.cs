using System.IO;
using Mivoria.Hawk.Agent.Common.Interfaces;
using Newtonsoft.Json.Linq;

namespace Mivoria.Hawk.Agent.Common
{
    public static class NetworkSettingsConstants
    {
        /// <summary>
        /// The network settings file: JSON with proxy, dns and wifi sections.
        /// </summary>
        public const string SettingsFilePath = "/var/meldalor/hawk/syntheticnode/network_settings.json";
    }
}

namespace Mivoria.Hawk.Agent.Common.Interfaces
{
    public interface IProxyConfig
    {
    }
}

namespace Mivoria.Hawk.Agent.Common.Models
{
    /// <summary>
    /// The proxy section of the network settings file.
    /// </summary>
    public class ProxyConfig : IProxyConfig
    {
        public bool use_fixed { get; set; }

        public string fixed_host { get; set; }

        public string fixed_port { get; set; }

        public static ProxyConfig FromNetworkSettingsFile()
        {
            return JObject.Parse(File.ReadAllText(NetworkSettingsConstants.SettingsFilePath))["proxy"]?.ToObject<ProxyConfig>() ?? new ProxyConfig();
        }

        /// <summary>
        /// "host:port"; an empty host gives a leading ':', which means no proxy.
        /// </summary>
        public string GenerateFixedProxyConfig() => $"{fixed_host}:{fixed_port}";

        public override string ToString() => use_fixed ? GenerateFixedProxyConfig() : "none";
    }
}
