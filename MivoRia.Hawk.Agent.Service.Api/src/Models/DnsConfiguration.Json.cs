using Newtonsoft.Json.Linq;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
    public partial class DnsConfiguration
    {
        /// <summary>
        /// Reads the dns section of the network settings file.
        /// </summary>
        public static DnsConfiguration FromJson(string json)
        {
            return JObject.Parse(json)["dns"]?.ToObject<DnsConfiguration>() ?? new DnsConfiguration();
        }
    }
}
