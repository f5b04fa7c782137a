/*
 * Checks the API's token, network-settings and error-handling endpoints against the shared
 * ApiHost. Token tests build a client id the way an agent does and follow a token from issue
 * through check to delete. Network tests put a known settings file in place before each test and
 * restore any earlier file afterwards; they walk a change through begin, commit, abort and
 * timeout, with only one change open at a time. Error tests check the 500 body and the CORS and
 * version headers. In a separate copy of the program on a free port, they also check that a
 * bodiless POST does not end the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography;
using Mivoria.Hawk.Agent.Common;
using MivoRia.Common.Shared.Core.Utility;
using MivoRia.Hawk.Agent.Service.Api.Models;
using MivoRia.Hawk.Agent.Service.Api.Servers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MivoRia.Tests
{
    [Collection(NodeServiceCollection.Name)]
    public class ApiTokenTests
    {
        private readonly ApiHost _api;

        public ApiTokenTests(ApiHost api)
        {
            _api = api;
        }

        /// <summary>A client id as an agent makes it: salt, IV and the AES-encrypted agent info.</summary>
        private static string ClientId(string machineName)
        {
            // A fresh 16-byte salt serves both as the PBKDF2 salt and inside AgentInfo. The 3600
            // lifetime is what the issued token reports as expires_in.
            byte[] salt = new byte[16];
            new RNGCryptoServiceProvider().GetBytes(salt);
            var info = new AgentInfo { MachineName = machineName, Lifetime = 3600, Salt = salt };
            using (var aes = new AesManaged { KeySize = 256 })
            using (var derive = new Rfc2898DeriveBytes(TokenUtility<AgentInfo, AesManaged>.DefaultSharedSecret, salt))
            {
                // Rfc2898DeriveBytes turns the shared secret and salt into 32 bytes, the 256-bit
                // AES key.
                aes.Key = derive.GetBytes(32);
                aes.GenerateIV();
                byte[] plain = info.ToByteArray();
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
                // The layout is salt (16 bytes), then IV (16 bytes), then ciphertext, all
                // Base64-encoded.
                return Convert.ToBase64String(salt.Concat(aes.IV).Concat(cipher).ToArray());
            }
        }

        /// <summary>
        /// Returns the raw body, because a granted token is a JSON object while a refusal is a JSON
        /// array of errors.
        /// </summary>
        private string PostToken(string clientId) => _api.Client.PostAsync("token",
            new FormUrlEncodedContent(new[] { new System.Collections.Generic.KeyValuePair<string, string>("client_id", clientId) }))
            .Result.Content.ReadAsStringAsync().Result;

        /// <summary>
        /// Reads the code of the first error entry, which is 0 on success.
        /// </summary>
        private static int Code(JObject results) => (int)results["errors"][0]["code"];

        [Fact]
        public void TokenForThisMachineIsIssuedCheckedAndDeleted()
        {
            // A client id built for this machine's name is accepted and gives a bearer token.
            JObject token = JObject.Parse(PostToken(ClientId(Environment.MachineName)));
            Assert.Equal("bearer", (string)token["token_type"]);
            Assert.Equal("3600", (string)token["expires_in"]);
            string access = (string)token["access_token"];

            Assert.Equal(0, Code(_api.Json(HttpMethod.Get, "token", bearer: access)));
            // A bearer that was never issued is refused with code 1.
            Assert.Equal(1, Code(_api.Json(HttpMethod.Get, "token", bearer: "AAAAAAAAAAAAAAAAAAAAAA==")));
            Assert.Equal(0, Code(_api.Json(HttpMethod.Delete, "token", bearer: access)));
            // After the delete, the same token is refused.
            Assert.Equal(1, Code(_api.Json(HttpMethod.Get, "token", bearer: access)));
        }

        [Fact]
        public void ClientIdsThatDoNotFitGiveErrorEntries()
        {
            // A client id for another machine name decrypts but is refused with a message saying
            // so; text that is not a client id at all gives code 1.
            JArray otherMachine = JArray.Parse(PostToken(ClientId("another-machine")));
            Assert.Contains("not for this machine", (string)otherMachine[0]["message"]);
            JArray notAToken = JArray.Parse(PostToken("not a token"));
            Assert.Equal(1, (int)notAToken[0]["code"]);
        }
    }

    [Collection(NodeServiceCollection.Name)]
    public class ApiNetworkTests : IDisposable
    {
        private readonly ApiHost _api;
        private readonly string _savedSettings;

        public ApiNetworkTests(ApiHost api)
        {
            _api = api;
            // Saves any existing settings file and writes a baseline with no fixed proxy, DHCP DNS
            // and an empty SSID. Dispose restores the saved text only when there was a file
            // before.
            Directory.CreateDirectory(Path.GetDirectoryName(NetworkSettingsConstants.SettingsFilePath));
            _savedSettings = File.Exists(NetworkSettingsConstants.SettingsFilePath) ? File.ReadAllText(NetworkSettingsConstants.SettingsFilePath) : null;
            File.WriteAllText(NetworkSettingsConstants.SettingsFilePath, "{\"proxy\":{\"use_fixed\":false},\"dns\":{\"use_dhcp_dns_addresses\":true},\"wifi\":{\"ssid\":\"\"}}");
        }

        /// <summary>
        /// Sets a fixed proxy, the DNS client and a WPA network, so a commit visibly changes every
        /// section of the baseline.
        /// </summary>
        private const string Change = "{\"proxy\":{\"use_fixed\":true,\"fixed_host\":\"proxy.example\",\"fixed_port\":\"3128\"},\"dns\":{\"use_dns_client\":true},\"wifi\":{\"ssid\":\"lab\",\"secType\":3,\"secretKey\":\"k\"}}";

        private string Begin()
        {
            // Opens a change and returns its id, failing the test unless the change was accepted.
            JObject begun = _api.Json(HttpMethod.Post, "network/changes", Change);
            Assert.Equal(0, (int)begun["errors"][0]["code"]);
            return (string)begun["results"]["changeId"];
        }

        [Fact]
        public void SettingsListTheLoopbackAddressAndTheFile()
        {
            // The settings arrive as a JSON string inside results.dictionary and are parsed a
            // second time.
            JObject network = JObject.Parse((string)_api.Json(HttpMethod.Get, "network")["results"]["dictionary"]);
            Assert.Contains(network["ip_addresses"], a => (string)a["address"] == "127.0.0.1");
            Assert.True((bool)network["dns"]["use_dhcp_dns_addresses"]);
        }

        [Fact]
        public void ChangeIsHeldAloneThenCommittedIntoTheSettingsFile()
        {
            string changeId = Begin();
            // While one change is open, another is refused with 409 and an empty changeId.
            JObject refused = _api.Json(HttpMethod.Post, "network/changes", Change);
            Assert.Equal("", (string)refused["results"]["changeId"]);
            Assert.Equal(409, (int)refused["errors"][0]["code"]);

            // The pending change can be read back by its id before it is committed.
            JObject pending = _api.Json(HttpMethod.Get, "network/" + changeId);
            Assert.Equal("proxy.example", (string)pending["results"]["dictionary"]["proxy"]["fixed_host"]);

            // PUT commits: the file then holds the new proxy and SSID, and the change id is no
            // longer known, giving 400.
            Assert.Equal(0, (int)_api.Json(HttpMethod.Put, "network/" + changeId)["errors"][0]["code"]);
            JObject file = JObject.Parse(File.ReadAllText(NetworkSettingsConstants.SettingsFilePath));
            Assert.True((bool)file["proxy"]["use_fixed"]);
            Assert.Equal("lab", (string)file["wifi"]["ssid"]);
            Assert.Equal(400, (int)_api.Json(HttpMethod.Get, "network/" + changeId)["errors"][0]["code"]);
        }

        [Fact]
        public void AbortEndsTheChangeAndUnknownIdsAreRefused()
        {
            string changeId = Begin();
            // DELETE aborts once; a second DELETE of the same id, or a PUT of an unknown id, gives
            // 400.
            Assert.Equal(0, (int)_api.Json(HttpMethod.Delete, "network/" + changeId)["errors"][0]["code"]);
            Assert.Equal(400, (int)_api.Json(HttpMethod.Delete, "network/" + changeId)["errors"][0]["code"]);
            Assert.Equal(400, (int)_api.Json(HttpMethod.Put, "network/" + Guid.NewGuid())["errors"][0]["code"]);
            // The file keeps the baseline's use_fixed false, so the abort wrote nothing.
            Assert.False(JObject.Parse(File.ReadAllText(NetworkSettingsConstants.SettingsFilePath))["proxy"].Value<bool>("use_fixed"));
        }

        [Fact]
        public void ChangeWhoseBodyDoesNotConvertOpensNothing()
        {
            // use_fixed cannot convert to a bool, giving 500. The Begin that follows succeeds,
            // which would otherwise fail with 409, so the failed post left no change open.
            Assert.Equal(500, (int)_api.Json(HttpMethod.Post, "network/changes", "{\"proxy\":{\"use_fixed\":\"maybe\"}}")["errors"][0]["code"]);
            Assert.Equal(0, (int)_api.Json(HttpMethod.Delete, "network/" + Begin())["errors"][0]["code"]);
        }

        [Fact]
        public void UncommittedChangeEndsWhenItsTimerRunsOut()
        {
            // The timeout is static, so it stays shortened only inside this try, and the finally
            // block sets it back to five minutes.
            NetworkMediator.TransactionTimeout = TimeSpan.FromMilliseconds(200);
            try
            {
                string changeId = Begin();
                bool ended = false;
                // Polls up to 50 times at 100 ms each, about 5 s, until the expired change id
                // answers 400.
                for (int attempt = 0; attempt < 50 && !ended; attempt++)
                {
                    ended = (int)_api.Json(HttpMethod.Get, "network/" + changeId)["errors"][0]["code"] == 400;
                    System.Threading.Thread.Sleep(100);
                }
                Assert.True(ended);
            }
            finally
            {
                NetworkMediator.TransactionTimeout = TimeSpan.FromMinutes(5);
            }
        }

        public void Dispose()
        {
            if (_savedSettings != null)
            {
                File.WriteAllText(NetworkSettingsConstants.SettingsFilePath, _savedSettings);
            }
        }
    }

    public class NetworkModelTests
    {
        [Fact]
        public void DnsSettingsCompareEveryFieldAndAConfigWithoutAddressPrints()
        {
            // use_local_dns_server alone makes two configurations differ.
            Assert.NotEqual(new DnsConfiguration { use_local_dns_server = true }, new DnsConfiguration());
            // A NetworkConfig with no address still prints, with the "IP:" label.
            Assert.Contains("IP:", new NetworkConfig { Dns = new DnsConfiguration() }.ToString());
        }
    }

    [Collection(NodeServiceCollection.Name)]
    public class ApiErrorHandlingTests
    {
        private readonly ApiHost _api;

        public ApiErrorHandlingTests(ApiHost api)
        {
            _api = api;
        }

        private static void AssertCors(HttpResponseMessage response)
        {
            // Every answer, errors included, carries these two CORS headers.
            Assert.Equal("GET, POST, PUT, DELETE, OPTIONS", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Credentials").Single());
        }

        [Fact]
        public void UnhandledErrorAnswers500WithTheErrorsBody()
        {
            // The error route throws, and the answer is a 500 carrying CORS headers and an errors
            // body with code 500.
            HttpResponseMessage response = _api.Send(HttpMethod.Get, "error");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            AssertCors(response);
            Assert.Equal(500, (int)JObject.Parse(response.Content.ReadAsStringAsync().Result)["errors"][0]["code"]);
        }

        [Fact]
        public void BodylessPostKeepsTheListenersAnswerAndTheApiServesOn()
        {
            // The test host outlives an unhandled exception and the API's own program does not, so
            // the program runs here as a user starts it, from a copy whose base address is a free port.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // Copies the assemblies and the program with its config into a fresh temp folder, so
            // the config can be edited without touching the test host's copy.
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll").Concat(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "SnApiSvc.exe*")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            // Binding port 0 lets the system choose a free port; the probe is stopped so the
            // program can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var baseAddress = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/api/v1/");
            probe.Stop();
            string config = Path.Combine(folder, "SnApiSvc.exe.config");
            // Points the copy's base address at the free port instead of port 80, where the test
            // host listens.
            File.WriteAllText(config, File.ReadAllText(config).Replace("http://127.0.0.1:80/api/v1/", baseAddress.ToString()));
            using (Process api = Process.Start(new ProcessStartInfo("mono", "SnApiSvc.exe") { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                try
                {
                    // Waits for the program to report that it listens; output ending before that
                    // line makes ReadLine give null and fails the test.
                    while (!api.StandardOutput.ReadLine().StartsWith("SnApiSvc listening"))
                    {
                    }
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, baseAddress.Port);
                        // A POST with no Content-Length and no body is answered 411 by
                        // HttpListener itself, before the API sees it.
                        byte[] request = Encoding.ASCII.GetBytes($"POST {baseAddress.AbsolutePath}token HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\n\r\n");
                        client.GetStream().Write(request, 0, request.Length);
                        Assert.StartsWith("HTTP/1.1 411", new StreamReader(client.GetStream()).ReadLine());
                    }
                    // The process must still be alive after 500 ms and must still serve a normal
                    // request.
                    Assert.False(api.WaitForExit(500));
                    Assert.Equal(HttpStatusCode.OK, new HttpClient().GetAsync(new Uri(baseAddress, "network")).Result.StatusCode);
                }
                finally
                {
                    // Kills the copy if it is still running and removes the folder whatever the
                    // outcome.
                    if (!api.HasExited)
                    {
                        api.Kill();
                    }
                    Directory.Delete(folder, true);
                }
            }
        }

        [Fact]
        public void ResponsesCarryTheCorsAndVersionHeaders()
        {
            HttpResponseMessage response = _api.Send(HttpMethod.Get, "network");
            AssertCors(response);
            Assert.NotEmpty(response.Headers.GetValues("Cp-Hawk-Synthetic-Node-Version").Single());

            // OPTIONS on any path answers 202 with the CORS headers.
            HttpResponseMessage options = _api.Send(new HttpMethod("OPTIONS"), "any/path/at/all");
            Assert.Equal(HttpStatusCode.Accepted, options.StatusCode);
            AssertCors(options);

            var request = new HttpRequestMessage(HttpMethod.Get, "network");
            request.Headers.Add("Origin", "http://other.example");
            // An Origin other than an allowed one gets no Access-Control-Allow-Origin header.
            Assert.False(_api.Client.SendAsync(request).Result.Headers.Contains("Access-Control-Allow-Origin"));
        }
    }
}
