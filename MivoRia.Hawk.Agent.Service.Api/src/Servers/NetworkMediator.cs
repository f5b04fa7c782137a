/*
 * Reports the host's addresses together with the proxy, dns and wifi held in the settings file,
 * and drives a change that is begun, read, then committed or aborted. The change lives in
 * NetworkTransactionSharedState, a container singleton, while each mediator lives for only one
 * lifetime scope. Because of that split, the change id, the saved and requested configurations and
 * the timer persist between requests. Get, Abort and Commit act only when given the open change
 * id, and they report a mismatch as null or false.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Mivoria.Hawk.Agent.Common;
using Mivoria.Hawk.Agent.Common.Interfaces;
using Mivoria.Hawk.Agent.Common.Models;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MivoRia.Hawk.Agent.Service.Api.Servers
{
    /// <summary>
    /// Reads the device's network settings (its interfaces and the network settings file) and runs
    /// the one open change transaction. A commit writes the requested proxy, dns and wifi into the
    /// settings file; the interfaces themselves are not reconfigured.
    /// </summary>
    public class NetworkMediator : INetworkMediator
    {
        private NetworkTransactionSharedState _SharedState { get; set; }
        private IErrorAccumulator _ErrorAccumulator { get; set; }
        private ILoggerWrapper _Logger { get; set; }
        private IHawkSyntheticNodeServiceConfig _HawkSyntheticNodeServiceConfig { get; set; }

        public NetworkMediator(NetworkTransactionSharedState sharedState, IErrorAccumulator errorAccumulator, ILoggerWrapper loggerWrapper, IHawkSyntheticNodeServiceConfig hawkSyntheticNodeServiceConfig)
        {
            _SharedState = sharedState;
            _ErrorAccumulator = errorAccumulator;
            _Logger = loggerWrapper;
            _HawkSyntheticNodeServiceConfig = hawkSyntheticNodeServiceConfig;
        }

        /// <summary>
        /// How long a change may stay open before it is ended without a commit.
        /// </summary>
        public static TimeSpan TransactionTimeout { get; set; } = TimeSpan.FromSeconds(
            int.TryParse(ConfigurationManager.AppSettings["NetworkChangeTransactionTimeout"], out int seconds) ? seconds : 300);

        public string CommonHttpProxyServerHost => _HawkSyntheticNodeServiceConfig.CommonHttpProxyServerHost;

        public string CommonHttpProxyServerHostPort => _HawkSyntheticNodeServiceConfig.CommonHttpProxyServerHostPort;

        /// <summary>
        /// Proxy, dns and wifi come from the settings file, not from the interfaces. A missing key
        /// leaves that part null, yet proxies always holds exactly one pair named proxy.
        /// ip_addresses flattens every adapter's addresses, and each adapter entry lists its own
        /// addresses again.
        /// </summary>
        public string GetNetworkSettings()
        {
            JObject settings = ReadSettingsFile();
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            var network = new Network
            {
                ip_addresses = interfaces.SelectMany(Addresses).ToList(),
                network_adapters = interfaces.Select(adapter => new NetworkAdapter
                {
                    addresses = Addresses(adapter).ToList(),
                    dns_addresses = adapter.GetIPProperties().DnsAddresses.Select(a => new IpAddress { address = a.ToString() }).ToList<IIpAddress>(),
                    mac_address = adapter.GetPhysicalAddress().ToString()
                }).ToList<INetworkAdapter>(),
                proxies = new[] { new KeyValuePair<string, IProxyConfig>("proxy", settings["proxy"]?.ToObject<ProxyConfig>()) },
                dns = settings["dns"]?.ToObject<DnsConfiguration>(),
                wifi_properties = ToWifiProperties(settings["wifi"]?.ToObject<WifiConfiguration>())
            };
            return JsonConvert.SerializeObject(network);
        }

        public string BeginNetworkSettingsChangeTransaction(IDictionary<string, object> requestBody)
        {
            // The requested settings are read first, so that a body which does not convert opens
            // no change.
            var nextNetworkConfig = new NetworkConfig
            {
                IpAddress = Requested<IpAddress>(requestBody, "ip_address"),
                Proxy = Requested<ProxyConfig>(requestBody, "proxy"),
                Dns = Requested<DnsConfiguration>(requestBody, "dns"),
                Wifi = Requested<WifiConfiguration>(requestBody, "wifi")
            };
            // The shared state is asked to open a change only after the body has converted. When a
            // change is already open, the caller gets null and a 409 entry in the accumulator, and
            // no shared configuration or timer is touched.
            if (!_SharedState.BeginTransaction())
            {
                var error = new ErrorEntry { code = 409, message = "error: another network change is already open." };
                _Logger.Error(error);
                _ErrorAccumulator.Errors.Add(error);
                return null;
            }

            // The id is kept in a local so the timer callback can later check whether this same
            // change is still the open one.
            string changeId = _SharedState.ChangeId;
            JObject settings = ReadSettingsFile();
            // The current address is the first IPv4 or IPv6 unicast address of any interface, in
            // enumeration order, or null when no interface has one.
            _SharedState.LastNetworkConfig = new NetworkConfig
            {
                IpAddress = NetworkInterface.GetAllNetworkInterfaces().SelectMany(Addresses).OfType<IpAddress>().FirstOrDefault(),
                Proxy = settings["proxy"]?.ToObject<ProxyConfig>(),
                Dns = settings["dns"]?.ToObject<DnsConfiguration>(),
                Wifi = settings["wifi"]?.ToObject<WifiConfiguration>()
            };
            _SharedState.NextNetworkConfig = nextNetworkConfig;

            // TransactionTimeout is read once, in seconds, from the
            // NetworkChangeTransactionTimeout app setting. It is 300 when the setting is absent or
            // not an integer, which gives a 300000 ms timer here; AutoReset false makes it fire
            // only once.
            var timer = new System.Timers.Timer(TransactionTimeout.TotalMilliseconds) { AutoReset = false };
            timer.Elapsed += (sender, e) =>
            {
                // The callback runs on a thread-pool thread. If this change was committed or
                // aborted and another one begun in the meantime, the ids differ and the newer
                // change stays open.
                if (_SharedState.ChangeId == changeId)
                {
                    _Logger.Info(() => $"network change {changeId} was not committed in time and ended");
                    _SharedState.EndTransaction();
                }
            };
            _SharedState.TransactionTimer = timer;
            timer.Start();
            return changeId;
        }

        /// <summary>
        /// An unknown, stale or null id gives null, and so does an open change that has no
        /// requested configuration.
        /// </summary>
        public INetworkTransactionStatus GetNetworkChangeTransactionSettings(string changeId)
        {
            NetworkConfig next = _SharedState.NextNetworkConfig;
            if (!IsOpen(changeId) || next == null)
            {
                return null;
            }
            return new NetworkTransactionStatus { ip_address = next.IpAddress, proxy = next.Proxy, dns = next.Dns, wifi = next.Wifi };
        }

        public bool AbortNetworkSettingsChangeTransaction(string changeId)
        {
            if (!IsOpen(changeId))
            {
                return false;
            }
            _SharedState.EndTransaction();
            return true;
        }

        /// <summary>
        /// Only the requested parts are merged into the file's current JSON: a null part keeps the
        /// file's existing key, and other keys survive. For example, a file holding proxy plus a
        /// request naming only dns ends up holding both. The file is written before EndTransaction
        /// runs, so a failed write leaves the change open.
        /// </summary>
        public bool CommitNetworkSettingsChangeTransaction(string changeId)
        {
            NetworkConfig next = _SharedState.NextNetworkConfig;
            if (!IsOpen(changeId) || next == null)
            {
                return false;
            }
            JObject settings = ReadSettingsFile();
            if (next.Proxy != null) { settings["proxy"] = JObject.FromObject(next.Proxy); }
            if (next.Dns != null) { settings["dns"] = JObject.FromObject(next.Dns); }
            if (next.Wifi != null) { settings["wifi"] = JObject.FromObject(next.Wifi); }
            File.WriteAllText(NetworkSettingsConstants.SettingsFilePath, settings.ToString());
            _SharedState.EndTransaction();
            return true;
        }

        /// <summary>
        /// The null check stops a null id from matching whatever ChangeId holds, including null.
        /// </summary>
        private bool IsOpen(string changeId) => changeId != null && changeId == _SharedState.ChangeId;

        /// <summary>
        /// A missing file reads as an empty object, so every key gives null. Content that is not a
        /// JSON object makes JObject.Parse throw.
        /// </summary>
        private static JObject ReadSettingsFile() =>
            File.Exists(NetworkSettingsConstants.SettingsFilePath) ? JObject.Parse(File.ReadAllText(NetworkSettingsConstants.SettingsFilePath)) : new JObject();

        /// <summary>
        /// A part counts only when its value is a JToken. A null body, a missing key or any other
        /// value type gives null, while a JToken that does not convert to T throws from ToObject
        /// before any change opens.
        /// </summary>
        private static T Requested<T>(IDictionary<string, object> requestBody, string name) where T : class =>
            requestBody != null && requestBody.TryGetValue(name, out object value) && value is JToken ? ((JToken)value).ToObject<T>() : null;

        private static IEnumerable<IIpAddress> Addresses(NetworkInterface adapter) =>
            adapter.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6)
                .Select(a => new IpAddress { address = a.Address.ToString(), prefix_length = PrefixLength(a) });

        private static int PrefixLength(UnicastIPAddressInformation address)
        {
            try
            {
                return address.PrefixLength;
            }
            catch (NotImplementedException)
            {
                return address.IPv4Mask?.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(c => c == '1')) ?? 0;
            }
        }

        private static IWifiProperties ToWifiProperties(WifiConfiguration wifi) =>
            wifi == null ? null : new WifiProperties { status = !string.IsNullOrEmpty(wifi.ssid), ssid = wifi.ssid };
    }
}
