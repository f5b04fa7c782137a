using System;
using System.Net.Http;
using System.Diagnostics;
using System.IO;
using MivoRia.Common.Core.Configuration;
using MivoRia.Common.Server.Monitor;
using MivoRia.Hawk.Common.BackEndDataObjects.SyntheticNode;
using MivoRia.Hawk.Synthetic.Library;
using System.Text;
using MivoRia.Hawk.Agent.Service.Api.Servers;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;

namespace MivoRia.Tests
{
    /// <summary>The agent API started as its program starts it.</summary>
    public sealed class ApiHost : IDisposable
    {
        private readonly NancyHost _host;

        public const string LogServerUrl = "http://127.0.0.1:8080/log";
        public const string LogServerOverrides = "127.0.0.2, localhost, http://127.0.0.3/log, bad host!";
        private const string LockFile = "/tmp/HawkSyntheticNodeService.exe.lock";
        private readonly bool _wroteLockFile;

        /// <summary>
        /// The node service's monitor page and lock file are there first, as the running service
        /// has them; the API serves on port 80, where the testers post their results.
        /// </summary>
        public ApiHost()
        {
            // Set before the program starts, so that the logger URLs the canonical URL tests
            // expect (see LogServerUrl) can be built from it.
            ConfigParameterContainer.Values["LogServerUrl"] = LogServerUrl;
            SetNodeConfiguration();
            // The monitor pass runs before Program.Start, so the monitor page exists as it would
            // on a running node service.
            MonitorJob.Instance.DoWork(true);
            BaseAddress = new Uri("http://127.0.0.1:80/api/v1/");
            _host = Program.Start(BaseAddress);
            // The lock file holds a pid. It counts as owned while /proc has a directory for that
            // pid; a missing file or a dead pid lets this process write its own pid there.
            if (!File.Exists(LockFile) || !Directory.Exists("/proc/" + File.ReadAllText(LockFile).Trim()))
            {
                File.WriteAllText(LockFile, Process.GetCurrentProcess().Id + "\n");
                _wroteLockFile = true;
            }
            Client = new HttpClient { BaseAddress = BaseAddress };
        }

        public Uri BaseAddress { get; }

        public HttpClient Client { get; }

        /// <summary>
        /// Sends one request synchronously. A non-null json becomes a UTF-8 application/json body,
        /// and a non-null bearer becomes an Authorization header, which is added without validation
        /// so the text passes through as given.
        /// </summary>
        public HttpResponseMessage Send(HttpMethod method, string path, string json = null, string bearer = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            if (bearer != null)
            {
                request.Headers.TryAddWithoutValidation("Authorization", "bearer " + bearer);
            }
            return Client.SendAsync(request).Result;
        }

        /// <summary>
        /// Throws when the answer's body is not a JSON object; the token tests read array answers
        /// through the HttpClient directly for that reason.
        /// </summary>
        public JObject Json(HttpMethod method, string path, string json = null, string bearer = null) =>
            JObject.Parse(Send(method, path, json, bearer).Content.ReadAsStringAsync().Result);

        /// <summary>
        /// Public so that ApiCanonicalUrlTests can restore the overrides for each test; the
        /// override list mixes bare hosts, a full URL and an invalid host on purpose.
        /// </summary>
        public static void SetNodeConfiguration() => SyntheticNodeConfigurationJob.ConfigurationDataCurrent =
            new SyntheticNodeConfigurationData { LogServerUrlOverrideConfiguration = LogServerOverrides };

        public void Dispose()
        {
            // The host stops before the lock file goes, and a lock file owned by another process
            // is left in place.
            _host.Stop();
            if (_wroteLockFile)
            {
                File.Delete(LockFile);
            }
        }
    }
}
