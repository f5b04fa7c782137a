using System;
using System.Collections.Generic;
using System.Linq;

namespace MivoRia.Hawk.Agent.Service.Api.Models
{
  public class Test : Interfaces.ITest
  {
    public Test() {}

    /// <summary>
    /// testUrls must not be null, because its Count sizes the result and process arrays. Each call
    /// creates a new TestExecutionId.
    /// </summary>
    public Interfaces.ITest Initialize(
        string bearerToken,
        string testType,
        string testUrl,
        IList<string> testUrls,
        bool isAsync,
        bool useNetworkSettingsFile,
        bool hasProxyConfig,
        string proxyServerHostName,
        string proxyServerPort,
        IDictionary<string, string> parameters)
    {
      BearerToken = bearerToken;
      TestExecutionId = new TestId(Guid.NewGuid());
      TestType = testType;
      TestUrl = testUrl;
      TestUrls = testUrls;
      IsAsync = isAsync;
      UseNetworkSettingsFile = useNetworkSettingsFile;
      HasProxyConfig = hasProxyConfig;
      ProxyServerHostName = proxyServerHostName;
      ProxyServerPort = proxyServerPort;
      Parameters = parameters;

      // One slot per URL. Index i of JsonResults and ProcessIds belongs to TestUrls[i].
      JsonResults = new string[testUrls.Count];
      ProcessIds = new int[testUrls.Count];

      return this;
    }

    public string BearerToken { get; set; }

    public string TestType { get; set; }

    public string TestUrl { get; set; }

    /// <summary>
    /// Array of URLs submitted on a POST
    /// For HttpTest the array contains a single URL. For PageLoad the URLs
    /// if supplied are embedded files (including the base index.html),
    /// for Traceroute and Ping on the first entry in the array is used,
    /// all following entries are ignored.
    /// </summary>
    public IList<string> TestUrls { get; set; }

    /// <summary>
    /// Array of key/value pairs from the request body
    /// </summary>
    public IDictionary<string, string> Parameters { get; internal set; }

    public bool IsAsync { get; set; }

    public bool UseNetworkSettingsFile { get; set; }

    public bool HasProxyConfig { get; set; }

    /// <summary>
    /// Used by PageLoad to report the proxy host name.
    /// </summary>
    public string ProxyServerHostName { get; set; }

    /// <summary>
    /// Used by PageLoad to report the proxy server port.
    /// </summary>
    public string ProxyServerPort { get; set; }

    /// <summary>
    /// Set anew by every call to Initialize.
    /// </summary>
    public TestId TestExecutionId { get; set; }

    public DateTime StartTime { get; set; }

    public DateTime EndTime { get; set; }

    public string[] JsonResults { get; set; } // One test result for every URL

    public string TestPath { get; set; }

    public int[] ProcessIds { get; set; }
  }
}
