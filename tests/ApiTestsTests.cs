/*
 * Drives the agent API's test endpoints end to end through the shared ApiHost. Tests are posted to
 * tests/async, watched through the tests list and fetched from tests/{id} once no instance of them
 * runs. ApiTests holds the helpers: every condition is polled through Eventually, and the tester
 * process and its tool are found by scanning /proc for command lines and parent ids, so these
 * tests need a Linux /proc. Run tests cover results, deletion and a killed tester; error tests
 * check that refused posts add nothing to the list; canonical URL tests check how logger names and
 * the configured overrides become URLs; TestMediatorTests exercises TestMediator without the host.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MivoRia.Common.Server.Monitor;
using MivoRia.Hawk.Agent.Service.Api.Interfaces;
using MivoRia.Hawk.Agent.Service.Api.Models;
using MivoRia.Hawk.Agent.Service.Api.Servers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MivoRia.Tests
{
    /// <summary>Tests run through the API, with the tester stand-in installed where the API launches it.</summary>
    internal static class ApiTests
    {
        public static JObject Post(ApiHost api, string json) => api.Json(HttpMethod.Post, "tests/async", json);

        /// <summary>
        /// Gives null when the answer carries no testExecutionId, which is how a refused post
        /// shows; the callers that retry until an id appears rely on this.
        /// </summary>
        public static string Id(JObject posted) => (string)posted["results"]["testExecutionId"];

        /// <summary>Polls the condition every 100 ms for at most 30 s.</summary>
        public static bool Eventually(Func<bool> condition)
        {
            // The condition is checked before each sleep, so one true at once returns without
            // waiting. 300 attempts of 100 ms each bound the wait at about 30 s.
            for (int attempt = 0; attempt < 300; attempt++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Looks the id up in the tests list and gives null once the test is no longer listed, as
        /// it is after its results were fetched.
        /// </summary>
        public static JObject Status(ApiHost api, string id) =>
            (JObject)api.Json(HttpMethod.Get, "tests")["results"]["dictionary"].FirstOrDefault(t => (string)t["TestId"] == id);

        /// <summary>The test's results once no instance runs any more.</summary>
        public static JObject Results(ApiHost api, string id)
        {
            HttpResponseMessage response = null;
            // While any instance still runs, tests/{id} answers 202 Accepted. The closure keeps
            // the last response, so the status check below and the returned body both come from
            // the answer that ended the wait.
            Assert.True(Eventually(() => (response = api.Send(HttpMethod.Get, "tests/" + id)).StatusCode != HttpStatusCode.Accepted));
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }

        /// <summary>
        /// Only string entries are tester outputs, each holding a JSON document; entries of any
        /// other type are skipped.
        /// </summary>
        public static IEnumerable<JObject> Outputs(JObject results) =>
            results["results"]["dictionary"].Where(result => result.Type == JTokenType.String).Select(result => JObject.Parse((string)result));

        /// <summary>
        /// Both conditions are needed: the id appears on the tester's command line, and the parent
        /// check excludes any other process that happens to carry the id.
        /// </summary>
        public static int TesterPid(string id) => Pid(p => Cmdline(p).Contains(id) && ParentOf(p) == Process.GetCurrentProcess().Id);

        /// <summary>The process that the tester started for the test's tool.</summary>
        public static int ToolPid(int testerPid) => Pid(p => ParentOf(p) == testerPid);

        private static int Pid(Func<int, bool> match)
        {
            int pid = 0;
            // Scans the numeric directory names under /proc. FirstOrDefault gives 0 when no
            // process matches, which Eventually treats as not yet found, so the tester has up to
            // 30 s to appear.
            Assert.True(Eventually(() => (pid = Directory.GetDirectories("/proc").Select(Path.GetFileName)
                .Where(name => name.All(char.IsDigit)).Select(int.Parse).FirstOrDefault(match)) != 0));
            return pid;
        }

        private static string Cmdline(int pid)
        {
            try
            {
                // A process can end between the /proc listing and this read; the empty string then
                // simply matches no id.
                return File.ReadAllText($"/proc/{pid}/cmdline");
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static int ParentOf(int pid)
        {
            try
            {
                // A stat line reads "pid (name) state ppid ...". Splitting at ')' skips the name,
                // which may contain spaces; "123 (mono) S 45 ..." gives "S 45 ..." after the trim,
                // and field 1 is the parent, 45. Any read or parse failure gives 0, which no real
                // process has as parent.
                return int.Parse(File.ReadAllText($"/proc/{pid}/stat").Split(')')[1].Trim().Split(' ')[1]);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public static bool Gone(int pid)
        {
            try
            {
                // A process whose state is Z has ended but is not yet reaped, so it counts as
                // gone. A stat file that cannot be read means the process is fully gone.
                return File.ReadAllText($"/proc/{pid}/stat").Split(')')[1].Trim().StartsWith("Z");
            }
            catch (IOException)
            {
                return true;
            }
        }
    }

    /// <summary>
    /// xUnit passes the ApiHost to the constructor through the collection named by
    /// NodeServiceCollection.Name.
    /// </summary>
    [Collection(NodeServiceCollection.Name)]
    public class ApiTestRunTests
    {
        private readonly ApiHost _api;

        public ApiTestRunTests(ApiHost api)
        {
            _api = api;
        }

        [Fact]
        public void PingRunsTheTesterAndReportsItsResult()
        {
            JObject posted = ApiTests.Post(_api, "{\"testType\":\"ping\",\"testUrl\":\"http://127.0.0.1\",\"pingAttempts\":\"2\"}");
            // One ping test gives one scheduled instance.
            Assert.Equal("1", (string)posted["results"]["testsScheduled"]);
            string id = ApiTests.Id(posted);

            // The test is seen running, then tests/{id} is checked to answer 202 while it runs,
            // then the test is seen completed.
            Assert.True(ApiTests.Eventually(() => (int)ApiTests.Status(_api, id)["RunningTests"] == 1));
            Assert.Equal(HttpStatusCode.Accepted, _api.Send(HttpMethod.Get, "tests/" + id).StatusCode);
            Assert.True(ApiTests.Eventually(() => (int)ApiTests.Status(_api, id)["CompletedTests"] == 1));

            JObject results = ApiTests.Results(_api, id);
            Assert.Equal(0, (int)results["errors"][0]["code"]);
            // Two attempts give a single output, whose text is the ping tool's summary line for
            // two packets.
            JObject output = ApiTests.Outputs(results).Single();
            Assert.Equal(8, (int)output["monitor"]);
            Assert.Contains("2 packets transmitted", (string)output["output"]);
            // Fetching the results of a finished test removes it from the list.
            Assert.Null(ApiTests.Status(_api, id));
        }

        [Fact]
        public void DeletingARunningTestKillsItsTesterAndItsTool()
        {
            // Sixty attempts keep the tool running long enough to delete the test while it is
            // still busy.
            string id = ApiTests.Id(ApiTests.Post(_api, "{\"testType\":\"ping\",\"testUrl\":\"http://127.0.0.1\",\"pingAttempts\":\"60\"}"));
            int pid = ApiTests.TesterPid(id);
            // Both pids are taken before the delete, because after it they can no longer be found
            // by their parent.
            int tool = ApiTests.ToolPid(pid);
            Assert.True(ApiTests.Eventually(() => (int)ApiTests.Status(_api, id)["RunningTests"] == 1));
            Assert.Equal(0, (int)_api.Json(HttpMethod.Delete, "tests/" + id)["errors"][0]["code"]);
            // The delete must end the tester and the tool it started, not the tester alone.
            Assert.True(ApiTests.Eventually(() => ApiTests.Gone(pid) && ApiTests.Gone(tool)));
        }

        [Fact]
        public void TesterThatEndsWithoutPostingEndsTheTest()
        {
            string id = ApiTests.Id(ApiTests.Post(_api, "{\"testType\":\"ping\",\"testUrl\":\"http://127.0.0.1\",\"pingAttempts\":\"20\"}"));
            int pid = ApiTests.TesterPid(id);
            Assert.True(ApiTests.Eventually(() => (int)ApiTests.Status(_api, id)["RunningTests"] == 1));
            // The tester dies before it can post its results; the API still ends the test, with
            // error code 1 whose message is the test URL.
            Process.GetProcessById(pid).Kill();
            JObject results = ApiTests.Results(_api, id);
            Assert.Contains(results["errors"], error => (int)error["code"] == 1);
            Assert.Contains(results["errors"], error => (string)error["message"] == "http://127.0.0.1");
        }

        [Fact]
        public void ResultsFromAnotherAddressAreRefused()
        {
            using (var client = new TcpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                client.Connect(IPAddress.Loopback, _api.BaseAddress.Port);
                string body = "{}";
                byte[] request = Encoding.ASCII.GetBytes(
                    $"POST {_api.BaseAddress.AbsolutePath}tests/result/{Guid.NewGuid()}/0 HTTP/1.1\r\nHost: 127.0.0.1\r\n" +
                    $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}");
                client.GetStream().Write(request, 0, request.Length);
                // Only the status line is read; a refused result answers 500.
                string response = new StreamReader(client.GetStream()).ReadLine();
                Assert.StartsWith("HTTP/1.1 500", response);
            }
        }

        [Fact]
        public void MockDataIsAnsweredFromTheMockupResource()
        {
            string id = ApiTests.Id(ApiTests.Post(_api, "{\"testType\":\"ping-tcp\",\"testUrl\":\"cp_mock_data\",\"pingAttempts\":\"1\"}"));
            JObject output = ApiTests.Outputs(ApiTests.Results(_api, id)).Single();
            // With cp_mock_data the tester's output is the fixed text of the mockup resource, not
            // a real connection.
            Assert.Equal("Connected to 127.0.0.1:80 in 0.1 ms\n", (string)output["output"]);
        }
    }

    public class TestMediatorTests
    {
        [Fact]
        public void TestListIsTakenWhenItIsAsked()
        {
            // A null last argument is enough here, since only AddTest and GetResults are called.
            var mediator = new TestMediator(new TestTransactionSharedState(), new ErrorAccumulator(), null);
            Func<ITest> newTest = () => new Test().Initialize("token", "ping", "http://127.0.0.1", new List<string> { "http://127.0.0.1" },
                true, false, false, null, null, new Dictionary<string, string>());
            mediator.AddTest("token", newTest());
            IEnumerable<ITestStatus> listed = mediator.GetResults("token");
            mediator.AddTest("token", newTest());
            // The second AddTest comes after GetResults, so a single entry proves the list was
            // taken at the call rather than read lazily when enumerated.
            Assert.Single(listed);
        }
    }

    [Collection(NodeServiceCollection.Name)]
    public class ApiTestRequestErrorTests
    {
        private readonly ApiHost _api;

        public ApiTestRequestErrorTests(ApiHost api)
        {
            _api = api;
        }

        private IEnumerable<string> ListedIds() => _api.Json(HttpMethod.Get, "tests")["results"]["dictionary"].Select(test => (string)test["TestId"]);

        /// <summary>A refused request gives no id, and leaves no test listed.</summary>
        private void AssertRefused(string json, int code)
        {
            // ToList fixes the ids listed before the post; the final Except then shows any test
            // the refused post left behind.
            List<string> listed = ListedIds().ToList();
            JObject posted = ApiTests.Post(_api, json);
            Assert.Null(posted["results"]["testExecutionId"]);
            Assert.Contains(posted["errors"], error => (int)error["code"] == code);
            Assert.Empty(ListedIds().Except(listed));
        }

        [Fact]
        public void MissingTypeOrUrl()
        {
            // A missing testUrl and a missing testType are both refused with 404.
            AssertRefused("{\"testUrl\":\"http://127.0.0.1\"}", 404);
            AssertRefused("{\"testType\":\"ping\",\"pingAttempts\":\"1\"}", 404);
        }

        [Fact]
        public void UnsupportedType() => AssertRefused("{\"testType\":\"smtp\",\"testUrl\":\"http://127.0.0.1\"}", 404);

        [Fact]
        public void UrlNotAbsoluteOrWithQuoteOrSpace()
        {
            // A relative URL, one with a double quote and one with a space are each refused with
            // 404.
            AssertRefused("{\"testType\":\"sno\",\"testUrl\":\"index.html\"}", 404);
            AssertRefused("{\"testType\":\"sno\",\"testUrl\":\"http://127.0.0.1/a\\\"b\"}", 404);
            AssertRefused("{\"testType\":\"sno\",\"testUrl\":\"http://127.0.0.1/a b\"}", 404);
        }

        [Fact]
        public void PingAttemptsOutOfRange()
        {
            // 256 is above the accepted range for ping and -1 below it for ping-tcp, both refused
            // with 400, unlike the 404 of the other refusals.
            AssertRefused("{\"testType\":\"ping\",\"testUrl\":\"http://127.0.0.1\",\"pingAttempts\":\"256\"}", 400);
            AssertRefused("{\"testType\":\"ping-tcp\",\"testUrl\":\"http://127.0.0.1\",\"pingAttempts\":\"-1\"}", 400);
        }

        [Fact]
        public void ParameterThatTheTypeDoesNotTake() =>
            AssertRefused("{\"testType\":\"sno\",\"testUrl\":\"http://127.0.0.1\",\"extra\":\"1\"}", 404);

        /// <summary>
        /// A proxy placeholder URL is refused while no proxy is configured.
        /// </summary>
        [Fact]
        public void ProxyUrlWithNoProxyConfigured() => AssertRefused("{\"testType\":\"sno\",\"testUrl\":\"http://cp_host_proxy/\"}", 404);

        [Fact]
        public void UnknownTestIdGivesItsErrorWithAValidStatus()
        {
            // An unknown id still answers 200 and reports error code 1 in the body.
            HttpResponseMessage response = _api.Send(HttpMethod.Get, "tests/" + Guid.NewGuid());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains(JObject.Parse(response.Content.ReadAsStringAsync().Result)["errors"], error => (int)error["code"] == 1);
        }
    }

    [Collection(NodeServiceCollection.Name)]
    public class ApiCanonicalUrlTests
    {
        private readonly ApiHost _api;

        public ApiCanonicalUrlTests(ApiHost api)
        {
            _api = api;
            // Repeats the ApiHost constructor's monitor pass and node configuration for each test,
            // so these URL tests start from those values whatever earlier tests changed.
            MonitorJob.Instance.DoWork(true);
            ApiHost.SetNodeConfiguration();
        }

        private IEnumerable<string> Urls(string id) => ApiTests.Outputs(ApiTests.Results(_api, id)).Select(output => (string)output["url"]);

        [Fact]
        public void LoggerNamesBecomeTheNodeServicesUrls()
        {
            // Each attempt posts a new test and waits for its results; the logger name resolves to
            // exactly LogServerUrl.
            Assert.True(ApiTests.Eventually(() =>
                Urls(ApiTests.Id(ApiTests.Post(_api, "{\"testType\":\"sno\",\"testUrl\":\"cp_cc_logger\"}"))).SequenceEqual(new[] { ApiHost.LogServerUrl })));

            JObject posted = ApiTests.Post(_api, "{\"testType\":\"sno\",\"testUrl\":\"cp_cc_logger_dynamic\"}");
            // The override "bad host!" is reported as error code 1 while the other hosts still
            // run.
            Assert.Contains(posted["errors"], error => (int)error["code"] == 1 && ((string)error["message"]).Contains("bad host!"));
            Assert.Equal(
                new[] { "http://127.0.0.1:8080/log", "http://127.0.0.2:8080/log", "http://127.0.0.3/log", "http://localhost:8080/log" },
                Urls(ApiTests.Id(posted)).OrderBy(url => url, StringComparer.Ordinal));
        }

        [Fact]
        public void PrimaryDnsServerNameIsTheConfiguredAddress()
        {
            // Mock data: the validated address is not queried.
            JObject posted = null;
            // Retried until the post is accepted with an id, then the first error entry must be
            // code 0.
            Assert.True(ApiTests.Eventually(() => ApiTests.Id(posted = ApiTests.Post(_api,
                "{\"testType\":\"dns-direct\",\"testUrl\":\"cp_mock_data\",\"post_data\":\"cp_host_dns_primary\"}")) != null));
            Assert.Equal(0, (int)posted["errors"][0]["code"]);
        }

        [Fact]
        public void DnsDirectOfAnUnsetNameIsReportedAndSkipped()
        {
            // ToList makes each call a snapshot, so before keeps the ids listed ahead of the post.
            Func<IEnumerable<string>> listed = () => _api.Json(HttpMethod.Get, "tests")["results"]["dictionary"].Select(test => (string)test["TestId"]).ToList();
            IEnumerable<string> before = listed();
            JObject posted = ApiTests.Post(_api, "{\"testType\":\"dns-direct\",\"testUrl\":\"cp_cc_autoinstall_publisher\",\"post_data\":\"127.0.0.1\"}");
            // The name has no value, so the URL is reported as invalid with 404, yet a test is
            // still listed.
            Assert.Contains(posted["errors"], error => (int)error["code"] == 404 && ((string)error["message"]).Contains("not a valid Uri"));
            // The test that ran no URL still answers, and is removed by that answer.
            Assert.Equal(HttpStatusCode.OK, _api.Send(HttpMethod.Get, "tests/" + listed().Except(before).Single()).StatusCode);
        }
    }
}
