using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using MivoRia.Hawk.Agent.Service.Api.Servers;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;

namespace MivoRia.Tests
{
    /// <summary>The agent API started as its program starts it, on a free loopback port.</summary>
    public sealed class ApiHost : IDisposable
    {
        private readonly NancyHost _host;

        public ApiHost()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseAddress = new Uri($"http://127.0.0.1:{port}/api/v1/");
            _host = Program.Start(BaseAddress);
            Client = new HttpClient { BaseAddress = BaseAddress };
        }

        public Uri BaseAddress { get; }

        public HttpClient Client { get; }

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

        public JObject Json(HttpMethod method, string path, string json = null, string bearer = null) =>
            JObject.Parse(Send(method, path, json, bearer).Content.ReadAsStringAsync().Result);

        public void Dispose() => _host.Stop();
    }
}
