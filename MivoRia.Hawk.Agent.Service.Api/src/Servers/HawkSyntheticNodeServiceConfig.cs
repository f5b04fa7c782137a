/*
 * Reads configuration from a local monitor service's HTML pages and from the machine's network
 * interfaces, and builds endpoint lists from it. Two string tables, one static and one dynamic,
 * are filled by GetConfiguration, which fetches a page with growing retry delays, matches each
 * line against a row pattern and overwrites only keys that already exist. Each table is refetched
 * at most once every ten seconds. The constructor starts a background thread that waits for the
 * node service, loads both tables plus gateway and DNS values, and ends the process if the
 * service's process never appears. The *Dynamic methods refresh the dynamic table and merge its
 * comma-separated overrides with the static URL into one comma-joined endpoint string.
 */
using MivoRia.Hawk.Agent.Service.Api.Actors;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MivoRia.Hawk.Agent.Service.Api.Servers {
  public class HawkSyntheticNodeServiceConfig : IHawkSyntheticNodeServiceConfig {
    ILoggerWrapper _LoggerWrapper { get; set; }

    /// <summary>
    /// Millisecond values: OneSecond scales the retry back-off, and WaitForServiceToAppear is both
    /// the poll delay and, times 1000, the poll-count limit.
    /// </summary>
    const Int32 OneSecond = 1000;
    const Int32 OneTenthSecond = 100;
    const Int32 MonitorServiceRetries = 20;
    const Int32 DataValidityInSeconds = 10;
    const Int32 WaitForServiceToAppear = 1000;

    /// <summary>
    /// Only keys listed here are ever filled from the fetched page, because GetConfiguration skips
    /// names the table lacks. URL keys start as empty strings and proxy keys start as null, so the
    /// getters below return those values until a fetch succeeds.
    /// </summary>
    private Dictionary<String, String> _StaticConfiguration { get; } = new Dictionary<String, String>() {
      { "AutoInstallPublishingServerUrl", "" },
      { "CaptureServerInstantTestUrl", "" },
      { "CaptureServerUploadUrl", "" },
      { "LogServerUrl", "" },
      { "ScheduleServerUrl", "" },
      { "CommonProxyUseNetworkSettingsFile", null },
      { "CommonHttpProxyServerHost", null },
      { "CommonHttpProxyServerHostPort", null },
      { "CommonHttpProxyServerAuthUserName", null },
      { "CommonHttpProxyServerAuthPassword", null },
      { "WinHttpProxyServerHost", null },
      { "WinHttpProxyServerHostPort", null },
      { "WinHttpProxyServerAuthUserName", null },
      { "WinHttpProxyServerAuthPassword", null },
    };

    /// <summary>
    /// Filled from the synthetic-node page and by GetSystemConfiguration. This table has its own
    /// CaptureServerUploadUrl entry, separate from the static table's entry of the same name.
    /// </summary>
    private Dictionary<String, String> _DynamicConfiguration { get; } = new Dictionary<String, String>() {
      { "CaptureServerUploadUrl", "" },
      { "Log-Server URL Override Configuration", "" },
      { "Schedule-Server URL Override Configuration", "" },
      { "DefaultGateway", null },
      { "PrimaryDnsServer", null },
    };
    /// <summary>
    /// Static rows need a word-only name and a type cell of String or Integer32. Dynamic rows wrap
    /// the name in nobr and allow any characters, so names with spaces such as the override keys
    /// can match.
    /// </summary>
    const String _staticConfigurationPattern = @"^\s*<tr><td>(?<name>\w+)</td><td>(?:String|Integer32)</td><td>(?<value>.*?)</td><td>.*$";
    const String _dynamicConfigurationPattern = @"^\s*<tr><td><nobr>(?<name>.*?)</nobr></td><td>(?<value>.*?)</td></tr>.*$";

    private String _hostName = "localhost";
    public String HostName {
      get {
        return _hostName;
      }
      // Setting a different host blocks until both tables and the system values are reloaded, and
      // setting the same value does nothing. A reload within ten seconds of the previous fetch of
      // a table returns without fetching that table again.
      set {
        if(_hostName != value) {
          _hostName = value;
          GetAllConfigurationSettings(null).GetAwaiter().GetResult();
        }
      }
    }

    public String AutoInstallPublishingServerUrl { get => _StaticConfiguration["AutoInstallPublishingServerUrl"]; }
    public String CaptureServerInstantTestUrl { get => _StaticConfiguration["CaptureServerInstantTestUrl"]; }
    public String CaptureServerUploadUrl { get => _StaticConfiguration["CaptureServerUploadUrl"]; }
    public String LogServerUrl { get => _StaticConfiguration["LogServerUrl"]; }
    public String ScheduleServerUrl { get => _StaticConfiguration["ScheduleServerUrl"]; }
    public String CommonProxyUseNetworkSettingsFile { get => _StaticConfiguration["CommonProxyUseNetworkSettingsFile"]; }
    public String CommonHttpProxyServerHost { get => _StaticConfiguration["CommonHttpProxyServerHost"]; }
    public String CommonHttpProxyServerHostPort { get => _StaticConfiguration["CommonHttpProxyServerHostPort"]; }
    public String CommonHttpProxyServerAuthUserName { get => _StaticConfiguration["CommonHttpProxyServerAuthUserName"]; }
    public String CommonHttpProxyServerAuthPassword { get => _StaticConfiguration["CommonHttpProxyServerAuthPassword"]; }
    public String WinHttpProxyServerHost { get => _StaticConfiguration["WinHttpProxyServerHost"]; }
    public String WinHttpProxyServerHostPort { get => _StaticConfiguration["WinHttpProxyServerHostPort"]; }
    public String WinHttpProxyServerAuthUserName { get => _StaticConfiguration["WinHttpProxyServerAuthUserName"]; }
    public String WinHttpProxyServerAuthPassword { get => _StaticConfiguration["WinHttpProxyServerAuthPassword"]; }
    public String DefaultGateway { get => _DynamicConfiguration["DefaultGateway"]; }
    public String PrimaryDnsServer { get => _DynamicConfiguration["PrimaryDnsServer"]; }
    /// <summary>
    /// Keyed by the table instance itself, using reference equality, to hold the time after which
    /// that table may be fetched again.
    /// </summary>
    private Dictionary<Dictionary<String, String>, DateTime> _DataExpiresAt { get; } = new Dictionary<Dictionary<String, String>, DateTime>();

    public Boolean WeShutdownHawkSyntheticNodeService { get; set; }

    /// <summary>
    /// The monitor thread is started here, so configuration loading begins as soon as the object
    /// exists.
    /// </summary>
    public HawkSyntheticNodeServiceConfig(ILoggerWrapper loggerWrapper) {
      _LoggerWrapper = loggerWrapper;
      MonitorAgentServiceInterlude();
    }

    /// <summary>
    /// These three wrappers block the caller on GetDynamic and pair a static key with the dynamic
    /// key that overrides it.
    /// </summary>
    public String CaptureServerUploadUrlDynamic(IErrorAccumulator errorAccumulator) {
      return GetDynamic("CaptureServerUploadUrl", "CaptureServerUploadUrl", errorAccumulator).GetAwaiter().GetResult();
    }

    public String LogServerUrlDynamic(IErrorAccumulator errorAccumulator) {
      return GetDynamic("LogServerUrl", "Log-Server URL Override Configuration", errorAccumulator).GetAwaiter().GetResult();
    }

    public String ScheduleServerUrlDynamic(IErrorAccumulator errorAccumulator) {
      return GetDynamic("ScheduleServerUrl", "Schedule-Server URL Override Configuration", errorAccumulator).GetAwaiter().GetResult();
    }

    async private Task<String> GetDynamic(String staticName, String dynamicName, IErrorAccumulator errorAccumulator) {
      _LoggerWrapper.Info(() => $"staticName={staticName}, dynamicName={dynamicName}");
      await GetConfiguration(_DynamicConfiguration, "query?name=synthetic-node-configuration&parameters=", _dynamicConfigurationPattern, errorAccumulator);
      IEnumerable<String> ipAddresses = null;
      IEnumerable<String> uris = null;
      IEnumerable<String> hostNames = null;
      Uri staticUri = new Uri(_StaticConfiguration[staticName]);
      _LoggerWrapper.Info(() => $"_StaticConfiguration[{staticName}] = {staticUri}");
      IEnumerable<String> dynamicAddresses = null;
      if(!String.IsNullOrEmpty(_DynamicConfiguration[dynamicName])) {
        // Blank pieces are dropped and each piece is trimmed before classification.
        dynamicAddresses = _DynamicConfiguration[dynamicName].Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim());
        _LoggerWrapper.Info(() => $"_DynamicConfiguration[{dynamicName}] = {_DynamicConfiguration[dynamicName]}");
        // The order matters: each classifier removes what it matched from dynamicAddresses, so IP
        // literals are taken first, then absolute URIs, then bare host names. Whatever remains
        // matched none of them.
        ipAddresses = GetIpAddresses(ref dynamicAddresses);
        uris = GetUris(ref dynamicAddresses);
        hostNames = GetHostNames(ref dynamicAddresses);

        if(dynamicAddresses != null && dynamicAddresses.Count() > 0) {
          ErrorEntry error = new ErrorEntry() {
            code = 1,
            message = $"Warning, the following entries are malformed: {dynamicAddresses.Aggregate((a, b) => $"{a}, {b}")}"
          };
          _LoggerWrapper.Error(error);
          errorAccumulator.Errors.Add(error);
        }
      }
      // IPs and host names replace only the host of the static URL. Full URIs from the override
      // are then added unchanged.
      dynamicAddresses = GenerateDynamicAddresses(staticUri, ipAddresses, hostNames);
      UnionLists(ref dynamicAddresses, uris);
      // With no usable overrides the result is just the static URL.
      if(dynamicAddresses == null) {
        dynamicAddresses = new String[] { staticUri.ToString() };
      } else {
        if(!dynamicAddresses.Contains(_StaticConfiguration[staticName])) {
          // Union also removes duplicates, so an override equal to the static URL appears once.
          dynamicAddresses = dynamicAddresses.Union(new String[] { staticUri.ToString() });
        }
      }
      String endpoints = dynamicAddresses.Aggregate((a, b) => $"{a},{b}");
      _LoggerWrapper.Info(() => $"endpoints={endpoints}");
      return endpoints;
    }

    private IEnumerable<String> GetIpAddresses(ref IEnumerable<String> dynamicAddresses) {
      IPAddress ipAddress = null;
      // The queries here are deferred, so Count, Except and the caller re-run IPAddress.TryParse
      // on each enumeration. The shared ipAddress variable is only a required out target.
      IEnumerable<String> ipAddresses = dynamicAddresses.Where(item => IPAddress.TryParse(item, out ipAddress));
      if(ipAddresses.Count() > 0) {
        _LoggerWrapper.Info(() => $"ipAddresses={ipAddresses.Aggregate((a, b) => $"{a}, {b}")}");
        // Except also removes duplicate entries from the remaining list.
        dynamicAddresses = dynamicAddresses.Except(ipAddresses);
      }
      return ipAddresses;
    }

    private IEnumerable<String> GetUris(ref IEnumerable<String> dynamicAddresses) {
      Uri uri = null;
      IEnumerable<String> uris = dynamicAddresses.Where(item => Uri.TryCreate(item, UriKind.Absolute, out uri));
      if(uris.Count() > 0) {
        _LoggerWrapper.Info(() => $"uris={uris.Aggregate((a, b) => $"{a}, {b}")}");
        dynamicAddresses = dynamicAddresses.Except(uris);
      }
      return uris;
    }

    private IEnumerable<String> GetHostNames(ref IEnumerable<String> dynamicAddresses) {
      Uri uri = null;
      // A bare name is tested by prefixing a scheme, so an entry such as host2 or host2:9000 that
      // forms a valid absolute URI this way counts as a host name.
      IEnumerable<String> hostNames = dynamicAddresses.Where(item => Uri.TryCreate($"http://{item}", UriKind.Absolute, out uri));
      if(hostNames.Count() > 0) {
        _LoggerWrapper.Info(() => $"hostNames={hostNames.Aggregate((a, b) => $"{a}, {b}")}");
        dynamicAddresses = dynamicAddresses.Except(hostNames);
      }
      return hostNames;
    }

    private IEnumerable<String> GenerateDynamicAddresses(Uri staticUri, IEnumerable<String> ipAddresses, IEnumerable<String> hostNames) {
      IEnumerable<String> dynamicAddresses = null;

      IEnumerable<String> staticUriAddresses = null;
      if(ipAddresses != null && ipAddresses.Count() > 0) {
        // Only the host is replaced; UriBuilder puts an IPv6 address in brackets.
        staticUriAddresses = ipAddresses.Select(item => new UriBuilder(staticUri) { Host = item }.Uri.ToString());
      }
      UnionLists(ref dynamicAddresses, staticUriAddresses);

      // When no host names are present, staticUriAddresses still holds the IP list, and the next
      // Union merges it in again without adding duplicates.
      if(hostNames != null && hostNames.Count() > 0) {
        staticUriAddresses = hostNames.Select(item => new UriBuilder(staticUri) { Host = item }.Uri.ToString());
      }
      UnionLists(ref dynamicAddresses, staticUriAddresses);
      _LoggerWrapper.Info(() => $"dynamicAddresses={dynamicAddresses?.Aggregate((a, b) => $"{a}, {b}")}");
      return dynamicAddresses;
    }

    /// <summary>
    /// Leaves the target null when both inputs are empty, so callers can use null to mean no
    /// addresses.
    /// </summary>
    private void UnionLists(ref IEnumerable<String> dynamicAddresses, IEnumerable<String> list) {
      if(dynamicAddresses == null) {
        if(list != null && list.Count() > 0) {
          dynamicAddresses = list;
        }
      } else {
        if(list != null && list.Count() > 0) {
          dynamicAddresses = dynamicAddresses.Union(list);
        }
      }
    }

    private void Initialize() {
    }

    /// <summary>
    /// The static table is fetched first, then the dynamic one; each fetch is subject to its own
    /// ten-second expiry. Gateway and DNS values are written last, so they replace any values of
    /// those keys taken from the page.
    /// </summary>
    async private Task GetAllConfigurationSettings(IErrorAccumulator errorAccumulator) {
      await GetConfiguration(_StaticConfiguration, "query?name=configuration&parameters=", _staticConfigurationPattern, errorAccumulator);
      await GetConfiguration(_DynamicConfiguration, "query?name=synthetic-node-configuration&parameters=", _dynamicConfigurationPattern, errorAccumulator);
      GetSystemConfiguration();
    }

    private void MonitorAgentServiceInterlude() {
      // A dedicated below-normal thread runs the endless monitor loop, so the constructor returns
      // immediately.
      new Thread(() => {
        MonitorAgentService().GetAwaiter().GetResult();
      }) { Name = "Monitor HawkSyntheticNodeService", Priority = ThreadPriority.BelowNormal }.Start();
    }

    async private Task MonitorAgentService() {
      await OsDependentWork.WaitForServiceStarted(Constants.HawkSyntheticNodeServiceName);
      // Configuration is loaded once, before the loop; process restarts seen later do not reload
      // it.
      GetAllConfigurationSettings(null).GetAwaiter().GetResult();
      while(true) {
        Process[] processesByName = null;
        Int32 pauseCount = 0;
        // Polls once per WaitForServiceToAppear milliseconds until a matching process is found.
        // The process exits with code 2 once the counter passes WaitForServiceToAppear * 1000,
        // which is one million polls.
        while(true) {
          Task.Delay(WaitForServiceToAppear).Wait();   // Give HawkSyntheticNodeService time to start up
          if(++pauseCount > (WaitForServiceToAppear * 1000)) {
            break;
          }
          processesByName = OsDependentWork.GetProcessesByName();
          if(OsDependentWork.SnsMatched(processesByName)) {
            break;
          }
        }
        if(pauseCount > (WaitForServiceToAppear * 1000)) {
          _LoggerWrapper.Fatal(() => "HawkSyntheticNodeService is not running");
          Environment.Exit(2);
        }
        // Blocks until the first matched process exits, then the outer loop starts polling for it
        // to appear again.
        OsDependentWork.WaitForProcessExit(processesByName[0]);
      }
    }

    async private Task GetConfiguration(Dictionary<String, String> dictionary, String endpoint, String pattern, IErrorAccumulator errorAccumulator) {
      // Each dictionary keeps its own expiry time, so a fetch of one table within the last 10
      // seconds does not hold back a fetch of the other.
      DateTime expiresAt;
      if(_DataExpiresAt.TryGetValue(dictionary, out expiresAt) && DateTime.Now < expiresAt) {
        return;
      }
      // The expiry is set before the fetch, so a failed fetch also suppresses new attempts on this
      // table for ten seconds.
      _DataExpiresAt[dictionary] = DateTime.Now.AddSeconds(DataValidityInSeconds);
      Int32 retryCount = 0;
      Int32 seriesTally = 0;
      Int32 totalWaitTime = 0;
      Boolean errorReported = false;
      Boolean httpExceptionReported = false;
      Boolean socketExceptionReported = false;
      Boolean exceptionReported = false;
      StreamReader streamReader = null;
      using(HttpClient httpClient = new HttpClient()) {
        httpClient.BaseAddress = new Uri($"http://{HostName}:50120/monitorservice/web/");
        httpClient.DefaultRequestHeaders.Accept.Clear();
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/html"));
        do {
          // seriesTally builds triangular numbers, giving waits of 0, 1, 3, 6, 10 seconds and so
          // on. Twenty failed attempts wait 1330 seconds in all.
          seriesTally += retryCount;
          Int32 waitTime = OneSecond * seriesTally;
          totalWaitTime += waitTime;
          await Task.Delay(waitTime);
          try {
            HttpResponseMessage response = await httpClient.GetAsync(endpoint);
            if(response.IsSuccessStatusCode) {
              Stream stream = await response.Content.ReadAsStreamAsync();
              streamReader = new StreamReader(stream);
              break;
            } else {
              // Each kind of failure is reported once per call, so repeated retries do not flood
              // the error list or the log.
              if(!errorReported) {
                ErrorEntry error = new ErrorEntry() {
                  code = 500,
                  message = $"Unable to connect to the monitor service. {response.StatusCode} {response.ReasonPhrase}"
                };
                errorAccumulator?.Errors.Add(error);
                _LoggerWrapper.Error(error);
                errorReported = true;
              }
            }
          } catch(HttpRequestException httpException) {
            if(!httpExceptionReported) {
              ErrorEntry error = new ErrorEntry() {
                code = 500,
                message = $"Unable to connect to the monitor service. {(httpException.InnerException ?? httpException).Message}"
              };
              errorAccumulator?.Errors.Add(error);
              _LoggerWrapper.Error(error);
              httpExceptionReported = true;
            }
          } catch(SocketException socketException) {
            if(!socketExceptionReported) {
              _LoggerWrapper.Warning(() => $"Socket exception, it may be caused by HawkSyntheticNodeService not running: {socketException.Message}");
              socketExceptionReported = true;
            }
          } catch(Exception e) {
            if(!exceptionReported) {
              _LoggerWrapper.Error(() => $"Exception: {e.Message}");
              exceptionReported = true;
            }
          }
        } while(++retryCount < MonitorServiceRetries);
      }
      // totalWaitTime is zero only when the first attempt, which has no delay, succeeds, so that
      // case writes no timing message.
      if(totalWaitTime > 0) {
        if(streamReader == null) {
          _LoggerWrapper.Info(() => $"Failed to contact the monitor service after waiting {totalWaitTime / OneSecond} seconds.");
        } else {
          _LoggerWrapper.Info(() => $"Waited {totalWaitTime / OneSecond} seconds to receive a response from the monitor service.");
        }
      }
      if(streamReader == null) {
        ErrorEntry error = new ErrorEntry() {
          code = 500,
          message = $"Unable to connect to the monitor service after {retryCount} attempts."
        };
        errorAccumulator?.Errors.Add(error);
        _LoggerWrapper.Error(error);
        return;
      }
      try {
        Regex regex = new Regex(pattern);
        String line = null;
        while((line = await streamReader.ReadLineAsync()) != null) {
          Match match = regex.Match(line);
          String name = match.Groups["name"].Value;
          // Two named groups always give three groups, so the real filter is the key check. A line
          // that does not match yields an empty name, which no table key equals.
          if(match.Groups.Count >= 3 && dictionary.ContainsKey(name)) {
            String value = match.Groups["value"].Value;
            // A cell holding only &nbsp; is stored as an empty string, not as the literal entity.
            value = value == "&nbsp;" ? "" : value;
            dictionary[name] = value;
            // Values of keys ending in Password are masked in the log.
            _LoggerWrapper.Info(() => $"{name} = {(name.EndsWith("Password") ? "********" : value)}");
          }
        }
      } catch(Exception e) {
        ErrorEntry error = new ErrorEntry() {
          code = 500,
          message = $"Unable to read content from the monitor service. {e.Message}"
        };
        errorAccumulator?.Errors.Add(error);
        _LoggerWrapper.Error(error);
      } finally {
        if(streamReader != null) {
          streamReader.Close();
          streamReader.Dispose();
          streamReader = null;
        }
      }
    }

    private void GetSystemConfiguration() {
      // Only interfaces that are up and are not loopback are considered. The first IPv4 gateway is
      // preferred, and the first IPv6 gateway is used only if no IPv4 gateway exists.
      IEnumerable<GatewayIPAddressInformation> gatewayNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces().Where(e => (e.OperationalStatus == OperationalStatus.Up && e.NetworkInterfaceType != NetworkInterfaceType.Loopback)).SelectMany(e => e.GetIPProperties().GatewayAddresses);
      GatewayIPAddressInformation gateway = gatewayNetworkInterfaces.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
      if(gateway == null) {
        gateway = gatewayNetworkInterfaces.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetworkV6);
      }
      if(gateway == null) {
        _LoggerWrapper.Warning(() => $"No operational/non-loopback IPv4 or IPv6 default gateway found! Cannot assign one to the Dynamic Configuration.");
      } else {
        _LoggerWrapper.Debug(() => $"{"DefaultGateway"}={gateway.Address.ToString()}");
        // The value is stored with an http scheme prefix, and when no gateway is found the
        // previous value stays in place.
        _DynamicConfiguration["DefaultGateway"] = $"http://{gateway.Address.ToString()}";
      }

      IEnumerable<IPAddress> dnsAddresses = NetworkInterface.GetAllNetworkInterfaces().Where(e => (e.OperationalStatus == OperationalStatus.Up && e.NetworkInterfaceType != NetworkInterfaceType.Loopback)).SelectMany(e => e.GetIPProperties().DnsAddresses);
      IPAddress primaryDnsServer = dnsAddresses.FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetwork);
      if(primaryDnsServer == null) {
        primaryDnsServer = dnsAddresses.FirstOrDefault(i => i.AddressFamily == AddressFamily.InterNetworkV6);
      }
      // The early return leaves PrimaryDnsServer unchanged, whereas the gateway has already been
      // handled above.
      if(primaryDnsServer == null) {
        _LoggerWrapper.Warning(() => $"No operational/non-loopback IPv4 or IPv6 primaryDnsServer found! Cannot assign one to the Dynamic Configuration.");
        return;
      }
      _LoggerWrapper.Debug(() => $"{"PrimaryDnsServer"}={primaryDnsServer.ToString()}");
      _DynamicConfiguration["PrimaryDnsServer"] = $"http://{primaryDnsServer.ToString()}";
    }
  }
}
